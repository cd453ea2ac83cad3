/*
 * Checks the three steps of icon lookup in turn: the location file, the fallback path, then the
 * stock icon.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace QuickLaunch.Tests
{
    public class IconExtractorTests
    {
        [Fact]
        public void Location_file_is_used_else_the_fallback_path_else_a_stock_icon()
        {
            string folder = TrayApp.NewFolder();
            string red = Path.Combine(folder, "red.ico");
            using (var bitmap = new Bitmap(16, 16))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.Red);
                using var file = File.Create(red);
                // Save writes the red bitmap out as a real .ico file for the location to name.
                Icon.FromHandle(bitmap.GetHicon()).Save(file);
            }

            Assert.Equal(Color.Red.ToArgb(), IconExtractor.GetIconOrDefault(red + ",0", null).ToBitmap().GetPixel(8, 8).ToArgb());
            // gone.ico does not exist, so the folder given as fallback yields the folder icon, the
            // same cached instance on each call.
            Assert.Same(IconExtractor.GetFolderIcon(), IconExtractor.GetIconOrDefault(Path.Combine(folder, "gone.ico") + ",0", folder));
            Assert.Same(SystemIcons.Application, IconExtractor.GetIconOrDefault(",0", Path.Combine(folder, "gone.exe")));
        }
    }
}
