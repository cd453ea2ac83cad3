/*
 * Draws six small menu icons in code and keeps each as a shared static 16×16 bitmap: refresh,
 * settings, open folder, close, exit and info. Each property is filled once, when the class is
 * first used, by its own Create method. Every Create method follows the same steps: get a blank
 * canvas from NewBitmap, draw on it through a Graphics object with anti-aliasing, dispose the
 * Graphics and its pens and brushes, and return the bitmap. The bitmaps themselves are never
 * disposed here, and they are shared. Disposing one would break every later user of that property.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace QuickLaunch
{
    internal static class MenuImages
    {
        /// <summary>
        /// The initializers run in textual order when the class is first touched, so all six
        /// bitmaps are created together even if only one is read.
        /// </summary>
        public static Bitmap Refresh { get; } = CreateRefreshBitmap();
        public static Bitmap Settings { get; } = CreateSettingsBitmap();
        public static Bitmap OpenFolder { get; } = CreateOpenFolderBitmap();
        public static Bitmap Close { get; } = CreateCloseBitmap();
        public static Bitmap Exit { get; } = CreateExitBitmap();
        public static Bitmap Info { get; } = CreateInfoBitmap();

        /// <summary>
        /// Draws a blue disc with a white bold "i". The disc's bounds, 2 to 14 on both axes, center
        /// it at (8, 8) in the 16-pixel canvas.
        /// </summary>
        private static Bitmap CreateInfoBitmap()
        {
            var bitmap = NewBitmap();
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 100, 180)))
                {
                    g.FillEllipse(fill, 2, 2, 12, 12);
                    // A 9-pixel bold font drawn at (6, 3) puts the narrow glyph roughly in the
                    // middle of the disc.
                    using (Font font = new Font("Segoe UI", 9, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush text = new SolidBrush(Color.White))
                    {
                        g.DrawString("i", font, text, 6, 3);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a circular arrow. The arc's box runs from 2 to 12, so its center is (7, 7) and its
        /// radius is 5. GDI+ measures angles clockwise from the positive x axis, so the arc starts
        /// at 40 degrees and ends at 290 degrees. The end point is near (8.7, 2.3).
        /// </summary>
        private static Bitmap CreateRefreshBitmap()
        {
            var bitmap = NewBitmap();
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Color.FromArgb(40, 100, 180), 2f))
                using (SolidBrush arrowhead = new SolidBrush(Color.FromArgb(40, 100, 180)))
                {
                    g.DrawArc(pen, 2, 2, 10, 10, 40, 250);
                    // The right-pointing triangle spans x 10 to 14 around y 3. That places it just
                    // past the arc's end point, where it reads as the arrowhead.
                    g.FillPolygon(arrowhead, new Point[]
                    {
                        new Point(10, 1),
                        new Point(14, 3),
                        new Point(10, 5),
                    });
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a gear from a ring, eight teeth and a filled hub, all centered on (8, 8).
        /// </summary>
        private static Bitmap CreateSettingsBitmap()
        {
            var bitmap = NewBitmap();
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using Pen pen = new Pen(Color.DimGray, 1.6f);
                var center = new PointF(8, 8);
                // The eight teeth are spaced π/4 radians (45 degrees) apart. For i = 0 the tooth
                // runs from (12.2, 8) to (14.2, 8). Its inner and outer radii of 4.2 and 6.2
                // straddle the ring's radius of 5, so each tooth crosses the ring.
                for (var i = 0; i < 8; i++)
                {
                    var angle = (float)(i * Math.PI / 4d);
                    var x1 = center.X + (float)Math.Cos(angle) * 4.2f;
                    var y1 = center.Y + (float)Math.Sin(angle) * 4.2f;
                    var x2 = center.X + (float)Math.Cos(angle) * 6.2f;
                    var y2 = center.Y + (float)Math.Sin(angle) * 6.2f;
                    g.DrawLine(pen, x1, y1, x2, y2);
                }

                g.DrawEllipse(pen, 3, 3, 10, 10);
                // The 4×4 hub at (6, 6) is centered on (8, 8).
                g.FillEllipse(Brushes.Gray, 6, 6, 4, 4);
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a yellow folder with a blue arrow pointing right. The body spans x 1 to 13 and y 5
        /// to 13. The tab spans x 2 to 7 and y 3 to 6, overlapping the body's top edge.
        /// </summary>
        private static Bitmap CreateOpenFolderBitmap()
        {
            var bitmap = NewBitmap();
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush folderLight = new SolidBrush(Color.FromArgb(231, 187, 64)))
                using (Pen folderOutline = new Pen(Color.FromArgb(170, 130, 20), 1f))
                using (Pen arrow = new Pen(Color.FromArgb(40, 100, 180), 1.8f))
                {
                    g.FillRectangle(folderLight, 1, 5, 12, 8);
                    g.DrawRectangle(folderOutline, 1, 5, 12, 8);
                    g.FillRectangle(folderLight, 2, 3, 5, 3);
                    g.DrawRectangle(folderOutline, 2, 3, 5, 3);
                    // The shaft ends at (14, 8), and both head strokes meet at that same tip,
                    // coming from (11, 5) and (11, 11).
                    g.DrawLine(arrow, 8, 8, 14, 8);
                    g.DrawLine(arrow, 11, 5, 14, 8);
                    g.DrawLine(arrow, 11, 11, 14, 8);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a gray X from two diagonals between (4, 4) and (12, 12), inset 4 pixels from each
        /// edge.
        /// </summary>
        private static Bitmap CreateCloseBitmap()
        {
            var bitmap = NewBitmap();
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Color.Gray, 2f))
                {
                    g.DrawLine(pen, 4, 4, 12, 12);
                    g.DrawLine(pen, 12, 4, 4, 12);
                }
            }

            return bitmap;
        }

        private static Bitmap CreateExitBitmap()
        {
            var bitmap = NewBitmap();
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Color.Firebrick, 2f))
                {
                    // A 270-degree arc starting at -45 degrees leaves the top quarter open. The
                    // vertical stroke at x = 8 fills that gap to form the power symbol.
                    g.DrawArc(pen, 3, 3, 10, 10, -45, 270);
                    g.DrawLine(pen, 8, 1.5f, 8, 7);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Each icon gets its own new 16×16 canvas. This constructor's 32-bit ARGB format keeps the
        /// undrawn background transparent.
        /// </summary>
        private static Bitmap NewBitmap() => new Bitmap(16, 16);
    }
}
