using System.Drawing;
using System.Windows.Forms;

namespace QuickLaunch
{
    /// <summary>
    /// The small borderless window that ShortcutLauncher shows at the cursor while an item starts.
    /// </summary>
    internal sealed class LoadingForm : Form
    {
        public LoadingForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(160, 40);
            Location = Cursor.Position;
            Controls.Add(new Label
            {
                Text = "Spouštím…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            });
        }
    }
}
