/*
 * Runs a tray-only Windows Forms app whose context menu mirrors the files and subfolders of one
 * configured shortcut folder and launches the entry that is clicked. At startup it reads the
 * folder path from a settings file beside the executable and asks for a folder if none is usable.
 * It then creates the menu, the tray icon and a file watcher, and starts a background menu load
 * and an update check. The folder tree is read on a thread-pool thread into a snapshot, which is
 * turned into menu items in one pass on the UI thread. Watcher events restart a UI-thread debounce
 * timer whose tick triggers the reload. Overlapping reloads are collapsed through the isReloading
 * and reloadPending flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using QuickLaunch.Services;
using QuickLaunch.Ui;

namespace QuickLaunch
{
    internal sealed class Program
    {
        /// <summary>
        /// Plain text holding only the folder path. LoadSettings trims it on read and SaveSettings
        /// overwrites it whole.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.txt");
        /// <summary>
        /// Quiet period for the debounce. Each watcher event restarts the timer, so a burst of
        /// events 100 ms apart produces a single reload 300 ms after the last one.
        /// </summary>
        private const int ReloadDebounceMs = 300;

        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenu;
        /// <summary>
        /// Hidden control whose handle ties it to the UI thread. RunOnUiThread, ApplyMenuSnapshot
        /// and OnWatchedFolderChanged use its InvokeRequired and BeginInvoke to get back to that
        /// thread from watcher and thread-pool callbacks.
        /// </summary>
        private Control uiInvoker;
        private FileSystemWatcher fileWatcher;
        private System.Windows.Forms.Timer reloadDebounceTimer;
        private string shortcutFolder = string.Empty;
        /// <summary>
        /// Stays true while a load runs. A request that arrives meanwhile only sets reloadPending,
        /// and the finishing load starts one more. Any number of requests during one load therefore
        /// yield at most one follow-up load.
        /// </summary>
        private volatile bool isReloading;
        private volatile bool reloadPending;
        /// <summary>
        /// Set when the menu is shown and cleared by Closing, Closed or the toggle, so the tray
        /// click handler can choose between opening and closing the menu.
        /// </summary>
        private volatile bool menuOpen;
        /// <summary>
        /// UTC time of the last close caused by a click outside the menu. Its default lies far in
        /// the past, so the first tray click is never swallowed.
        /// </summary>
        private DateTime menuClosedByClickAt;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Installing the Forms synchronization context before any await makes the async
            // methods started from Initialize resume on this thread instead of the thread pool.
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new System.Windows.Forms.WindowsFormsSynchronizationContext());

            var app = new Program();
            app.Initialize();
            // With no main form, the message loop keeps running until OnExitClick calls
            // Application.Exit; the tray icon is the only standing UI.
            Application.Run();
        }

        private void Initialize()
        {
            // The settings and the folder must be known before ConfigureWatcher and the first
            // reload read shortcutFolder. The folder prompt can appear here, before any tray icon
            // exists.
            LoadSettings();
            EnsureShortcutFolderConfigured();

            // Neviditelný control pro InvokeRequired — musí existovat před prvním menu.
            uiInvoker = new Control();
            // Reading Handle creates the window handle on this thread. Without a handle,
            // InvokeRequired reports false from any thread and BeginInvoke cannot post.
            _ = uiInvoker.Handle;

            reloadDebounceTimer = new System.Windows.Forms.Timer
            {
                Interval = ReloadDebounceMs
            };
            // The timer is stopped first so that it fires once per burst. It only runs again when
            // RestartReloadDebounceTimer starts it.
            reloadDebounceTimer.Tick += (_, _) =>
            {
                reloadDebounceTimer.Stop();
                _ = ReloadMenuAsync();
            };

            contextMenu = new ContextMenuStrip
            {
                ShowImageMargin = true,
                ShowCheckMargin = false,
                AutoClose = true,
                RenderMode = ToolStripRenderMode.System
            };
            contextMenu.Closing += (_, e) =>
            {
                menuOpen = false;
                // A click on the tray icon closes the open menu as AppClicked before the icon's
                // MouseUp arrives, so that MouseUp has to know it belongs to the closing click.
                if (e.CloseReason == ToolStripDropDownCloseReason.AppClicked)
                    menuClosedByClickAt = DateTime.UtcNow;
            };
            contextMenu.Closed += (_, _) => menuOpen = false;

            // Placeholder — plné menu se naplní z ReloadMenuAsync na pozadí.
            contextMenu.Items.Add(new ToolStripMenuItem("(načítám…)") { Enabled = false });

            notifyIcon = new NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Visible = true,
                Text = "Quick Launch X"
            };
            // The menu is not handed to the icon: the icon would show it on a right click by
            // itself, on top of this handler's own toggle.
            notifyIcon.MouseUp += NotifyIcon_MouseUp;

            ConfigureWatcher();
            // Both calls are fire-and-forget. The reload replaces the placeholder item when it
            // finishes, and the update check catches its own exceptions.
            _ = ReloadMenuAsync();
            _ = CheckForUpdatesOnStartupAsync();
        }

        /// <summary>
        /// Queries UpdateService at a URL that the QUICKLAUNCH_UPDATE_URL environment variable can
        /// override. A prompt appears on the UI thread only if an update is reported and a manifest
        /// came back. Answering Yes starts the updater and then exits the app.
        /// </summary>
        private async Task CheckForUpdatesOnStartupAsync()
        {
            try
            {
                var updateService = new UpdateService(
                    Environment.GetEnvironmentVariable("QUICKLAUNCH_UPDATE_URL") ?? "https://updates.example/sw/quicklaunch/update.php");
                var result = await updateService.CheckAsync();
                if (!result.UpdateAvailable || result.Manifest == null)
                    return;

                RunOnUiThread(() =>
                {
                    using var owner = CreateDialogOwner();
                    // Release notes are appended after a blank line only when they are non-blank.
                    // With empty notes the message is just the version line and the question.
                    var notes = string.IsNullOrWhiteSpace(result.Manifest.ReleaseNotes)
                        ? string.Empty
                        : "\n\n" + result.Manifest.ReleaseNotes;

                    var dialog = MessageBox.Show(
                        owner,
                        "Je dostupná nová verze " + result.Manifest.Version + "." + notes + "\n\nChcete ji stáhnout a nainstalovat?",
                        "Aktualizace",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (dialog != DialogResult.Yes)
                        return;

                    updateService.StartUpdater(result.Manifest);
                    // The same exit as "Ukončit program": a NotifyIcon left undisposed outlives the UI.
                    OnExitClick(this, EventArgs.Empty);
                });
            }
            catch
            {
                // Aktualizace je best-effort; chyby sítě ani manifestu nesmí shodit spuštění.
            }
        }

        /// <summary>
        /// Posts the action asynchronously when called off the UI thread and otherwise runs it
        /// inline. With no uiInvoker it runs on the caller's thread.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (uiInvoker != null && uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Neviditelný vlastník dialogů u kurzoru, omezený na pracovní plochu obrazovky.
        /// </summary>
        private static Form CreateDialogOwner()
        {
            // A 1x1, fully transparent, topmost form that is shown and activated. It gives a
            // message box a foreground owner at the cursor, so the box does not open behind other
            // windows. Callers dispose it through using, which closes it.
            var owner = new Form
            {
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(1, 1),
                Opacity = 0,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                Text = "QuickLaunch",
                TopMost = true,
                Location = GetDialogOwnerLocation()
            };
            owner.Show();
            owner.BringToFront();
            owner.Activate();
            return owner;
        }

        private static Point GetDialogOwnerLocation()
        {
            var cursor = Cursor.Position;
            var screenBounds = Screen.FromPoint(cursor).WorkingArea;
            // Keeps the owner on the cursor's screen. For a working area spanning X 0 to 1920 and
            // a cursor at X 1950, x becomes 1919.
            int x = Math.Max(screenBounds.Left, Math.Min(cursor.X, screenBounds.Right - 1));
            int y = Math.Max(screenBounds.Top, Math.Min(cursor.Y, screenBounds.Bottom - 1));
            return new Point(x, y);
        }

        private static DialogResult ShowTopMostMessageBox(
            string message,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon)
        {
            using var owner = CreateDialogOwner();
            return MessageBox.Show(owner, message, caption, buttons, icon);
        }

        /// <summary>
        /// Fallback order: QuickLaunch.ico beside the executable, then the one in Assets, then the
        /// executable's associated icon, and last a copy of the stock application icon.
        /// </summary>
        private Icon LoadTrayIcon()
        {
            string iconPath = Path.Combine(AppContext.BaseDirectory, "QuickLaunch.ico");
            if (File.Exists(iconPath))
                return new Icon(iconPath);

            string assetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "QuickLaunch.ico");
            if (File.Exists(assetPath))
                return new Icon(assetPath);

            Icon exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (exeIcon != null)
                return exeIcon;

            return (Icon)SystemIcons.Application.Clone();
        }

        /// <summary>
        /// Releasing the left or the right button toggles the menu; every other button is ignored.
        /// </summary>
        private void NotifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)
                return;

            if (contextMenu == null)
                return;

            // Opakované kliknutí na ikonu otevřené menu zavře.
            if (DateTime.UtcNow - menuClosedByClickAt < TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime))
                return;

            // Reached only when the previous close was not a click within the double-click
            // interval, so a click that just closed the menu cannot reopen it. A true menuOpen
            // here means this click should close the menu.
            if (menuOpen)
            {
                contextMenu.Close();
                menuOpen = false;
                return;
            }

            ShowMenuNearTrayIcon();
        }

        /// <summary>
        /// The menu grows away from the nearer screen edges: a cursor in the right half makes it
        /// grow left, and a cursor in the lower half makes it grow up.
        /// </summary>
        private void ShowMenuNearTrayIcon()
        {
            if (contextMenu == null)
                return;

            var cursor = Cursor.Position;
            var screen = Screen.FromPoint(cursor).WorkingArea;
            var size = contextMenu.GetPreferredSize(Size.Empty);

            bool growLeft = cursor.X > screen.Left + screen.Width / 2;
            bool growUp = cursor.Y > screen.Top + screen.Height / 2;

            // Example with a working area of 1920x1040 at the origin, the cursor at (1900, 1030)
            // and a 250x400 menu: it grows left and up, giving x = 1900-250+8 = 1658 and y =
            // 1030-400-8 = 622.
            int x = growLeft ? cursor.X - size.Width + 8 : cursor.X - 8;
            int y = growUp ? cursor.Y - size.Height - 8 : cursor.Y + 8;

            // A 2-pixel margin keeps the menu inside the working area. For the example, the limits
            // are x ≤ 1668 and y ≤ 638, so neither value changes. If the menu is taller than the
            // area, Max wins and pins the top edge at Top+2.
            x = Math.Max(screen.Left + 2, Math.Min(x, screen.Right - size.Width - 2));
            y = Math.Max(screen.Top + 2, Math.Min(y, screen.Bottom - size.Height - 2));

            menuOpen = true;
            contextMenu.Show(x, y);
        }

        /// <summary>
        /// Načte položky na pozadí a po skončení jediným voláním aktualizuje menu v UI vlákně.
        /// </summary>
        private async Task ReloadMenuAsync()
        {
            if (isReloading)
            {
                reloadPending = true;
                return;
            }

            isReloading = true;
            reloadPending = false;

            try
            {
                // Only the file-system walk runs on the thread pool. After the await, the
                // continuation resumes on the UI thread through the installed synchronization
                // context, and ApplyMenuSnapshot marshals itself there if it is not.
                MenuSnapshot snapshot = await Task.Run(BuildMenuSnapshot);
                ApplyMenuSnapshot(snapshot);
            }
            catch (Exception ex)
            {
                // Any exception, such as access denied on one subfolder, replaces the whole menu
                // body with one disabled line showing the exception message.
                ApplyMenuSnapshot(MenuSnapshot.Error(ex.Message));
            }
            finally
            {
                isReloading = false;
                if (reloadPending)
                {
                    reloadPending = false;
                    // isReloading is already false here, so this follow-up load runs instead of
                    // only setting the pending flag again.
                    _ = ReloadMenuAsync();
                }
            }
        }

        /// <summary>
        /// A blank or missing folder yields an error snapshot rather than an exception, so the menu
        /// shows the message and keeps its command items.
        /// </summary>
        private MenuSnapshot BuildMenuSnapshot()
        {
            if (string.IsNullOrWhiteSpace(shortcutFolder) || !Directory.Exists(shortcutFolder))
                return MenuSnapshot.Error("Složka neexistuje.");

            return new MenuSnapshot(LoadNodes(shortcutFolder), null);
        }

        /// <summary>
        /// Walks the tree depth-first with no depth limit. For each directory it lists the visible
        /// subfolders, each carrying its own children, followed by the launchable files.
        /// </summary>
        private List<MenuNode> LoadNodes(string directoryPath)
        {
            var nodes = new List<MenuNode>();

            // Folders sort by name through a current-culture, case-insensitive comparison, and the
            // list is materialised before recursing.
            foreach (var subDir in Directory.GetDirectories(directoryPath)
                                          .Where(IsVisiblePath)
                                          .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
                                          .ToList())
            {
                var children = LoadNodes(subDir);
                nodes.Add(MenuNode.CreateFolder(Path.GetFileName(subDir), subDir, children));
            }

            // Files sort by name without extension and then by extension. Game.lnk and Game.url
            // therefore sit together with .lnk first, and both display as Game because the
            // extension is dropped.
            foreach (var file in Directory.GetFiles(directoryPath)
                                        .Where(IsVisiblePath)
                                        .Where(IsLaunchableFile)
                                        .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase)
                                        .ThenBy(Path.GetExtension, StringComparer.CurrentCultureIgnoreCase)
                                        .ToList())
            {
                nodes.Add(MenuNode.CreateFile(Path.GetFileNameWithoutExtension(file), file));
            }

            return nodes;
        }

        /// <summary>Vrací false pro položky s atributem Hidden nebo System.</summary>
        private static bool IsVisiblePath(string path)
        {
            try
            {
                // A failure to read attributes counts as not visible, so an entry deleted between
                // listing and this call is skipped instead of failing the whole load.
                var attrs = File.GetAttributes(path);
                return (attrs & FileAttributes.Hidden) == 0 && (attrs & FileAttributes.System) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>desktop.ini je konfigurační soubor složky, ne položka ke spuštění.</summary>
        private static bool IsLaunchableFile(string path)
        {
            return !string.Equals(Path.GetFileName(path), "desktop.ini", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-posts itself to the UI thread, then rebuilds the whole menu. The fixed command items
        /// and a separator come first, followed by either an error line, an empty-folder line or
        /// the folder tree.
        /// </summary>
        private void ApplyMenuSnapshot(MenuSnapshot snapshot)
        {
            if (uiInvoker == null)
                return;

            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke(new Action(() => ApplyMenuSnapshot(snapshot)));
                return;
            }

            if (contextMenu == null)
                return;

            contextMenu.SuspendLayout();
            try
            {
                // Clearing also removes the loading placeholder added in Initialize.
                contextMenu.Items.Clear();

                contextMenu.Items.Add(new ToolStripMenuItem("Ukončit program", MenuImages.Exit, OnExitClick));
                contextMenu.Items.Add(new ToolStripMenuItem("Zavřít menu", MenuImages.Close, (_, _) => contextMenu.Close()));
                contextMenu.Items.Add(new ToolStripMenuItem("O programu", MenuImages.Info, OnAboutClick));
                contextMenu.Items.Add(new ToolStripMenuItem("Obnovit", MenuImages.Refresh, (_, _) => _ = ReloadMenuAsync()));
                // Only the last path segment is shown. For a drive root such as D:\ GetFileName
                // returns an empty string, so the parentheses are empty.
                contextMenu.Items.Add(new ToolStripMenuItem(
                    $"Nastavení složky ({Path.GetFileName(shortcutFolder)})",
                    MenuImages.Settings, OnSettingsClick));
                contextMenu.Items.Add(new ToolStripMenuItem(
                    $"Otevřít složku: {Path.GetFileName(shortcutFolder)}",
                    MenuImages.OpenFolder, OnOpenFolderClick));
                contextMenu.Items.Add(new ToolStripSeparator());

                if (!string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
                {
                    contextMenu.Items.Add(new ToolStripMenuItem(snapshot.ErrorMessage) { Enabled = false });
                    // The return still runs the finally block, so ResumeLayout runs on every exit
                    // path.
                    return;
                }

                if (snapshot.RootNodes.Count == 0)
                {
                    contextMenu.Items.Add(new ToolStripMenuItem("(složka je prázdná)") { Enabled = false });
                    return;
                }

                AddNodesToMenu(contextMenu.Items, snapshot.RootNodes);
            }
            finally
            {
                contextMenu.ResumeLayout();
            }
        }

        /// <summary>
        /// Splits the nodes into folders and files, keeping LoadNodes' order. Folders become
        /// submenus built recursively. Files become clickable items whose Tag holds the full path
        /// that OnLaunchItemClick later reads.
        /// </summary>
        private void AddNodesToMenu(ToolStripItemCollection items, List<MenuNode> nodes)
        {
            var folders = nodes.Where(n => n.IsFolder).ToList();
            var files = nodes.Where(n => !n.IsFolder).ToList();

            foreach (var folder in folders)
            {
                var folderItem = new ToolStripMenuItem(folder.DisplayName)
                {
                    Image = IconExtractor.GetFolderIcon().ToBitmap(),
                    DropDownDirection = ToolStripDropDownDirection.Left
                };

                if (folder.Children.Count == 0)
                {
                    folderItem.DropDownItems.Add(new ToolStripMenuItem("(prázdná složka)") { Enabled = false });
                }
                else
                {
                    AddNodesToMenu(folderItem.DropDownItems, folder.Children);
                }

                items.Add(folderItem);
            }

            // A separator is added only when the level has both folders and files.
            if (folders.Count > 0 && files.Count > 0)
                items.Add(new ToolStripSeparator());

            foreach (var file in files)
            {
                var fileItem = new ToolStripMenuItem(file.DisplayName)
                {
                    Image = GetMenuItemIcon(file.SourcePath).ToBitmap(),
                    Tag = file.SourcePath
                };
                fileItem.Click += OnLaunchItemClick;
                items.Add(fileItem);
            }
        }

        /// <summary>
        /// For .lnk files, the shortcut is read through the Windows Script Host COM object, and its
        /// IconLocation and TargetPath go to IconExtractor. If that fails, and for every other
        /// extension, the file's own path is used. The lowercase comparison also catches .LNK.
        /// </summary>
        private Icon GetMenuItemIcon(string sourcePath)
        {
            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (ext != ".lnk")
            {
                return IconExtractor.GetIconOrDefault(null, sourcePath);
            }

            try
            {
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(sourcePath);
                return IconExtractor.GetIconOrDefault(shortcut.IconLocation, shortcut.TargetPath);
            }
            catch
            {
                return IconExtractor.GetIconOrDefault(null, sourcePath);
            }
        }

        private void OnLaunchItemClick(object sender, EventArgs e)
        {
            // Ignores senders that are not menu items or that carry no string path in Tag.
            if (!(sender is ToolStripMenuItem menuItem) || !(menuItem.Tag is string sourcePath))
                return;

            TryLaunch(sourcePath);
        }

        /// <summary>
        /// Closes the menu whether the launch succeeds or fails. A failure shows the item's path
        /// and the exception message in a topmost error box.
        /// </summary>
        private void TryLaunch(string sourcePath)
        {
            try
            {
                ProcessStartInfo startInfo = CreateStartInfo(sourcePath);
                Process.Start(startInfo);
                contextMenu?.Close();
            }
            catch (Exception ex)
            {
                contextMenu?.Close();
                ShowTopMostMessageBox(
                    $"Nelze spustit položku:\n{sourcePath}\n\n{ex.Message}",
                    "Chyba spouštění",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Chooses the start info by extension: .lnk resolves the shortcut target, .url reads its
        /// URL= line, and anything else is handed to the shell as it is.
        /// </summary>
        private ProcessStartInfo CreateStartInfo(string sourcePath)
        {
            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();

            if (ext == ".lnk")
            {
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(sourcePath);

                // Environment variables are expanded before the existence checks, so
                // %ProgramFiles%\App\app.exe becomes a full path. The arguments are left
                // unexpanded.
                string rawTarget = Environment.ExpandEnvironmentVariables(shortcut.TargetPath ?? string.Empty).Trim();
                string arguments = shortcut.Arguments ?? string.Empty;
                string workingDirectory = Environment.ExpandEnvironmentVariables(shortcut.WorkingDirectory ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(rawTarget))
                    throw new InvalidOperationException("Zástupce nemá vyplněný cíl.");

                // Protocol targets go straight to the shell; the shortcut's arguments and working
                // directory are not passed.
                if (LooksLikeProtocol(rawTarget))
                {
                    return new ProcessStartInfo
                    {
                        FileName = rawTarget,
                        UseShellExecute = true
                    };
                }

                if (File.Exists(rawTarget))
                {
                    var targetStartInfo = new ProcessStartInfo
                    {
                        FileName = rawTarget,
                        Arguments = arguments,
                        UseShellExecute = true
                    };

                    // Working directory is the shortcut's own when set. Otherwise it is the
                    // target's folder, so C:\Tools\x.exe runs in C:\Tools.
                    if (!string.IsNullOrWhiteSpace(workingDirectory))
                    {
                        targetStartInfo.WorkingDirectory = workingDirectory;
                    }
                    else
                    {
                        string? targetDir = Path.GetDirectoryName(rawTarget);
                        if (!string.IsNullOrWhiteSpace(targetDir))
                            targetStartInfo.WorkingDirectory = targetDir;
                    }

                    return targetStartInfo;
                }

                // A folder target is opened by the shell in its default folder view.
                if (Directory.Exists(rawTarget))
                {
                    return new ProcessStartInfo
                    {
                        FileName = rawTarget,
                        UseShellExecute = true
                    };
                }

                // This exception and the ones above are caught in TryLaunch and shown to the user.
                throw new FileNotFoundException("Cíl zástupce neexistuje.", rawTarget);
            }

            if (ext == ".url")
            {
                string? url = ReadUrlShortcut(sourcePath);
                if (string.IsNullOrWhiteSpace(url))
                    throw new InvalidOperationException("Soubor .url neobsahuje URL=.");

                return new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
            }

            return new ProcessStartInfo
            {
                FileName = sourcePath,
                UseShellExecute = true
            };
        }

        /// <summary>
        /// Returns the first line in the file that starts with URL=, in any case and in any
        /// section, with surrounding whitespace trimmed. It returns null when no such line exists.
        /// </summary>
        private static string? ReadUrlShortcut(string sourcePath)
        {
            string[] lines = File.ReadAllLines(sourcePath);
            foreach (string line in lines)
            {
                if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(4).Trim();
            }

            return null;
        }

        /// <summary>
        /// Protokol (steam://, minecraft:, https://) — ne lokální cesta typu D:\app.exe.
        /// </summary>
        private static bool LooksLikeProtocol(string value)
        {
            // A letter followed by a colon is treated as a drive path, so C:\app.exe and C:app.exe
            // both return false. A relative name such as app.exe fails to parse as absolute and
            // also returns false.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (value.Length >= 2 && char.IsLetter(value[0]) && value[1] == ':')
                return false;

            // A UNC path such as \\server\share parses as a file URI, so IsFile makes it return
            // false.
            return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && !uri.IsFile;
        }

        /// <summary>
        /// Cancelling changes nothing. On OK the path is saved, the watcher is rebuilt and the menu
        /// reloaded, in that order. A folder that no longer exists is handled later by
        /// ConfigureWatcher and BuildMenuSnapshot.
        /// </summary>
        private void OnSettingsClick(object sender, EventArgs e)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Vyberte složku se zástupci",
                SelectedPath = Directory.Exists(shortcutFolder)
                    ? shortcutFolder
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            shortcutFolder = dialog.SelectedPath;
            SaveSettings();
            ConfigureWatcher();
            _ = ReloadMenuAsync();
        }

        private void OnOpenFolderClick(object sender, EventArgs e)
        {
            if (!Directory.Exists(shortcutFolder))
            {
                ShowTopMostMessageBox(
                    "Nastavená složka neexistuje.",
                    "QuickLaunch",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The shell opens the folder itself.
            Process.Start(new ProcessStartInfo
            {
                FileName = shortcutFolder,
                UseShellExecute = true
            });
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            // The menu is closed first so that it does not stay open over the modal dialog.
            contextMenu?.Close();
            using var owner = CreateDialogOwner();
            using var dialog = new AboutForm();
            dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Stops the timer so no reload starts and disposes the watcher so no more events arrive.
        /// Then it disposes the tray icon so it leaves the tray, clears the icon cache and ends the
        /// message loop.
        /// </summary>
        private void OnExitClick(object sender, EventArgs e)
        {
            reloadDebounceTimer?.Stop();
            fileWatcher?.Dispose();
            notifyIcon?.Dispose();
            IconExtractor.ClearCache();
            Application.Exit();
        }

        /// <summary>
        /// Disposes any previous watcher before creating a new one. When the folder is missing, no
        /// watcher exists, and changes go unnoticed until the folder is set again.
        /// </summary>
        private void ConfigureWatcher()
        {
            fileWatcher?.Dispose();
            fileWatcher = null;

            if (string.IsNullOrWhiteSpace(shortcutFolder) || !Directory.Exists(shortcutFolder))
                return;

            // Subdirectories are watched for the nested submenus. Attributes are included so that
            // hiding or unhiding an entry, which IsVisiblePath filters on, also triggers a reload.
            fileWatcher = new FileSystemWatcher(shortcutFolder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.DirectoryName
                    | NotifyFilters.Attributes
                    | NotifyFilters.LastWrite
                    | NotifyFilters.CreationTime
            };

            fileWatcher.Created += OnWatchedFolderChanged;
            fileWatcher.Changed += OnWatchedFolderChanged;
            fileWatcher.Deleted += OnWatchedFolderChanged;
            fileWatcher.Renamed += OnWatchedFolderChanged;
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Watcher events arrive on thread-pool threads, while the Forms timer belongs to the UI
        /// thread, so the restart is posted there.
        /// </summary>
        private void OnWatchedFolderChanged(object sender, FileSystemEventArgs e)
        {
            if (reloadDebounceTimer == null || uiInvoker == null)
                return;

            if (uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke(new Action(() =>
                {
                    RestartReloadDebounceTimer();
                }));
                return;
            }

            RestartReloadDebounceTimer();
        }

        private void RestartReloadDebounceTimer()
        {
            // Stopping before starting resets the countdown to the full interval.
            reloadDebounceTimer?.Stop();
            // Více událostí FileSystemWatcher v rychlém sledu → jeden reload
            reloadDebounceTimer?.Start();
        }

        /// <summary>
        /// SettingsFile lies in the executable folder, whatever the current working directory is.
        /// </summary>
        private void LoadSettings()
        {
            if (!File.Exists(SettingsFile))
            {
                shortcutFolder = string.Empty;
                return;
            }

            // Trimming removes a trailing newline or spaces left by hand editing.
            shortcutFolder = File.ReadAllText(SettingsFile).Trim();
        }

        /// <summary>
        /// Returns at once if the saved folder exists. Otherwise it prompts, and if the prompt is
        /// cancelled or gives no existing folder, it falls back to a folder on the Desktop. Either
        /// way the choice is saved, so a later start skips the prompt while that folder exists.
        /// </summary>
        private void EnsureShortcutFolderConfigured()
        {
            if (!string.IsNullOrWhiteSpace(shortcutFolder) && Directory.Exists(shortcutFolder))
                return;

            using FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = "Vyberte složku se zástupci";
            dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            DialogResult result = dialog.ShowDialog();
            if (result == DialogResult.OK && Directory.Exists(dialog.SelectedPath))
            {
                shortcutFolder = dialog.SelectedPath;
                SaveSettings();
                return;
            }

            string fallbackFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "Zástupci");

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(fallbackFolder);
            shortcutFolder = fallbackFolder;
            SaveSettings();
        }

        private void SaveSettings()
        {
            // Overwrites the file with just the path, which is the format LoadSettings reads back.
            File.WriteAllText(SettingsFile, shortcutFolder);
        }
    }
}
