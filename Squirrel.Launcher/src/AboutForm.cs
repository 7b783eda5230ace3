using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Squirrel.Launcher.Properties;

namespace Squirrel.Launcher
{
	/// <summary>
	/// About dialog: application image, product name and Squirrel.Launcher version
	/// </summary>
	internal class AboutForm : Form
	{
		/// <summary>
		/// Private, so the form is only created by Show, which also disposes it.
		/// </summary>
		private AboutForm()
		{
			Assembly assembly = typeof(AboutForm).Assembly;
			// The assembly must carry an AssemblyProduct attribute, or reading Product throws.
			string product = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(217, 60) };

			Text = "About " + product;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new Size(304, 88);
			// Enter presses OK, and OK's DialogResult ends ShowDialog.
			AcceptButton = ok;
			Controls.Add(new PictureBox { Image = Resources.app_64, Location = new Point(12, 12), Size = new Size(64, 64) });
			Controls.Add(new Label { Text = $"{product}\r\nVersion {assembly.GetName().Version}", Location = new Point(88, 12), AutoSize = true });
			Controls.Add(ok);
		}

		/// <summary>
		/// Show the About dialog until it is closed with OK
		/// </summary>
		public new static void Show()
		{
			using (var form = new AboutForm())
			{
				form.ShowDialog();
			}
		}
	}
}
