/*
 * Starts a shortcut entry through the Windows shell and returns any failure as a message instead
 * of throwing. A small loading form is shown while Process.Start runs and is closed right after,
 * on success or on an exception. A timer also closes it after 1.5 seconds. URIs and file paths get
 * separate start settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace QuickLaunch
{
    internal sealed class ShortcutLauncher : IDisposable
    {
        /// <summary>
        /// At most one loading form and one timer exist at a time. ShowLoading always clears any
        /// previous pair first.
        /// </summary>
        private LoadingForm _loadingForm;
        private Timer _autoCloseTimer;

        public bool TryLaunch(ShortcutEntry entry, out string errorMessage)
        {
            errorMessage = null;

            // An entry the loader marked unusable, or one with a blank target, is never started.
            // Its own status message becomes the error when there is one.
            if (!entry.CanAttemptLaunch || string.IsNullOrWhiteSpace(entry.LaunchTarget))
            {
                errorMessage = entry.StatusMessage ?? "Zástupce nelze spustit.";
                return false;
            }

            try
            {
                ShowLoading();
                // With UseShellExecute, Process.Start can return null when the shell hands the
                // target to an already running process. That is still a successful launch.
                using var process = Process.Start(BuildStartInfo(entry));
                CloseLoading();

                return true;
            }
            catch (Exception ex)
            {
                CloseLoading();
                errorMessage = $"Chyba při spouštění: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// A URI is handed to the shell alone, with no arguments and no working directory. A file
        /// or folder path also gets the entry's arguments, and its parent folder as the working
        /// directory. For example, C:\Tools\app.exe runs in C:\Tools.
        /// </summary>
        private static ProcessStartInfo BuildStartInfo(ShortcutEntry entry)
        {
            var target = entry.LaunchTarget;
            if (IsUri(target))
            {
                return new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                };
            }

            return new ProcessStartInfo
            {
                FileName = target,
                Arguments = entry.Arguments,
                WorkingDirectory = TryGetWorkingDirectory(target),
                UseShellExecute = true
            };
        }

        /// <summary>
        /// Falls back to the application folder when the path has no parent, such as a drive root
        /// where GetDirectoryName returns null. It also falls back when the call throws.
        /// </summary>
        private static string TryGetWorkingDirectory(string path)
        {
            try
            {
                return Path.GetDirectoryName(path) ?? AppContext.BaseDirectory;
            }
            catch
            {
                return AppContext.BaseDirectory;
            }
        }

        private void ShowLoading()
        {
            CloseLoading();
            _loadingForm = new LoadingForm();
            _loadingForm.Show();
            // Refresh paints the form at once, because the following Process.Start call blocks the
            // UI thread before normal painting would happen.
            _loadingForm.Refresh();

            _autoCloseTimer = new Timer
            {
                Interval = 1500
            };
            // If nothing else closes the form first, this tick closes it 1500 ms after it
            // appeared.
            _autoCloseTimer.Tick += (_, _) => CloseLoading();
            _autoCloseTimer.Start();
        }

        /// <summary>
        /// Can be called repeatedly. Each part is released only once and its field set to null.
        /// </summary>
        private void CloseLoading()
        {
            if (_autoCloseTimer is not null)
            {
                _autoCloseTimer.Stop();
                _autoCloseTimer.Dispose();
                _autoCloseTimer = null;
            }

            if (_loadingForm is not null)
            {
                _loadingForm.Close();
                _loadingForm.Dispose();
                _loadingForm = null;
            }
        }

        private static bool IsUri(string value)
        {
            // A local path such as C:\app.exe also parses as an absolute (file) URI; it is no URI here.
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && !uri.IsFile && !string.IsNullOrWhiteSpace(uri.Scheme);
        }

        /// <summary>
        /// Disposal only needs to release the loading form and the timer.
        /// </summary>
        public void Dispose()
        {
            CloseLoading();
        }
    }
}
