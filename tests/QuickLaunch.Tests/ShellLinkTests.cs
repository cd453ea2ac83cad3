/*
 * Writes minimal .lnk files by hand and checks that clicking one runs its target with its
 * arguments in its working folder, and that a missing or empty target gives the error box.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace QuickLaunch.Tests
{
    public class ShellLinkTests
    {
        /// <summary>
        /// Writes a .lnk by the Shell Link Binary File Format: the header, a LinkInfo whose local
        /// base path is the target (left out where target is null) and Unicode StringData.
        /// </summary>
        private static void WriteLink(string path, string target, string arguments = null, string workingDirectory = null)
        {
            using var writer = new BinaryWriter(File.Create(path));
            // 0x80 Unicode strings, 0x2 LinkInfo, 0x10 working directory, 0x20 arguments; no ID
            // list, name, relative path or icon location.
            int flags = 0x80 | (target != null ? 0x2 : 0) | (workingDirectory != null ? 0x10 : 0) | (arguments != null ? 0x20 : 0);
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(flags);
            // The header is 76 bytes; after size, CLSID and flags the remaining 52 are zero, so
            // the icon index is 0.
            writer.Write(new byte[76 - 24]);

            if (target != null)
            {
                byte[] basePath = Encoding.Default.GetBytes(target + "\0");
                const int headerSize = 0x1C, volumeIdSize = 0x11;
                // LinkInfo size is a 0x1C header, a 0x11-byte VolumeID, the base path with its NUL
                // and one NUL byte as empty suffix; for /tmp/a.sh that is 28 + 17 + 10 + 1 = 56. A
                // header under 0x24 makes the reader use the ANSI offsets.
                writer.Write(headerSize + volumeIdSize + basePath.Length + 1);
                writer.Write(headerSize);
                writer.Write(1);
                writer.Write(headerSize);
                writer.Write(headerSize + volumeIdSize);
                writer.Write(0);
                writer.Write(headerSize + volumeIdSize + basePath.Length);
                // VolumeID: size, drive type 3, serial 0, label offset 0x10, then a one-byte empty
                // label, 17 bytes in all.
                writer.Write(volumeIdSize);
                writer.Write(3);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte)0);
                writer.Write(basePath);
                writer.Write((byte)0);
            }

            // StringData order puts the working directory before the arguments.
            foreach (string value in new[] { workingDirectory, arguments })
            {
                if (value == null)
                    continue;
                // The count is in characters, not bytes.
                writer.Write((ushort)value.Length);
                writer.Write(Encoding.Unicode.GetBytes(value));
            }
        }

        [Fact]
        public void Link_starts_its_target_with_its_arguments_in_its_working_directory()
        {
            string links = TrayApp.NewFolder();
            string script = TrayApp.Script(TrayApp.NewFolder(), "tool.sh");
            string workingDirectory = TrayApp.NewFolder();
            WriteLink(Path.Combine(links, "Tool.lnk"), script, "one two", workingDirectory);

            TrayApp.Run(links, app =>
            {
                app.Click("Tool");
                app.WaitFor(() => File.Exists(script + ".ran"));
            });

            // The script echoed "$*|$(pwd)", so both the arguments and the working directory
            // reached it.
            Assert.Equal("one two|" + workingDirectory, File.ReadAllText(script + ".ran").Trim());
        }

        [Fact]
        public void Link_with_a_gone_target_or_none_shows_the_error_box()
        {
            string links = TrayApp.NewFolder();
            string gone = Path.Combine(links, "Gone.lnk");
            string empty = Path.Combine(links, "Empty.lnk");
            WriteLink(gone, Path.Combine(links, "missing.sh"));
            // A null target leaves out LinkInfo, so TargetPath comes back empty.
            WriteLink(empty, null);
            string goneMessage = null, emptyMessage = null;

            TrayApp.Run(links, app =>
            {
                TrayApp.AnswerDialog("Chyba spouštění", "OK", text => goneMessage = text);
                app.Click("Gone");
                TrayApp.AnswerDialog("Chyba spouštění", "OK", text => emptyMessage = text);
                app.Click("Empty");
            });

            // Only the start of the message is fixed for a gone target; the reason after it is
            // left open.
            Assert.StartsWith($"Nelze spustit položku:\n{gone}\n\n", goneMessage);
            Assert.Equal($"Nelze spustit položku:\n{empty}\n\nZástupce nemá vyplněný cíl.", emptyMessage);
        }
    }
}
