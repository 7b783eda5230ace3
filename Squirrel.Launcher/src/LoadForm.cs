using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Squirrel.Launcher.Properties;

namespace Squirrel.Launcher
{
	/// <summary>
	/// Loader window shown while the application is updated and started
	/// </summary>
	internal class LoadForm : Form
	{
		private LoadForm(Image image)
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ShowInTaskbar = false;
			ClientSize = image.Size;
			Controls.Add(new PictureBox { Image = image, Dock = DockStyle.Fill });
		}

		/// <summary>
		/// Show the loader window on a thread of its own, so that it paints while the caller waits
		/// </summary>
		/// <param name="loaderImage">Image file, <see cref="Resources.app_64"/> when empty</param>
		/// <returns>Closes the window when disposed</returns>
		public static IDisposable Show(string loaderImage)
		{
			// FromFile throws for a missing or unreadable file, before any thread starts.
			Image image = string.IsNullOrEmpty(loaderImage) ? Resources.app_64 : Image.FromFile(loaderImage);
			var loader = new Loader();
			var shown = new ManualResetEventSlim();
			loader.Thread = new Thread(() =>
			{
				loader.Form = new LoadForm(image);
				loader.Form.Shown += (sender, e) => shown.Set();
				Application.Run(loader.Form);
			}) { IsBackground = true };
			// WinForms needs a single-threaded apartment for the thread running the message loop.
			loader.Thread.SetApartmentState(ApartmentState.STA);
			loader.Thread.Start();
			// Waiting for Shown guarantees Loader.Form is set before Dispose uses it.
			shown.Wait();
			return loader;
		}

		private class Loader : IDisposable
		{
			public LoadForm Form;
			public Thread Thread;

			public void Dispose()
			{
				// Close must run on the loader thread; Join then waits for Application.Run to end.
				Form.BeginInvoke(new Action(Form.Close));
				Thread.Join();
			}
		}
	}
}
