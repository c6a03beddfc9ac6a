using System.Drawing;
using System.Windows.Forms;

namespace AFExtensionMenu
{
    /// <summary>
    /// The properties window for a network path: the form for local files reads the agent's data of
    /// this device, so for a network location it names the location only.
    /// </summary>
    public class NetworkPropertiesForm : Form
    {
        private Label pathLabel;

        public NetworkPropertiesForm()
        {
            this.pathLabel = new Label();
            this.pathLabel.Dock = DockStyle.Fill;
            this.pathLabel.Padding = new Padding(12);
            this.Controls.Add(this.pathLabel);
            this.ClientSize = new Size(420, 120);
            this.MinimizeBox = false;
            this.Text = "Welravex Properties";
            this.Icon = Properties.Resources.MenuIcon;
        }

        public void ShowForm(string path)
        {
            this.pathLabel.Text = string.Format("Network location: {0}\r\n\r\nProperties are shown for files on this device's local drives.", path);
            Show();
        }
    }
}
