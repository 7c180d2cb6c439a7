/*
 * Builds the About dialog in code. It is a fixed-size window that cannot be maximized or minimized
 * and has no taskbar entry. It shows the logo, a title taken from the program's settings with a
 * built-in fallback, the assembly version, and an OK button that closes it.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ET1120
{
    /// <summary>The About box: the logo, the program's title and version, and a button that closes it.</summary>
    public class About : Form
    {
        public About()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Text = "About";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(300, 150);

            PictureBox logoPB = new PictureBox();
            logoPB.Image = Properties.Resources.logo;
            logoPB.SizeMode = PictureBoxSizeMode.Zoom;
            logoPB.SetBounds(12, 12, 64, 64);

            Label titleL = new Label();
            // Without an LTitle key in Main.Config the built-in name is used. The version is the
            // executing assembly's and goes on the second line.
            titleL.Text = Main.Config.GetString("LTitle", "ET1120 Configuration Tool") + "\nVersion " + assembly.GetName().Version;
            titleL.SetBounds(88, 12, 200, 64);

            Button okB = new Button();
            okB.Text = "OK";
            // Giving the button a DialogResult makes a click close the form when it is shown with
            // ShowDialog, which then returns OK.
            okB.DialogResult = DialogResult.OK;
            okB.SetBounds(213, 115, 75, 23);

            Controls.AddRange(new Control[] { logoPB, titleL, okB });
            // Both Enter and Escape press OK.
            AcceptButton = CancelButton = okB;
        }
    }
}
