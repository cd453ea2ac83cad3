using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace QuickLaunch
{
    /// <summary>
    /// Small icons for menu items. Every call returns an icon and none throws: an icon location
    /// ("path,index", as shell links and .url files give it) that names no usable file falls back to
    /// the fallback path's icon, then to a stock icon. Icons are cached until ClearCache.
    /// </summary>
    internal static class IconExtractor
    {
        private const string FolderIconLocation = @"%SystemRoot%\System32\shell32.dll,3";

        private static readonly Dictionary<string, Icon> Cache = new Dictionary<string, Icon>(StringComparer.Ordinal);

        public static Icon GetFolderIcon()
        {
            return GetIconOrDefault(FolderIconLocation, null);
        }

        public static Icon GetIconOrDefault(string iconLocation, string fallbackPath)
        {
            string key = iconLocation + "|" + fallbackPath;
            if (!Cache.TryGetValue(key, out Icon icon))
            {
                icon = FromLocation(iconLocation) ?? FromPath(fallbackPath) ?? SystemIcons.Application;
                Cache[key] = icon;
            }

            return icon;
        }

        public static void ClearCache()
        {
            Cache.Clear();
        }

        private static Icon FromLocation(string iconLocation)
        {
            if (string.IsNullOrWhiteSpace(iconLocation))
                return null;

            string path = iconLocation;
            int index = 0;
            int comma = iconLocation.LastIndexOf(',');
            if (comma >= 0 && int.TryParse(iconLocation.Substring(comma + 1).Trim(), out int parsed))
            {
                path = iconLocation.Substring(0, comma);
                index = parsed;
            }

            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            return File.Exists(path) ? FromFile(path, index) : null;
        }

        private static Icon FromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            if (Directory.Exists(path))
                return GetFolderIcon();

            return File.Exists(path) ? FromFile(path, 0) : null;
        }

        /// <summary>
        /// The shell's ExtractIconEx honours the index; where it is not to be had (off Windows) or
        /// finds no icon resource, an .ico file is read directly and anything else gives its
        /// associated icon.
        /// </summary>
        private static Icon FromFile(string path, int index)
        {
            try
            {
                var small = new IntPtr[1];
                if (ExtractIconEx(path, index, null, small, 1) > 0 && small[0] != IntPtr.Zero)
                {
                    var icon = (Icon)Icon.FromHandle(small[0]).Clone();
                    DestroyIcon(small[0]);
                    return icon;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }

            try
            {
                if (string.Equals(Path.GetExtension(path), ".ico", StringComparison.OrdinalIgnoreCase))
                    return new Icon(path, 16, 16);

                return Icon.ExtractAssociatedIcon(path);
            }
            catch
            {
                return null;
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string file, int index, IntPtr[] largeIcons, IntPtr[] smallIcons, int count);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);
    }
}
