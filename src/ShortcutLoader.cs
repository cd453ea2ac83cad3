/*
 * Turns the top-level files of one folder into ShortcutEntry records, sorted by display name. Only
 * files with a supported extension are kept. Each file is handled by its extension: .lnk files are
 * read through the WSH shell COM object, .url files are parsed line by line, and other files stand
 * for themselves. A file that fails to read becomes a disabled broken entry with a warning icon,
 * so one bad file does not stop the load. Icons come from IconExtractor, and each entry also gets
 * a launch flag and a status message used for the menu tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuickLaunch
{
    internal sealed class ShortcutLoader
    {
        /// <summary>
        /// Matched without regard to case, so App.LNK is accepted as well.
        /// </summary>
        private static readonly string[] SupportedExtensions =
        {
            ".lnk", ".url", ".exe", ".bat", ".cmd", ".rdp"
        };

        /// <summary>
        /// A missing folder yields an empty sequence. Otherwise ToList runs all parsing and icon
        /// extraction immediately rather than deferring it to the caller.
        /// </summary>
        public IEnumerable<ShortcutEntry> Load(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return Enumerable.Empty<ShortcutEntry>();
            }

            return Directory.EnumerateFiles(folderPath)
                .Where(path => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .Select(CreateEntry)
                .OrderBy(entry => entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The extension is lowercased before the switch, so .LNK goes to the shell-link reader.
        /// .exe, .bat, .cmd and .rdp fall through to the direct-file case.
        /// </summary>
        private ShortcutEntry CreateEntry(string sourcePath)
        {
            return Path.GetExtension(sourcePath).ToLowerInvariant() switch
            {
                ".lnk" => CreateShellLinkEntry(sourcePath),
                ".url" => CreateInternetShortcutEntry(sourcePath),
                _ => CreateDirectFileEntry(sourcePath)
            };
        }

        private ShortcutEntry CreateShellLinkEntry(string shortcutPath)
        {
            try
            {
                // Creates the WshShell COM object from its CLSID. CreateShortcut on an existing
                // .lnk path exposes that link's stored properties for reading.
                var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
                var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);

                var targetPath = shortcut.TargetPath?.Trim();
                var arguments = shortcut.Arguments?.Trim() ?? string.Empty;
                var workingDirectory = shortcut.WorkingDirectory?.Trim();
                var displayName = Path.GetFileNameWithoutExtension(shortcutPath);
                // A URI found in the arguments wins over the target path. A link whose target is a
                // browser and whose arguments hold a quoted web address therefore opens the
                // address itself.
                var launchTarget = InferLaunchTarget(targetPath, arguments);
                var canLaunch = CanAttemptLaunch(launchTarget, ShortcutKind.ShellLink);
                var status = GetStatusMessage(launchTarget, ShortcutKind.ShellLink);
                // The icon uses the link's own icon location. If that is missing, it falls back to
                // the first of the target path, the launch target and the .lnk file that exists as
                // a file.
                var icon = ResolveShellLinkIcon(shortcutPath, shortcut.IconLocation, targetPath, launchTarget);

                return new ShortcutEntry(
                    shortcutPath,
                    displayName,
                    ShortcutKind.ShellLink,
                    launchTarget,
                    arguments,
                    icon,
                    canLaunch,
                    BuildStatusMessage(status, workingDirectory));
            }
            catch (Exception ex)
            {
                return CreateBrokenEntry(shortcutPath, $"Zástupce se nepodařilo načíst: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads a .url file as text. For each key, the first trimmed line starting with it, in any
        /// case, wins. The substring offsets 4, 9 and 10 are the lengths of "URL=", "IconFile=" and
        /// "IconIndex=".
        /// </summary>
        private ShortcutEntry CreateInternetShortcutEntry(string shortcutPath)
        {
            try
            {
                var displayName = Path.GetFileNameWithoutExtension(shortcutPath);
                var lines = File.ReadAllLines(shortcutPath);
                var urlLine = lines.Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
                var url = urlLine?.Substring(4).Trim();
                var iconFile = lines.Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase))?.Substring(9).Trim();
                var iconIndex = lines.Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("IconIndex=", StringComparison.OrdinalIgnoreCase))?.Substring(10).Trim();

                // Builds "file,index" only when both values are usable. For example,
                // IconFile=C:\x.ico with IconIndex=2 gives "C:\x.ico,2". A non-numeric index gives
                // just the file, and no IconFile gives null.
                var iconLocation = string.IsNullOrWhiteSpace(iconFile)
                    ? null
                    : int.TryParse(iconIndex, out var index)
                        ? $"{iconFile},{index}"
                        : iconFile;

                // For this kind, CanAttemptLaunch returns true for any non-blank URL.
                var canLaunch = CanAttemptLaunch(url, ShortcutKind.InternetShortcut);
                var status = GetStatusMessage(url, ShortcutKind.InternetShortcut);
                // If no icon location is given, the .url file itself is used as the icon fallback.
                var icon = IconExtractor.GetIconOrDefault(iconLocation, shortcutPath);

                return new ShortcutEntry(
                    shortcutPath,
                    displayName,
                    ShortcutKind.InternetShortcut,
                    url,
                    string.Empty,
                    icon,
                    canLaunch,
                    status);
            }
            catch (Exception ex)
            {
                return CreateBrokenEntry(shortcutPath, $"URL zástupce se nepodařilo načíst: {ex.Message}");
            }
        }

        /// <summary>
        /// The file launches itself with no arguments, and is enabled only while it still exists at
        /// load time.
        /// </summary>
        private ShortcutEntry CreateDirectFileEntry(string path)
        {
            var displayName = Path.GetFileNameWithoutExtension(path);
            var icon = IconExtractor.GetIconOrDefault(path, path);
            var exists = File.Exists(path);

            return new ShortcutEntry(
                path,
                displayName,
                ShortcutKind.FileSystemItem,
                path,
                string.Empty,
                icon,
                exists,
                exists ? null : "Soubor neexistuje.");
        }

        /// <summary>
        /// Marks the entry as a shell link with a null target and launch disabled, so TryLaunch
        /// returns the message without starting anything. Cloning the warning icon gives each
        /// broken entry its own Icon object.
        /// </summary>
        private static ShortcutEntry CreateBrokenEntry(string sourcePath, string message)
        {
            return new ShortcutEntry(
                sourcePath,
                Path.GetFileNameWithoutExtension(sourcePath),
                ShortcutKind.ShellLink,
                null,
                string.Empty,
                (Icon)SystemIcons.Warning.Clone(),
                false,
                message);
        }

        /// <summary>
        /// Checks the arguments for a URI first and the target path second, and returns null when
        /// neither is present.
        /// </summary>
        private static string InferLaunchTarget(string targetPath, string arguments)
        {
            var launchFromArgs = InferLaunchTargetFromArguments(arguments);
            if (!string.IsNullOrWhiteSpace(launchFromArgs))
            {
                return launchFromArgs;
            }

            if (!string.IsNullOrWhiteSpace(targetPath))
            {
                return targetPath;
            }

            return null;
        }

        /// <summary>
        /// Strips the surrounding whitespace and quotes, then keeps the text only if the whole of
        /// it is a non-file URI. File paths in the arguments are ignored here.
        /// </summary>
        private static string InferLaunchTargetFromArguments(string arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return null;
            }

            var normalized = arguments.Trim().Trim('"');
            return IsLaunchableUri(normalized) ? normalized : null;
        }

        /// <summary>
        /// Shell links pass when the target is a URI, an existing file or an existing folder.
        /// Internet shortcuts pass whenever a target exists. Every other kind needs an existing
        /// file.
        /// </summary>
        private static bool CanAttemptLaunch(string launchTarget, ShortcutKind kind)
        {
            if (string.IsNullOrWhiteSpace(launchTarget))
            {
                return false;
            }

            return kind switch
            {
                ShortcutKind.ShellLink => IsLaunchableUri(launchTarget) || File.Exists(launchTarget) || Directory.Exists(launchTarget),
                ShortcutKind.InternetShortcut => true,
                _ => File.Exists(launchTarget)
            };
        }

        /// <summary>
        /// Returns the target itself when it looks valid, and a "target does not exist" message
        /// otherwise. For shell links it applies the same URI, file and folder checks as
        /// CanAttemptLaunch.
        /// </summary>
        private static string GetStatusMessage(string launchTarget, ShortcutKind kind)
        {
            if (string.IsNullOrWhiteSpace(launchTarget))
            {
                return "Zástupce nemá definovaný cíl.";
            }

            if (kind == ShortcutKind.InternetShortcut || IsLaunchableUri(launchTarget))
            {
                return launchTarget;
            }

            return File.Exists(launchTarget) || Directory.Exists(launchTarget)
                ? launchTarget
                : $"Cíl neexistuje: {launchTarget}";
        }

        /// <summary>
        /// Adds the working directory on its own line after the status. If the status is blank, the
        /// working directory stands alone. If the working directory is blank, the status is
        /// returned unchanged.
        /// </summary>
        private static string BuildStatusMessage(string status, string workingDirectory)
        {
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                return status;
            }

            return string.IsNullOrWhiteSpace(status)
                ? $"Pracovní složka: {workingDirectory}"
                : $"{status}{Environment.NewLine}Pracovní složka: {workingDirectory}";
        }

        private static Icon ResolveShellLinkIcon(string shortcutPath, string iconLocation, string targetPath, string launchTarget)
        {
            return IconExtractor.GetIconOrDefault(iconLocation, FirstExistingPath(targetPath, launchTarget, shortcutPath));
        }

        /// <summary>
        /// Returns null when no candidate is an existing file. GetIconOrDefault then receives null
        /// as its fallback.
        /// </summary>
        private static string FirstExistingPath(params string[] candidates)
        {
            return candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate));
        }

        private static bool IsLaunchableUri(string value)
        {
            // A local path such as C:\app.exe also parses as an absolute (file) URI; it is no URI here.
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && !uri.IsFile && !string.IsNullOrWhiteSpace(uri.Scheme);
        }
    }
}
