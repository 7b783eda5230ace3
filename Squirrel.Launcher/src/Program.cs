using System;
using System.Windows.Forms;
using Squirrel.Launcher.Properties;

namespace Squirrel.Launcher
{
	public static class Program
	{
		/// <summary>
		/// Squirrel.Launcher entry point: runs the command of the first argument with the settings of the application configuration (app.config)
		/// </summary>
		/// <param name="args">Squirrel parameters and application parameters</param>
		/// <returns>0 on success, 1 after an error</returns>
		[STAThread]
		public static int Main(string[] args)
		{
			try
			{
				SquirrelApplication.FromDefaultSettings().Run(args);
				return 0;
			}
			catch (Exception ex)
			{
				// Every failure ends in a modal error box and exit code 1; the caller blocks until
				// it is dismissed.
				MessageBox.Show(Resources.Msg_Error_Text + ex.Message, Resources.Msg_Error_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
		}
	}
}
