using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;

namespace LanmeLor.Services
{
    /// <summary>
    /// Velopack-based self-update for the viewer itself (separate from the product
    /// database updates in ProductDatabaseService).
    /// </summary>
    internal static class UpdateService
    {
        /// <summary>
        /// Base URL of the update feed: the environment variable LANMELOR_UPDATE_URL when it is
        /// set, else the default address.
        /// </summary>
        public static readonly string UpdateUrl =
            Environment.GetEnvironmentVariable("LANMELOR_UPDATE_URL") ?? "https://updates.viewer.example";

        public enum UpdateState
        {
            Unknown,      // not checked yet
            /// <summary>
            /// NotInstalled is also returned when Velopack finds no installed deployment.
            /// </summary>
            NotInstalled, // not configured, or running a portable/dev build
            UpToDate,
            UpdateAvailable,
            CheckFailed
        }

        private static UpdateManager? _manager;
        private static UpdateInfo? _pendingUpdate;

        public static bool IsConfigured => !string.IsNullOrWhiteSpace(UpdateUrl);
        public static UpdateState State { get; private set; } = UpdateState.Unknown;
        public static string? AvailableVersion => _pendingUpdate?.TargetFullRelease.Version.ToString();
        /// <summary>
        /// Before the first CheckAsync, or when not installed, this falls back to the assembly's
        /// product version.
        /// </summary>
        public static string? CurrentVersion => _manager?.CurrentVersion?.ToString() ?? Application.ProductVersion;
        public static string? LastError { get; private set; }

        /// <summary>
        /// Never throws. Errors go to LastError and CheckFailed, and the manager is created only
        /// once for the whole process.
        /// </summary>
        public static async Task<UpdateState> CheckAsync()
        {
            if (!IsConfigured)
            {
                return State = UpdateState.NotInstalled;
            }

            try
            {
                _manager ??= new UpdateManager(UpdateUrl);
                // The manager is kept even when not installed, so later calls skip the
                // construction.
                if (!_manager.IsInstalled)
                {
                    // Portable/dev build: there is no installed deployment to update.
                    return State = UpdateState.NotInstalled;
                }

                // A null result means no newer release. The previous pending update is replaced
                // either way.
                _pendingUpdate = await _manager.CheckForUpdatesAsync();
                LastError = null;
                return State = _pendingUpdate != null ? UpdateState.UpdateAvailable : UpdateState.UpToDate;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return State = UpdateState.CheckFailed;
            }
        }

        /// <summary>
        /// If a newer viewer version is available, asks the user and -- on confirmation --
        /// downloads it and restarts into it. A failed update is reported but never thrown,
        /// so it does not block normal use of the current version.
        /// </summary>
        public static async Task PromptAndApplyAsync(IWin32Window owner)
        {
            // Does nothing unless an earlier CheckAsync found an update. Repeated calls ask the
            // user again each time.
            if (_manager == null || _pendingUpdate == null)
            {
                return;
            }

            var answer = MessageBox.Show(owner,
                $"Er is een nieuwe versie van de viewer beschikbaar: {AvailableVersion} (u hebt {CurrentVersion}).\n\n" +
                "Nu bijwerken? De viewer wordt daarna automatisch opnieuw gestart.",
                "Nieuwe versie beschikbaar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (answer != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // The download must finish before the update is applied. Apply uses the same
                // UpdateInfo that was checked.
                await _manager.DownloadUpdatesAsync(_pendingUpdate);
                _manager.ApplyUpdatesAndRestart(_pendingUpdate);
                // ApplyUpdatesAndRestart exits the process; nothing below runs on success.
            }
            catch (Exception ex)
            {
                // The update state is left unchanged, so a later call offers the same update
                // again.
                MessageBox.Show(owner,
                    "Bijwerken is mislukt:\n" + ex.Message,
                    "Updates",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
