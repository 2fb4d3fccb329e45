namespace VelveNo.WindowsApp.Core.Shared.Gpu;

/// <summary>
/// One reading of the adapter's local video memory: what the process uses and the budget the OS
/// grants it (DXGI_QUERY_VIDEO_MEMORY_INFO).
/// </summary>
public readonly record struct GpuMemorySample(ulong UsageBytes, ulong BudgetBytes)
{
    public double UsageMb => UsageBytes / (1024.0 * 1024.0);

    public double BudgetMb => BudgetBytes / (1024.0 * 1024.0);
}
