/*
 * Drives the whole tray program through TrayApp: menu contents and order, tray clicks, live folder
 * updates, launching items and the error box, the first-start folder choice, the folder setting,
 * the about dialog and exit. Dialogs are answered by caption, because Click blocks in the modal
 * loop until they close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuickLaunch.Tests
{
    public class ProgramTests
    {
        /// <summary>Mono's caption of the folder dialog.</summary>
        private const string FolderDialog = "Browse For Folder";

        /// <summary>
        /// The fixed items that head every menu, in order; the folder setting and open entries
        /// carry the folder's own name.
        /// </summary>
        private static readonly string[] ServiceItems =
        {
            "Ukončit program", "Zavřít menu", "O programu", "Obnovit", "Nastavení složky (links)", "Otevřít složku: links", "-"
        };

        /// <summary>
        /// The folder is always named links so that the service item texts above match.
        /// </summary>
        private static string NewLinksFolder()
        {
            return Directory.CreateDirectory(Path.Combine(TrayApp.NewFolder(), "links")).FullName;
        }

        [Fact]
        public void Menu_lists_service_items_then_folders_then_visible_files_by_name()
        {
            string links = NewLinksFolder();
            Directory.CreateDirectory(Path.Combine(links, "Zeta"));
            File.WriteAllText(Path.Combine(links, "Zeta", "inner.txt"), "");
            Directory.CreateDirectory(Path.Combine(links, "Empty"));
            File.WriteAllText(Path.Combine(links, "b.txt"), "");
            File.WriteAllText(Path.Combine(links, "a.url"), "URL=https://example.org/");
            File.WriteAllText(Path.Combine(links, ".hidden.txt"), "");
            File.WriteAllText(Path.Combine(links, "desktop.ini"), "");

            TrayApp.Run(links, app =>
            {
                // Folders come first by name, then a separator, then files by name without
                // extension; the dot file and desktop.ini are absent.
                Assert.Equal(ServiceItems.Concat(new[] { "Empty", "Zeta", "-", "a", "b" }), app.Texts());
                // An empty subfolder gets a single placeholder line.
                Assert.Equal(new[] { "(prázdná složka)" }, app.Texts(app.Item("Empty").DropDownItems));
                Assert.Equal(new[] { "inner" }, app.Texts(app.Item("Zeta").DropDownItems));
            });
        }

        [Fact]
        public void Tray_click_opens_the_menu_and_a_second_click_closes_it()
        {
            TrayApp.Run(NewLinksFolder(), app =>
            {
                var menu = app.Field<ContextMenuStrip>("contextMenu");
                // The private handler is called directly by reflection, with no sender.
                app.Call("NotifyIcon_MouseUp", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(menu.Visible);

                // The second click on the icon first closes the menu as a click outside it.
                menu.Close(ToolStripDropDownCloseReason.AppClicked);
                app.Call("NotifyIcon_MouseUp", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.False(menu.Visible);

                Thread.Sleep(SystemInformation.DoubleClickTime);
                app.Call("NotifyIcon_MouseUp", null, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
                Assert.True(menu.Visible);
                app.Call("NotifyIcon_MouseUp", null, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
                Assert.False(menu.Visible);
            });
        }

        [Fact]
        public void Menu_shows_empty_folder_line_and_after_Obnovit_the_error_line_for_a_gone_folder()
        {
            string links = NewLinksFolder();
            TrayApp.Run(links, app =>
            {
                // An existing but empty folder ends the menu with the empty-folder line.
                Assert.Equal("(složka je prázdná)", app.Texts().Last());

                Directory.Delete(links);
                app.Click("Obnovit");
                app.WaitFor(() => app.Texts().Last() == "Složka neexistuje.");
            });
        }

        [Fact]
        public void Folder_changes_show_in_the_menu_by_themselves_within_a_second()
        {
            string links = NewLinksFolder();
            TrayApp.Run(links, app =>
            {
                File.WriteAllText(Path.Combine(links, "new.txt"), "");
                // The one-second limit holds each change to the time the test name promises, with
                // no Obnovit click.
                app.WaitFor(() => app.Texts().Last() == "new", 1000);

                File.Move(Path.Combine(links, "new.txt"), Path.Combine(links, "renamed.txt"));
                app.WaitFor(() => app.Texts().Last() == "renamed", 1000);

                File.Delete(Path.Combine(links, "renamed.txt"));
                app.WaitFor(() => app.Texts().Last() == "(složka je prázdná)", 1000);
            });
        }

        [Fact]
        public void Clicking_an_executable_runs_it()
        {
            string links = NewLinksFolder();
            string script = TrayApp.Script(links, "tool.sh");

            TrayApp.Run(links, app =>
            {
                app.Click("tool");
                // The script writes a .ran file beside itself when it runs, so that file appearing
                // proves the launch.
                app.WaitFor(() => File.Exists(script + ".ran"));
            });
        }

        [Fact]
        public void Url_file_starts_the_address_from_its_URL_line_through_the_shell()
        {
            string links = NewLinksFolder();
            string url = Path.Combine(links, "web.url");
            // The URL key is written in lower case and after another key, so only a lookup that
            // ignores case and position passes.
            File.WriteAllText(url, "[InternetShortcut]\nIconIndex=0\nurl=https://example.org/page\n");

            TrayApp.Run(links, app =>
            {
                var startInfo = (ProcessStartInfo)app.Call("CreateStartInfo", url);
                Assert.Equal("https://example.org/page", startInfo.FileName);
                Assert.True(startInfo.UseShellExecute);
            });
        }

        [Fact]
        public void Failed_launch_shows_the_error_box_naming_the_item()
        {
            string links = NewLinksFolder();
            string url = Path.Combine(links, "broken.url");
            // A .url with no URL line must fail at launch, with the reason at the end of the error
            // text.
            File.WriteAllText(url, "[InternetShortcut]\n");
            string message = null;

            TrayApp.Run(links, app =>
            {
                // The answer is armed before Click, which returns only after the modal box is
                // closed.
                TrayApp.AnswerDialog("Chyba spouštění", "OK", text => message = text);
                app.Click("broken");
            });

            Assert.Equal($"Nelze spustit položku:\n{url}\n\nSoubor .url neobsahuje URL=.", message);
        }

        [Fact]
        public void First_start_asks_for_the_folder_and_on_cancel_uses_Zastupci_on_the_desktop()
        {
            string desktop = TrayApp.NewFolder();
            // XDG_DESKTOP_DIR points the desktop folder at an empty temporary folder.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                string settings = null;
                // With no settings file Initialize opens the folder dialog; pressing OK keeps its
                // preselected folder, which the test expects to be the desktop.
                TrayApp.Run(null, app => settings = File.ReadAllText(TrayApp.SettingsFile),
                    () => TrayApp.AnswerDialog(FolderDialog, "OK"));
                Assert.Equal(desktop, settings);

                TrayApp.Run(null, app =>
                {
                    settings = File.ReadAllText(TrayApp.SettingsFile);
                    Assert.Equal("(složka je prázdná)", app.Texts().Last());
                }, () => TrayApp.AnswerDialog(FolderDialog, "Cancel"));
                // Cancel makes the program create and save a Zástupci folder on the desktop; it is
                // empty, so the menu ends with the empty-folder line.
                Assert.Equal(Path.Combine(desktop, "Zástupci"), settings);
                Assert.True(Directory.Exists(settings));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            }
        }

        [Fact]
        public void Nastaveni_slozky_saves_the_chosen_folder_and_watches_it()
        {
            string links = NewLinksFolder();
            string desktop = TrayApp.NewFolder();
            File.WriteAllText(Path.Combine(desktop, "there.txt"), "");
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                TrayApp.Run(links, app =>
                {
                    // With the folder gone, the dialog opens on the desktop, which is then chosen.
                    Directory.Delete(links);
                    TrayApp.AnswerDialog(FolderDialog, "OK");
                    app.Click("Nastavení složky (links)");

                    // The chosen folder is written to settings.txt at once.
                    Assert.Equal(desktop, File.ReadAllText(TrayApp.SettingsFile));
                    app.WaitFor(() => app.Texts().Last() == "there");
                    File.WriteAllText(Path.Combine(desktop, "later.txt"), "");
                    // A file added afterwards must show up, proving the watcher now follows the
                    // new folder.
                    app.WaitFor(() => app.Texts().Contains("later"));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            }
        }

        [Fact]
        public void O_programu_shows_name_and_version_and_closes()
        {
            string text = null;
            TrayApp.Run(NewLinksFolder(), app =>
            {
                TrayApp.AnswerDialog("O programu", "Zavřít", seen => text = seen);
                app.Click("O programu");
            });

            // AnswerDialog joins the form's label texts with line breaks, so this is the about
            // form's whole label.
            Assert.Equal("Quick Launch X\nVerze " + typeof(Program).Assembly.GetName().Version, text);
        }

        [Fact]
        public void Ukoncit_program_removes_the_icon_and_ends_the_message_loop()
        {
            TrayApp.Run(NewLinksFolder(), app =>
            {
                var notifyIcon = app.Field<NotifyIcon>("notifyIcon");
                // The power symbol: its arc is closed on the right and open at the top.
                var image = (System.Drawing.Bitmap)app.Item("Ukončit program").Image;
                // Pixel (13,8) lies on the right of the arc and must be opaque; pixel (6,3) lies
                // in the top gap and must be fully transparent.
                Assert.NotEqual(0, image.GetPixel(13, 8).A);
                Assert.Equal(0, image.GetPixel(6, 3).A);
                // The click is posted rather than made, so it runs inside the message loop started
                // on the next line, which returns only once the exit item ends it.
                app.Field<Control>("uiInvoker").BeginInvoke(new Action(() => app.Click("Ukončit program")));
                Application.Run();
                // After exit the tray icon holds no image.
                Assert.Null(notifyIcon.Icon);
            });
        }

    }
}
