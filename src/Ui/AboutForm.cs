/*
 * Builds a fixed-size, centred dialog whose label shows the product name and assembly version,
 * closed by its single button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuickLaunch.Ui
{
    /// <summary>The "O programu" dialog: the program's name and version and a button that closes it.</summary>
    internal sealed class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "O programu";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 110);

            var label = new Label
            {
                Text = "Quick Launch X\nVerze " + typeof(AboutForm).Assembly.GetName().Version,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 10, 240, 50)
            };
            // DialogResult OK makes a click close the form when it is shown modally.
            var closeButton = new Button
            {
                Text = "Zavřít",
                DialogResult = DialogResult.OK,
                Bounds = new Rectangle(90, 70, 80, 28)
            };

            Controls.Add(label);
            Controls.Add(closeButton);
            // The one button serves as both accept and cancel button, so Enter and Escape close
            // the dialog just as a click does.
            AcceptButton = closeButton;
            CancelButton = closeButton;
        }
    }
}
