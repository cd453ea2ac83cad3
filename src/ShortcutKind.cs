/*
 * Names the three kinds of item a menu entry can be.
 */
namespace QuickLaunch
{
    internal enum ShortcutKind
    {
        ShellLink,
        InternetShortcut,
        FileSystemItem
    }
}
