using System.Security.Cryptography;
using System.Text;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Security;

/// <summary>
/// The per-launch IPC session secret. The app that launches the agent hands it over in
/// <see cref="TokenEnvVar"/>, the way it hands over the port; its IPC client sends it with every
/// request in <see cref="HeaderName"/>. Without a token set, every request is refused.
/// </summary>
public sealed class SessionTokenProvider
{
    public const string TokenEnvVar = "VELVENO_IPC_TOKEN";
    public const string HeaderName = "x-velveno-ipc-token";

    private readonly byte[]? _token;

    public SessionTokenProvider(ILogger<SessionTokenProvider> logger)
        : this(Environment.GetEnvironmentVariable(TokenEnvVar))
    {
        if (_token is null)
            logger.LogWarning("{EnvVar} is not set: every IPC request will be refused", TokenEnvVar);
    }

    internal SessionTokenProvider(string? token)
    {
        _token = string.IsNullOrEmpty(token) ? null : Encoding.UTF8.GetBytes(token);
    }

    /// <summary>True when the presented value is this launch's token (constant-time compare).</summary>
    public bool IsValid(string? presented) =>
        _token is not null && !string.IsNullOrEmpty(presented) &&
        CryptographicOperations.FixedTimeEquals(_token, Encoding.UTF8.GetBytes(presented));
}
