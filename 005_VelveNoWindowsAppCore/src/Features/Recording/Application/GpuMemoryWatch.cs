using VelveNo.WindowsApp.Core.Shared.Gpu;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Samples the GPU's adapter memory while a recording runs and reports, at stop, what the
/// process used against its budget.
/// <para>Diagnostic only - it observes the budget, it does not react to it - and inert where
/// the probe cannot read: every sample then fails quietly.</para>
/// </summary>
internal sealed class GpuMemoryWatch : IDisposable
{
    /// <summary>How often the adapter is read.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private readonly IGpuMemoryProbe _probe;
    private readonly ILogger _logger;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private int _samples;
    private int _overBudget;
    private ulong _budgetMin = ulong.MaxValue;
    private ulong _budgetMax;
    private ulong _usageMax;
    private bool _warned;
    private int _stopped;

    private GpuMemoryWatch(IGpuMemoryProbe probe, ILogger logger)
    {
        _probe = probe;
        _logger = logger;
        _timer = new Timer(s => ((GpuMemoryWatch)s!).Sample(), this, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Starts the watch for a recording's lifetime; the first sample is taken at once
    /// so a recording that stops within one <see cref="Interval"/> still has a reading.</summary>
    public static GpuMemoryWatch Start(IGpuMemoryProbe probe, ILogger logger)
    {
        var watch = new GpuMemoryWatch(probe, logger);
        // Sampled synchronously before the timer is armed, so Start blocks on one probe read.
        watch.Sample();
        // Timer is created disarmed in the constructor so no callback can run before construction
        // finishes.
        watch._timer.Change(Interval, Interval);
        return watch;
    }

    /// <summary>Number of successful readings.</summary>
    public int Samples
    {
        get { lock (_gate) return _samples; }
    }

    /// <summary>Readings whose usage was above that moment's budget.</summary>
    public int OverBudgetSamples
    {
        get { lock (_gate) return _overBudget; }
    }

    /// <summary>The smallest budget read, in MB.</summary>
    public double BudgetMinMb
    {
        // With no readings _budgetMin is still ulong.MaxValue, so 0 is reported instead.
        get { lock (_gate) return _samples == 0 ? 0 : _budgetMin / 1048576d; }
    }

    /// <summary>The largest value this process's usage reached, in MB.</summary>
    public double UsageMaxMb
    {
        get { lock (_gate) return _usageMax / 1048576d; }
    }

    /// <summary>One line for the stop log: how many samples, the budget's extremes, our usage's peak.</summary>
    public string Summary
    {
        get
        {
            lock (_gate)
            {
                if (_samples == 0)
                {
                    return "no readings (the driver reports no budget)";
                }
                return $"budget {_budgetMin / 1048576d:F0}-{_budgetMax / 1048576d:F0} MB, our usage up to {_usageMax / 1048576d:F0} MB, {_overBudget} of {_samples} readings over budget";
            }
        }
    }

    /// <summary>
    /// Stops sampling once and takes a final reading.
    /// </summary>
    public void Stop()
    {
        // Exchange guarantees the final reading and timer disposal happen once, even if Stop and
        // Dispose race.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
        {
            return;
        }
        _timer.Dispose();
        // A timer callback already in flight may still run alongside this final sample; the lock
        // keeps the counters consistent.
        Sample();
    }

    public void Dispose() => Stop();

    private void Sample()
    {
        if (!_probe.TryRead(out var sample))
        {
            return;
        }
        var pressed = false;
        lock (_gate)
        {
            _samples++;
            // Budget can move between readings, so min and max are tracked separately; e.g.
            // budgets of 3000 and 3500 MB give "3000-3500".
            if (sample.BudgetBytes < _budgetMin) _budgetMin = sample.BudgetBytes;
            if (sample.BudgetBytes > _budgetMax) _budgetMax = sample.BudgetBytes;
            if (sample.UsageBytes > _usageMax) _usageMax = sample.UsageBytes;
            // Strictly above budget counts as over; equal usage does not.
            if (sample.UsageBytes > sample.BudgetBytes) _overBudget++;
            // Pressure: our own usage past 95% of the moment's budget, warned about once.
            if (!_warned && sample.UsageBytes >= sample.BudgetBytes * PressureShare)
            {
                _warned = true;
                pressed = true;
            }
        }
        // Logged outside the lock; the warning fires at most once per watch.
        if (pressed)
        {
            _logger.LogWarning(
                "[rec] GPU memory pressure: VelveNo uses {Usage:F0} MB of a {Budget:F0} MB budget - the game is using most of the graphics card's memory, and Windows pages what does not fit (logged once)",
                sample.UsageMb, sample.BudgetMb);
        }
    }

    private const double PressureShare = 0.95;
}
