namespace VelveNo.WindowsApp.Core.Shared.Application.Http;

/// <summary>
/// Per-request attempt timeout for calls whose server work grows with the file they confirm. A
/// request carrying <see cref="AttemptTimeoutKey"/> gets that timeout per attempt in place of the
/// client's default (see DataSyncHttpClientConfiguration.AddDataSyncHttpClients).
/// </summary>
public static class LongRunningRequest
{
    public static readonly HttpRequestOptionsKey<TimeSpan> AttemptTimeoutKey = new("VelveNo.AttemptTimeout");

    /// <summary>The attempt timeout of a request that carries no key.</summary>
    public static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The longest attempt timeout <see cref="ConfirmTimeoutFor"/> gives.</summary>
    public static readonly TimeSpan MaxAttemptTimeout = TimeSpan.FromMinutes(10);

    private const long BytesPerExtraSecond = 20L * 1024 * 1024;

    /// <summary>
    /// The default attempt timeout plus one second for every 20 MiB of the file, capped at
    /// <see cref="MaxAttemptTimeout"/>.
    /// </summary>
    public static TimeSpan ConfirmTimeoutFor(long sizeBytes)
    {
        var extraSeconds = Math.Max(0, sizeBytes) / BytesPerExtraSecond;
        var timeout = DefaultAttemptTimeout + TimeSpan.FromSeconds(extraSeconds);
        return timeout < MaxAttemptTimeout ? timeout : MaxAttemptTimeout;
    }
}
