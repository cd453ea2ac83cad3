/*
 * Runs the app as a tray icon whose click shows a menu of shortcuts from one configured folder.
 * The constructor loads settings, creates an empty menu, shows the icon, starts watching the
 * folder and loads the shortcut list once. Watcher events only mark the cached list as dirty. Each
 * tray click reloads the list if it is dirty, rebuilds every menu item from the cache and shows
 * the menu at the cursor. Two flags tie tray clicks to the menu's open and closed state.
 * ShortcutEntry is the immutable record that ShortcutLoader produces and ShortcutLauncher
 * consumes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuickLaunch
{
    internal sealed class QuickLaunchApplicationContext : ApplicationContext
    {
        private const string TrayTooltip = "Quick Launch X";
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private readonly ShortcutSettings _settings;
        private readonly ShortcutLoader _shortcutLoader;
        private readonly ShortcutLauncher _shortcutLauncher;
        /// <summary>
        /// Recreated whenever the folder setting changes, and null while the configured folder does
        /// not exist.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set when this class shows the menu and cleared by the Closed handler. A tray click while
        /// it is set closes the menu instead of reopening it.
        /// </summary>
        private bool _menuVisible;
        /// <summary>
        /// Set when a menu item click closes the menu. The next tray mouse-up then only clears it
        /// and does nothing else.
        /// </summary>
        private bool _suppressNextTrayMouseUp;
        private List<ShortcutEntry> _cachedEntries = new List<ShortcutEntry>();
        /// <summary>
        /// Starts true, and the watcher handler only sets it. Reloading waits until the next tray
        /// click, so file events never touch the menu themselves.
        /// </summary>
        private bool _shortcutsDirty = true;

        public QuickLaunchApplicationContext()
        {
            _settings = ShortcutSettings.Load();
            _shortcutLauncher = new ShortcutLauncher();
            _shortcutLoader = new ShortcutLoader();
            _menu = BuildMenu();

            _notifyIcon = new NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Visible = true,
                Text = TrayTooltip,
                ContextMenuStrip = _menu
            };

            _notifyIcon.MouseUp += NotifyIcon_MouseUp;
            _menu.Closing += Menu_Closing;
            _menu.Closed += (_, _) => _menuVisible = false;
            // ConfigureWatcher marks the cache dirty. The reload right after it clears the flag,
            // so the first tray click uses this load instead of loading again.
            ConfigureWatcher();
            ReloadShortcuts();
        }

        /// <summary>
        /// Uses an icon file beside the executable when one is present; otherwise it falls back to
        /// the system application icon.
        /// </summary>
        private static Icon LoadTrayIcon()
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "QuickLaunch.ico");
            return File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;
        }

        /// <summary>
        /// The menu starts empty; RenderMenu fills it on every open. The image margin leaves room
        /// for the shortcut icons.
        /// </summary>
        private ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();
            menu.ShowImageMargin = true;
            return menu;
        }

        /// <summary>
        /// Only closes caused by clicking an item arm the suppression flag. Closes from Escape,
        /// clicking elsewhere or the tray toggle leave the next tray click working normally.
        /// </summary>
        private void Menu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
            {
                _suppressNextTrayMouseUp = true;
            }
        }

        /// <summary>
        /// The checks run in order: middle and extra buttons are ignored, then a pending
        /// suppression is consumed, then an open menu is closed. Only after all three does the menu
        /// open.
        /// </summary>
        private void NotifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)
            {
                return;
            }

            if (_suppressNextTrayMouseUp)
            {
                _suppressNextTrayMouseUp = false;
                return;
            }

            if (_menuVisible)
            {
                // Closing with AppClicked rather than ItemClicked keeps Menu_Closing from arming
                // the suppression flag.
                _menu.Close(ToolStripDropDownCloseReason.AppClicked);
                _menuVisible = false;
                return;
            }

            EnsureShortcutsLoaded();
            RenderMenu();
            _menuVisible = true;
            // Klasický kontextový styl: při levém i pravém kliknutí se nabídka otevře ve směru kurzoru.
            _menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Skips the folder scan when no watcher event or folder change has happened since the last
        /// load.
        /// </summary>
        private void EnsureShortcutsLoaded()
        {
            if (!_shortcutsDirty)
            {
                return;
            }

            ReloadShortcuts();
        }

        private void ReloadShortcuts()
        {
            // The flag is cleared first, so a change seen by the watcher during the load stays dirty.
            _shortcutsDirty = false;
            // ToList makes a local copy of the result. A missing folder yields an empty list,
            // which RenderMenu shows as a disabled placeholder item.
            _cachedEntries = _shortcutLoader.Load(_settings.ShortcutFolder).ToList();
        }

        private void RenderMenu()
        {
            _menu.SuspendLayout();
            try
            {
                // Items are recreated on every render. The shortcut images come from new ToBitmap
                // copies, not from shared cached icons, so the old ones are disposed.
                foreach (ToolStripItem item in _menu.Items)
                {
                    item.Image?.Dispose();
                }

                _menu.Items.Clear();

                // With no entries, a single disabled item keeps the menu from being empty. The
                // command items below are added in both cases.
                if (_cachedEntries.Count == 0)
                {
                    _menu.Items.Add(new ToolStripMenuItem("Ve složce nejsou žádné podporované zástupce")
                    {
                        Enabled = false
                    });
                }
                else
                {
                    foreach (var entry in _cachedEntries)
                    {
                        _menu.Items.Add(CreateShortcutItem(entry));
                    }
                }

                _menu.Items.Add(new ToolStripSeparator());
                _menu.Items.Add(new ToolStripMenuItem("Obnovit", null, (_, _) =>
                {
                    ForceReload();
                }));

                _menu.Items.Add(new ToolStripMenuItem("Zavřít menu", null, (_, _) =>
                {
                    _menu.Close();
                }));

                // Path.GetFileName shows only the last segment of the folder path, for example
                // "Links" for C:\Users\me\Links.
                _menu.Items.Add(new ToolStripMenuItem("Nastavit složku zástupců (" + Path.GetFileName(_settings.ShortcutFolder) + ")", null, OnSelectFolderClick));
                _menu.Items.Add(new ToolStripMenuItem("Otevřít složku: " + Path.GetFileName(_settings.ShortcutFolder), null, OnOpenFolderClick)
                {
                    Enabled = Directory.Exists(_settings.ShortcutFolder)
                });
                // ExitThread ends the application context, which runs ExitThreadCore below.
                _menu.Items.Add(new ToolStripMenuItem("Ukončit program", null, (_, _) => ExitThread()));
            }
            finally
            {
                _menu.ResumeLayout();
            }
        }

        /// <summary>
        /// Ignores the dirty flag and rebuilds everything. The icon cache is cleared first, so
        /// changed icon files are extracted again, and the menu is re-rendered even if it is
        /// currently open.
        /// </summary>
        private void ForceReload()
        {
            IconExtractor.ClearCache();
            ReloadShortcuts();
            RenderMenu();
        }

        /// <summary>
        /// The item is disabled when the loader found the entry unusable, and the entry's status
        /// message becomes its tooltip. The click handler captures the entry itself, so a later
        /// reload does not change what an existing item launches.
        /// </summary>
        private ToolStripMenuItem CreateShortcutItem(ShortcutEntry entry)
        {
            var item = new ToolStripMenuItem(entry.DisplayName)
            {
                Image = entry.Icon?.ToBitmap(),
                Enabled = entry.CanAttemptLaunch
            };

            if (!string.IsNullOrWhiteSpace(entry.StatusMessage))
            {
                item.ToolTipText = entry.StatusMessage;
            }

            item.Click += (_, _) => LaunchEntry(entry);
            return item;
        }

        /// <summary>
        /// TryLaunch reports failure through its return value and message, not through exceptions.
        /// Only the warning box is shown here.
        /// </summary>
        private void LaunchEntry(ShortcutEntry entry)
        {
            if (!_shortcutLauncher.TryLaunch(entry, out var errorMessage))
            {
                MessageBox.Show(errorMessage, "Quick Launch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The dialog starts at the current folder if it exists, otherwise at the desktop. On OK
        /// the setting is saved, the watcher is moved to the new folder and everything is reloaded.
        /// Cancel changes nothing.
        /// </summary>
        private void OnSelectFolderClick(object sender, EventArgs e)
        {
            var dialog = new FolderBrowserDialog
            {
                Description = "Vyberte složku se zástupci",
                SelectedPath = Directory.Exists(_settings.ShortcutFolder)
                    ? _settings.ShortcutFolder
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };

            using (dialog)
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                _settings.ShortcutFolder = dialog.SelectedPath;
                _settings.Save();
                ConfigureWatcher();
                ForceReload();
            }
        }

        private void OnOpenFolderClick(object sender, EventArgs e)
        {
            if (!Directory.Exists(_settings.ShortcutFolder))
            {
                MessageBox.Show("Nastavená složka neexistuje.", "Quick Launch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The path is wrapped in quotes so explorer receives a folder containing spaces as one
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + _settings.ShortcutFolder + "\"",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Always disposes the old watcher first, so only one folder is watched at a time. Either
        /// way the cache is marked dirty so the next open rescans. A missing folder gets no
        /// watcher, and the rescan then yields the empty list.
        /// </summary>
        private void ConfigureWatcher()
        {
            _watcher?.Dispose();
            _watcher = null;

            if (!Directory.Exists(_settings.ShortcutFolder))
            {
                _shortcutsDirty = true;
                return;
            }

            // Only top-level files are watched, matching the loader, which does not recurse. Name,
            // write and creation-time changes all count as content changes.
            _watcher = new FileSystemWatcher(_settings.ShortcutFolder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };

            _watcher.Created += OnFolderContentChanged;
            _watcher.Deleted += OnFolderContentChanged;
            _watcher.Renamed += OnFolderContentChanged;
            _watcher.Changed += OnFolderContentChanged;
            _watcher.EnableRaisingEvents = true;
            _shortcutsDirty = true;
        }

        /// <summary>
        /// Every watcher event, of any type and for any file, just marks the cache dirty. The
        /// reload happens later on a tray click.
        /// </summary>
        private void OnFolderContentChanged(object sender, FileSystemEventArgs e)
        {
            _shortcutsDirty = true;
        }

        protected override void ExitThreadCore()
        {
            // The icon is hidden before disposal so it leaves the notification area. The owned
            // objects are then released and the icon cache emptied before the base class ends the
            // message loop.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _menu.Dispose();
            _watcher?.Dispose();
            _shortcutLauncher.Dispose();
            IconExtractor.ClearCache();
            base.ExitThreadCore();
        }
    }

    /// <summary>
    /// Holds one loaded shortcut. LaunchTarget is null for entries that could not be read, and Icon
    /// may be null. CanAttemptLaunch decides whether the menu item is enabled and whether TryLaunch
    /// tries at all.
    /// </summary>
    internal sealed class ShortcutEntry
    {
        public ShortcutEntry(string sourcePath, string displayName, ShortcutKind kind, string launchTarget, string arguments, Icon icon, bool canAttemptLaunch, string statusMessage)
        {
            SourcePath = sourcePath;
            DisplayName = displayName;
            Kind = kind;
            LaunchTarget = launchTarget;
            Arguments = arguments;
            Icon = icon;
            CanAttemptLaunch = canAttemptLaunch;
            StatusMessage = statusMessage;
        }

        public string SourcePath { get; }
        public string DisplayName { get; }
        public ShortcutKind Kind { get; }
        public string LaunchTarget { get; }
        public string Arguments { get; }
        public Icon Icon { get; }
        public bool CanAttemptLaunch { get; }
        public string StatusMessage { get; }
    }
}
