using System;
using System.Configuration;
using System.IO;
using System.Text;
using Squirrel.Launcher;

namespace Launcher
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Any failure while copying settings is swallowed, so the launcher still starts even
            // when the config file cannot be written.
            try
            {
                CopySettings();
            }
            catch
            {
            }

            // The exit code of the Squirrel launcher's Main becomes this process's exit code.
            return Squirrel.Launcher.Program.Main(args);
        }

        static void CopySettings()
        {
            var settingsPath = Path.Combine(SquirrelApplication.FromDefaultSettings().BasePath, "app.config.json");

            // The JSON holds a single ServiceApiKey property, copied from the
            // AppSetting:ServiceApiKey entry in the app settings.
            var configFileContents = $"{{\r\n    \"ServiceApiKey\": \"{ConfigurationManager.AppSettings["AppSetting:ServiceApiKey"]}\"\r\n}}";
            File.Delete(settingsPath);
            File.WriteAllText(settingsPath, configFileContents, Encoding.UTF8);
        }
    }
}
