// Stand-in for the Windows Script Host object model (the COM library IWshRuntimeLibrary), which
// does not exist off Windows. It holds only what QuickLaunch calls: WshShell.CreateShortcut and the
// four IWshShortcut properties it reads. CreateShortcut reads the .lnk file by the Shell Link Binary
// File Format itself instead of asking the Windows shell.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
        string Arguments { get; }
        string WorkingDirectory { get; }
        string IconLocation { get; }
    }

    public class WshShell
    {
        private const int HeaderSize = 0x4C;
        private static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        [Flags]
        private enum LinkFlags
        {
            HasLinkTargetIdList = 0x1,
            HasLinkInfo = 0x2,
            HasName = 0x4,
            HasRelativePath = 0x8,
            HasWorkingDir = 0x10,
            HasArguments = 0x20,
            HasIconLocation = 0x40,
            IsUnicode = 0x80
        }

        /// <summary>
        /// As with the shell's own object, a path with no file behind it gives an empty shortcut.
        /// A file that is not a shell link throws InvalidDataException.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            if (!File.Exists(pathLink))
                return new Shortcut(string.Empty, string.Empty, string.Empty, ",0");

            byte[] data = File.ReadAllBytes(pathLink);
            if (data.Length < HeaderSize || BitConverter.ToInt32(data, 0) != HeaderSize
                || new Guid(Slice(data, 4, 16)) != ShellLinkClsid)
                throw new InvalidDataException("Soubor není zástupce (.lnk): " + pathLink);

            var flags = (LinkFlags)BitConverter.ToInt32(data, 20);
            int iconIndex = BitConverter.ToInt32(data, 56);
            int offset = HeaderSize;

            if (flags.HasFlag(LinkFlags.HasLinkTargetIdList))
                offset += 2 + BitConverter.ToUInt16(data, offset);

            string targetPath = string.Empty;
            if (flags.HasFlag(LinkFlags.HasLinkInfo))
            {
                targetPath = ReadLinkInfoPath(data, offset);
                offset += BitConverter.ToInt32(data, offset);
            }

            bool unicode = flags.HasFlag(LinkFlags.IsUnicode);
            ReadStringData(data, ref offset, unicode, flags.HasFlag(LinkFlags.HasName));
            ReadStringData(data, ref offset, unicode, flags.HasFlag(LinkFlags.HasRelativePath));
            string workingDirectory = ReadStringData(data, ref offset, unicode, flags.HasFlag(LinkFlags.HasWorkingDir));
            string arguments = ReadStringData(data, ref offset, unicode, flags.HasFlag(LinkFlags.HasArguments));
            string iconPath = ReadStringData(data, ref offset, unicode, flags.HasFlag(LinkFlags.HasIconLocation));

            return new Shortcut(targetPath, arguments, workingDirectory, iconPath + "," + iconIndex);
        }

        /// <summary>
        /// LinkInfo's local base path joined with its common path suffix. The Unicode offsets are
        /// used where the LinkInfo header is long enough to hold them.
        /// </summary>
        private static string ReadLinkInfoPath(byte[] data, int linkInfo)
        {
            int headerSize = BitConverter.ToInt32(data, linkInfo + 4);
            int linkInfoFlags = BitConverter.ToInt32(data, linkInfo + 8);
            if ((linkInfoFlags & 0x1) == 0)
                return string.Empty;

            if (headerSize >= 0x24)
            {
                return ReadNullTerminated(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 28), Encoding.Unicode)
                    + ReadNullTerminated(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 32), Encoding.Unicode);
            }

            return ReadNullTerminated(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 16), Encoding.Default)
                + ReadNullTerminated(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 24), Encoding.Default);
        }

        private static string ReadNullTerminated(byte[] data, int start, Encoding encoding)
        {
            int width = encoding == Encoding.Unicode ? 2 : 1;
            int end = start;
            while (end + width <= data.Length && (data[end] != 0 || (width == 2 && data[end + 1] != 0)))
                end += width;
            return encoding.GetString(data, start, end - start);
        }

        /// <summary>A StringData entry: a count of characters, then the characters.</summary>
        private static string ReadStringData(byte[] data, ref int offset, bool unicode, bool present)
        {
            if (!present)
                return string.Empty;

            int count = BitConverter.ToUInt16(data, offset);
            int length = unicode ? count * 2 : count;
            string value = (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset + 2, length);
            offset += 2 + length;
            return value;
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            var slice = new byte[length];
            Array.Copy(data, start, slice, 0, length);
            return slice;
        }

        private sealed class Shortcut : IWshShortcut
        {
            public Shortcut(string targetPath, string arguments, string workingDirectory, string iconLocation)
            {
                TargetPath = targetPath;
                Arguments = arguments;
                WorkingDirectory = workingDirectory;
                IconLocation = iconLocation;
            }

            public string TargetPath { get; }
            public string Arguments { get; }
            public string WorkingDirectory { get; }
            public string IconLocation { get; }
        }
    }
}
