/*
 * Diagnostics sink that takes warnings with a kind, message and context, plus machine identity and
 * tags.
 */
namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

public interface IFieldReport
{
    void Warn(String kind, String message, IReadOnlyDictionary<String, Object?> context);
    void SetMachineIdentity(MachineIdentity identity);
    void SetTag(String key, String? value);
}
