/*
 * Decides whether a named feature may run, using a fixed set of online-only feature names plus the
 * identity context's session mode and the connectivity service's state. Names are lowercased
 * before lookup. Features outside the set are always allowed, while online-only ones need both an
 * online session and Online connectivity.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports
{
    public class RuntimeGuards : IRuntimeGuards
    {
        private readonly IIdentityContext _identity;
        private readonly IConnectivityService _connectivity;
        private readonly ILogger<RuntimeGuards> _logger;

        /// <summary>
        /// Features that require online mode to be executed.
        /// </summary>
        private static readonly HashSet<string> _onlineOnlyFeatures = new()
        {
            "cloud-sync",
            "ml-analysis",
            "upload-clips",
            "api-telemetry",
            "entitlements-refresh",
            "remote-settings-sync",
            "cloud-backup",
            "share-clips",
            "leaderboard-submit"
        };

        public RuntimeGuards(
            IIdentityContext identity,
            IConnectivityService connectivity,
            ILogger<RuntimeGuards> logger)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Exposed set of online-only features for diagnostics/introspection.
        /// </summary>
        public IReadOnlySet<string> OnlineOnlyFeatures => _onlineOnlyFeatures;

        public bool OnlineRequired(string feature)
        {
            // Null or empty names are never treated as online-only.
            if (string.IsNullOrEmpty(feature))
                return false;

            return _onlineOnlyFeatures.Contains(feature.ToLowerInvariant());
        }

        public bool CanExecute(string feature)
        {
            // A null or empty name is allowed to run.
            if (string.IsNullOrEmpty(feature))
                return true;

            var normalized = feature.ToLowerInvariant();

            // OnlineRequired lowercases the already-normalized value again, which leaves it
            // unchanged.
            if (OnlineRequired(normalized))
            {
                // Example: "Cloud-Sync" during an offline session, or while connectivity is not
                // Online, returns false and logs at debug level.
                var canExecute =
                    _identity.SessionMode == Auth.Domain.Models.SessionMode.OnlineSession &&
                    _connectivity.CurrentState == ConnectivityState.Online;

                if (!canExecute)
                {
                    _logger.LogDebug(
                        "Feature '{Feature}' blocked: SessionMode={SessionMode}, Connectivity={Connectivity}",
                        feature,
                        _identity.SessionMode,
                        _connectivity.CurrentState);
                }

                return canExecute;
            }

            // Names not in the set, including unknown ones, are allowed regardless of session mode
            // or connectivity.
            return true;
        }
    }
}
