using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;

namespace VelveNo.WindowsApp.Core.Host.Startup
{
    /// <summary>
    /// Starts an offline session (SignedIn_Cached) after startup, not during it.
    /// Runs off-thread and fire-and-forget: after a grace period it waits for the local
    /// database to be ready, skips if an online sign-in already happened, and otherwise
    /// lets the identity context initialize from a cached account.
    /// </summary>
    public sealed class OfflineSessionBootstrap : IStartupParticipant, IDisposable
    {
        private static readonly TimeSpan DefaultStartGrace = TimeSpan.FromSeconds(20);

        private readonly IIdentityContext _identity;
        private readonly IDatabaseGate _databaseGate;
        private readonly ILogger<OfflineSessionBootstrap> _logger;
        private readonly TimeSpan _startGrace;

        private CancellationTokenSource? _cts;
        private Task _run = Task.CompletedTask;

        public string Name => "Offline Session Bootstrap";
        public StartupStages Stage => StartupStages.Consumers;
        public int Priority => 10;

        public OfflineSessionBootstrap(
            IIdentityContext identity,
            IDatabaseGate databaseGate,
            IConfiguration configuration,
            ILogger<OfflineSessionBootstrap> logger)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _databaseGate = databaseGate ?? throw new ArgumentNullException(nameof(databaseGate));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            var graceSeconds = configuration?.GetValue<double?>("OfflineSession:StartGraceSeconds");
            // Negative or missing values fall back to 20 seconds; zero skips the delay.
            _startGrace = graceSeconds is >= 0d ? TimeSpan.FromSeconds(graceSeconds.Value) : DefaultStartGrace;
        }

        /// <summary>The bootstrap's run, for tests only. Production never awaits it.</summary>
        internal Task Completion => _run;

        public Task StartAsync(CancellationToken ct)
        {
            // StartAsync's token is ignored; only StopAsync or Dispose cancels the run. A second
            // StartAsync replaces the source without disposing the old one.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Fire-and-forget: startup does not wait for the grace, the database or identity
            // initialization.
            _run = Task.Run(() => RunAsync(token), CancellationToken.None);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            _cts?.Cancel();
            return Task.CompletedTask;
        }

        private async Task RunAsync(CancellationToken ct)
        {
            try
            {
                // Let startup settle before touching identity.
                if (_startGrace > TimeSpan.Zero)
                    await Task.Delay(_startGrace, ct).ConfigureAwait(false);

                if (!await WaitForDatabaseAsync(ct).ConfigureAwait(false))
                {
                    _logger.LogWarning(
                        "Local database unavailable ({State}) - no offline session",
                        _databaseGate.Snapshot.State);
                    return;
                }

                // Already signed in online during the grace? Then there's no need for an offline session.
                if (_identity.IdentityState != Features.Auth.Domain.Models.IdentityState.Unauthenticated)
                {
                    _logger.LogDebug(
                        "Signed in online before the offline-session grace ended - no offline session needed");
                    return;
                }

                // InitializeAsync itself no-ops if an identity has been established meanwhile.
                await _identity.InitializeAsync(ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "Identity after startup: {State} ({Mode})",
                    _identity.IdentityState,
                    _identity.SessionMode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // host shutting down
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Offline session bootstrap failed");
            }
        }

        private async Task<bool> WaitForDatabaseAsync(CancellationToken ct)
        {
            // Asynchronous continuations keep RunAsync from resuming inline on the thread that
            // raises StateChanged.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnStateChanged()
            {
                var state = _databaseGate.Snapshot.State;
                // Any state other than Ready or Failed keeps waiting, with no timeout besides
                // cancellation.
                if (state == DatabaseGateState.Ready)
                    ready.TrySetResult(true);
                else if (state == DatabaseGateState.Failed)
                    ready.TrySetResult(false);
            }

            // Subscribing before the initial check means a transition between the two cannot be
            // missed; TrySetResult makes a double signal harmless.
            _databaseGate.StateChanged += OnStateChanged;
            try
            {
                OnStateChanged(); // the state may already be final before subscribing
                using (ct.Register(() => ready.TrySetCanceled(ct)))
                    return await ready.Task.ConfigureAwait(false);
            }
            finally
            {
                // Always unsubscribes, so the gate holds no reference to this run after it ends or
                // is cancelled.
                _databaseGate.StateChanged -= OnStateChanged;
            }
        }

        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
        }
    }
}
