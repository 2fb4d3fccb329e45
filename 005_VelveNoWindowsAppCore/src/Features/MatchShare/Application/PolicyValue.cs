using System.Collections;

namespace VelveNo.WindowsApp.Core.Features.MatchShare.Application;

/// <summary>One value a policy settled on (e.g. the upload role a raw share needs), passed where a
/// collection of such values is taken.</summary>
public sealed class PolicyValue<T>(T value) : IReadOnlyCollection<T>
{
    public T Value { get; } = value;

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return Value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
