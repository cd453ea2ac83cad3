using System;
using System.IO;

namespace QuickLaunch
{
    /// <summary>
    /// The shortcut folder, kept in the same settings.txt as Program uses: the whole file is one
    /// folder path, in the executable folder.
    /// </summary>
    internal sealed class ShortcutSettings
    {
        private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.txt");

        public string ShortcutFolder { get; set; } = string.Empty;

        public static ShortcutSettings Load()
        {
            var settings = new ShortcutSettings();
            if (File.Exists(SettingsFile))
            {
                settings.ShortcutFolder = File.ReadAllText(SettingsFile).Trim();
            }

            return settings;
        }

        public void Save()
        {
            File.WriteAllText(SettingsFile, ShortcutFolder);
        }
    }
}
