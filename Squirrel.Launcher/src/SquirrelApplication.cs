/*
 * Installs, uninstalls, updates and starts an application whose versions live in app-{version}
 * folders under BasePath, using Squirrel's UpdateManager. Run picks an operation from the first
 * argument. Launch finds the newest local version, gets the latest version from
 * GetLatestVersionAsync (which checks and applies updates), copies launcher config values into the
 * chosen version's config through PostInstall, then starts its executable with StartVersion. An
 * UpdateManager is created and disposed for each operation. The Squirrel tasks in CheckForUpdate,
 * Install, Uninstall and GetLatestVersionAsync are each waited on for at most
 * Settings.UpdateTimeout.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NuGet;
using Squirrel;

namespace Squirrel.Launcher
{
	public class SquirrelApplication
	{
		/// <summary>
		/// Application settings
		/// </summary>
		public ISquirrelSettings Settings { get; }

		/// <summary>
		/// Application working directory(<see cref="ISquirrelSettings.RootDirectory"/>\<see cref="ISquirrelSettings.Name"/>)
		/// </summary>
		public string BasePath => Path.Combine(Settings.RootDirectory, Settings.Name);

		/// <summary>
		/// Squirrel.Launcher class constructor
		/// </summary>
		/// <param name="settings">Application components</param>
		public SquirrelApplication(ISquirrelSettings settings)
		{
			Settings = settings;
		}

		private UpdateManager CreateUpdateManager()
		{
			// BasePath is built from the same RootDirectory and Name passed here, so
			// GetLatestLocalVersion and GetExecutable look in the folder this manager works on.
			UpdateManager updateManager = new UpdateManager(Settings.UpdateLocation, Settings.Name, Settings.RootDirectory);

			// Registers five empty callbacks for Squirrel's lifecycle events, so those events run
			// no extra code in this process.
			SquirrelAwareApp.HandleEvents(
				v => { },
				v => { },
				v => { },
				v => { },
				() => { }
			);
			return updateManager;
		}

		private void PostInstall(SemanticVersion version)
		{
			// Reads the launcher's own exe config; only keys shaped like "AppSetting:X",
			// "AppSettings:X", "ConnectionString:X" or "ConnectionStrings:X" are kept, matched
			// case-sensitively.
			var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			// Example: key "ConnectionStrings:Main" gives type "ConnectionString" and Name "Main",
			// because the optional "s" is matched outside the type group; keys such as
			// "Squirrel.Application.Name" fail the match and are dropped.
			var appConfigs = config.AppSettings.Settings.OfType<KeyValueConfigurationElement>()
				.Select(el => new { el.Value, Match = Regex.Match(el.Key, @"^(?<type>(ConnectionString|AppSetting))(|s):(?<Name>.*)") })
				.Where(o => o.Match.Success)
				.ToArray();

			if (!appConfigs.Any())
			{
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] No AppSettings keys found", DateTime.Now);
				return;
			}

			// Opens the config of the target version's executable, which is the file whose values
			// are overwritten below.
			var setting = ConfigurationManager.OpenExeConfiguration(GetExecutable(version));
			if (setting.AppSettings.Settings == null)
			{
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] No application configuration found", DateTime.Now);
				return;
			}

			// The regex allows only the two type names, so each match reaches one of the switch
			// cases.
			foreach (var appConfig in appConfigs)
			{
				var type = appConfig.Match.Groups["type"].Value;
				var name = appConfig.Match.Groups["Name"].Value;
				switch (type)
				{
					case "AppSetting":
						SetAppSetting(setting, name, appConfig.Value);
						break;
					case "ConnectionString":
						SetConnectionString(setting, name, appConfig.Value);
						break;
				}
			}
			// Saved once, after all values are applied.
			setting.Save();
		}

		/// <summary>
		/// Only overwrites a key that already exists in the target config; a missing key is logged
		/// and not added.
		/// </summary>
		private static void SetAppSetting(Configuration appConfig, string name, string value)
		{
			var keyValueConfigurationElement = appConfig.AppSettings.Settings[name];
			if (keyValueConfigurationElement != null)
			{
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Set AppSetting:{1}={2}", DateTime.Now, name, value);
				keyValueConfigurationElement.Value = value;
			}
			else
			{
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] AppSetting '{1}' not found", DateTime.Now, name);
			}
		}

		/// <summary>
		/// Like SetAppSetting, this changes only an existing named connection string and never adds
		/// one.
		/// </summary>
		private static void SetConnectionString(Configuration appConfig, string name, string value)
		{
			var keyValueConfigurationElement = appConfig.ConnectionStrings.ConnectionStrings[name];
			if (keyValueConfigurationElement != null)
			{
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Set ConnectionString:{1}={2}", DateTime.Now, name, value);
				keyValueConfigurationElement.ConnectionString = value;
			}
			else
			{
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] ConnectionString '{1}' not found", DateTime.Now, name);
			}
		}

		private Process StartVersion(SemanticVersion version, string[] args)
		{
			// Launch can pass a null version when no local folder exists and the update also
			// failed; this guard turns that into an exception.
			if (version == null) throw new ArgumentNullException(nameof(version));

			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Starting version {1}", DateTime.Now, version);
			string executable = GetExecutable(version);
			var processStartInfo = new ProcessStartInfo
			{
				FileName = executable,
				Arguments = Util.ConcatArguments(args) ?? string.Empty,
			};
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] FileName={1}", DateTime.Now, processStartInfo.FileName);
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Arguments={1}", DateTime.Now, processStartInfo.Arguments);
			// Process.Start may return null; that null is returned to the caller as is.
			var process = Process.Start(processStartInfo);
			if (process != null) Trace.WriteLine($"[{DateTime.Now:yyyy/MM/dd HH:mm:ss}] Process started with id {process.Id}");
			return process;
		}

		private string GetExecutable(SemanticVersion version)
		{
			// Example: BasePath C:\Root\App, version 1.2.3, Executable App.exe gives
			// C:\Root\App\app-1.2.3\App.exe.
			return Path.Combine(BasePath, $"app-{version}", Settings.Executable);
		}

		/// <summary>
		/// Run Squirrel command depending on the first parameter. If no parameter match then start the application.
		/// </summary>
		/// <param name="args">Squirrel parameters and application parameters</param>
		public void Run(string[] args)
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Run - {1}", DateTime.Now, string.Concat(args ?? new string[0]));
			try
			{
				// The verb is lowercased, so "Install" and "INSTALL" both match; a missing or
				// unknown first argument falls to default, which passes every argument, the first
				// one included, to the application.
				switch (((args.Any() ? args.First() : null) ?? string.Empty).ToLower())
				{
					case "install":
						Install();
						break;
					case "uninstall":
						Uninstall();
						break;
					case "update":
						Update(args.Skip(1).ToArray());
						break;
					case "about":
						AboutForm.Show();
						break;
					case "launch":
						// "launch" is removed so that only the remaining arguments reach the
						// application.
						args = args.Skip(1).ToArray();
						Launch(args);
						break;
					default:
						Launch(args);
						break;
				}
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Run finished", DateTime.Now);
			}
			catch (Exception ex)
			{
				Trace.TraceError("[{0:yyyy/MM/dd HH:mm:ss}] Run uncaught exception:\n{1}", DateTime.Now, ex);
				// Logs and rethrows, so callers still see the failure.
				throw;
			}
		}

		/// <summary>
		/// Synchronous call to check for update
		/// </summary>
		/// <returns>Return UpdateInfo</returns>
		/// <exception cref="TimeoutException">If timeout</exception>
		public UpdateInfo CheckForUpdate()
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Checking for updates...", DateTime.Now);
			using (UpdateManager updateManager = CreateUpdateManager())
			{
				Task<UpdateInfo> task = updateManager.CheckForUpdate();
				// On timeout the task keeps running, but the UpdateManager is disposed as the
				// using block exits.
				if (!task.Wait(Settings.UpdateTimeout)) throw new TimeoutException("CheckForUpdate() timed out");
				return task.Result;
			}
		}

		/// <summary>
		/// Synchronously installs the application
		/// </summary>
		public void Install()
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Installing application...", DateTime.Now);
			using (UpdateManager updateManager = CreateUpdateManager())
			{
				Task task = updateManager.FullInstall(true);
				if (!task.Wait(Settings.UpdateTimeout)) throw new TimeoutException("Install() timed out.");
				if (task.IsFaulted)
				{
					// A faulted task rethrows its AggregateException; the fallback covers a null
					// Exception.
					throw (Exception)task.Exception ?? new LauncherException("Unknown error during install.");
				}
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Application installed.", DateTime.Now);
				// Runs after FullInstall has created the app- folder, so the newest local folder
				// is the one just installed.
				PostInstall(GetLatestLocalVersion());

				// Removes the Start Menu and Desktop shortcuts for the executable and the
				// uninstaller registry entry after install.
				updateManager.RemoveShortcutsForExecutable(Settings.Executable, ShortcutLocation.StartMenu | ShortcutLocation.Desktop);
				RemoveUninstallerRegistryEntry(updateManager);
			}
		}

		/// <summary>
		/// Synchronously uninstalls the application
		/// </summary>
		/// <returns></returns>
		public bool Uninstall()
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Uninstalling application...", DateTime.Now);
			using (UpdateManager updateManager = CreateUpdateManager())
			{
				Task task = updateManager.FullUninstall();
				if (!task.Wait(Settings.UpdateTimeout)) throw new TimeoutException("Uninstall() timed out.");
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Applicaton uninstalled.", DateTime.Now);
				// A fault is reported as false rather than thrown; a timeout still throws.
				return !task.IsFaulted;
			}
		}

		/// <summary>
		/// Updates without starting anything and returns true only when the resulting version
		/// differs from the newest local one. A failed update falls back to the local version,
		/// which compares equal and returns false.
		/// </summary>
		public bool UpdateOnly(Action<int> progress = null)
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Update application...", DateTime.Now);
			SemanticVersion version = GetLatestLocalVersion();
			SemanticVersion newVersion = GetLatestVersionAsync(progress).Result;
			if (version != newVersion)
			{
				PostInstall(newVersion);
				Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Application update installed ({1} -> {2}).", DateTime.Now, version, newVersion);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Synchronously updates then launches the installed application executable
		/// </summary>
		/// <param name="args">Arguments for the launched application</param>
		/// <param name="progress">Progess callback</param>
		/// <returns>Updated application</returns>
		public Process Update(string[] args = null, Action<int> progress = null)
		{
			// Update mode: waits for the update and starts a process only when a newer version was
			// applied.
			return Launch(args, true, progress);
		}

		/// <summary>
		/// Synchronously launches the installed application executable after checking for updates
		/// </summary>
		/// <param name="args">Arguments for the launched application</param>
		/// <param name="progress">Progess callback</param>
		/// <returns>Launched application</returns>
		public Process Launch(string[] args = null, Action<int> progress = null)
		{
			return Launch(args, false, progress);
		}

		/// <summary>
		/// Shared by Launch and Update; the whole flow runs on a pool thread while the loader form
		/// is shown, and the caller blocks until it ends.
		/// </summary>
		private Process Launch(string[] args, bool launchNewVersionOnly, Action<int> progress)
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Launch application...", DateTime.Now);
			SemanticVersion latestVersion = GetLatestLocalVersion();
			// Background updating applies only when enabled, a local version exists to start at
			// once, and not in update mode.
			bool updateAsync = Settings.UpdateAsync && latestVersion != null && !launchNewVersionOnly;
			// ReSharper disable once InconsistentlySynchronizedField this is thread safe 
			Process process = null;
			using (LoadForm.Show(Settings.LoaderImage))
			{
				Task.Run(() =>
				{
					var getLatestVersionAsyncTask = GetLatestVersionAsync(progress);
					SemanticVersion version = updateAsync ? latestVersion : getLatestVersionAsyncTask.Result;
					// Example: local 1.0.0, server 1.1.0. In async mode version is 1.0.0, so this
					// is skipped, 1.0.0 starts, and 1.1.0 is set up below for a later launch.
					// Otherwise version is 1.1.0, gets PostInstall and is started; in update mode
					// nothing starts when no newer version came back.
					if (latestVersion != version)
					{
						PostInstall(version);
					}
					// ReSharper disable once InconsistentlySynchronizedField this is thread safe 
					process = launchNewVersionOnly && latestVersion == version ? null : StartVersion(version, args);
					// The async update may still be running; it is given at most UpdateTimeout
					// before its result is checked.
					if (updateAsync && getLatestVersionAsyncTask.Wait(Settings.UpdateTimeout) && getLatestVersionAsyncTask.Result != latestVersion)
					{
						PostInstall(getLatestVersionAsyncTask.Result);
					}
				}).Wait();

			}
			return process;
		}

		private SemanticVersion GetLatestLocalVersion()
		{
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Get latest installed version...", DateTime.Now);
			if (!Directory.Exists(BasePath))
			{
				Trace.TraceWarning("[{0:yyyy/MM/dd HH:mm:ss}] BasePath '{1}' not found", DateTime.Now, BasePath);
				return null;
			}
			// Folders that do not parse are dropped, and sorting uses SemanticVersion order, so
			// app-1.10.0 ranks above app-1.2.0.
			var versions = Directory.GetDirectories(BasePath, "app-*").Select(ExtractSemanticVersion).Where(sv => sv != null).OrderBy(sv => sv).ToList();
			// ReSharper disable once InvertIf
			if (!versions.Any())
			{
				Trace.TraceWarning("[{0:yyyy/MM/dd HH:mm:ss}] No installed programs find in BasePath '{1}'", DateTime.Now, BasePath);
				return null;
			}
			var version = versions.Last();
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Found latest version {1}", DateTime.Now, version.Version);
			return version;
		}

		private SemanticVersion ExtractSemanticVersion(string directoryName)
		{
			try
			{
				if (directoryName == null) return null;
				// Example: "...\app-1.2.3-beta" yields "1.2.3-beta"; one to four numeric parts are
				// accepted, and a suffix must begin with a lowercase letter.
				Match match = Regex.Match(directoryName, @"[\\/]app-(?<Version>\d+(\s*\.\s*\d+){0,3}(-[a-z][0-9a-z-]*)?)$");
				SemanticVersion version;
				return (match.Success && SemanticVersion.TryParse(match.Groups["Version"].Value, out version)) ? version : null;
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("[{0:yyyy/MM/dd HH:mm:ss}] Error while getting version for {1}:\n{2}", DateTime.Now, directoryName, ex);
				return null; // Ignore all exceptions 
			}
		}

		/// <summary>
		/// Runs on a pool thread. When nothing is pending and an installed version is known, that
		/// version is returned; otherwise UpdateApp applies the releases, with progress forwarded.
		/// Timeouts throw, and every failure is logged and answered with the newest local folder,
		/// which may be null.
		/// </summary>
		private async Task<SemanticVersion> GetLatestVersionAsync(Action<int> progress)
		{
			// ReSharper disable once PossibleNullReferenceException
			return await Task.Run(() =>
			{
				try
				{
					using (UpdateManager updateManager = CreateUpdateManager())
					{
						Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Checking for updates...", DateTime.Now);
						Task<UpdateInfo> checkForUpdatesTask = updateManager.CheckForUpdate();
						if (!checkForUpdatesTask.Wait(Settings.UpdateTimeout)) throw new Exception("GetLatestVersionAsync() CheckForUpdate() timed out");
						UpdateInfo updateInfo = checkForUpdatesTask.Result;
						// ReSharper disable once PossibleNullReferenceException
						if (!updateInfo.ReleasesToApply.Any() && updateInfo.CurrentlyInstalledVersion != null)
						{
							Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] No updates found", DateTime.Now);
							return updateInfo.CurrentlyInstalledVersion.Version;
						}
						Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Updates found, updating...", DateTime.Now);
						Task<ReleaseEntry> updateAppTask = updateManager.UpdateApp(progress);
						if (!updateAppTask.Wait(Settings.UpdateTimeout)) throw new Exception("GetLatestVersionAsync() UpdateApp() timed out");
						ReleaseEntry latestInstalledVersion = updateAppTask.Result;
						Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Updates installed", DateTime.Now);

						// Clears the uninstaller registry entry again after each update, as
						// Install does.
						RemoveUninstallerRegistryEntry(updateManager);

						return latestInstalledVersion.Version;
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError("[{0:yyyy/MM/dd HH:mm:ss}] Error while updating version:\n{1}", DateTime.Now, ex);
					return GetLatestLocalVersion();
				}
			});
		}

		/// <summary>
		/// Create default <see cref="SquirrelApplication"/> object from <see cref="SquirrelSettings"/> 
		/// </summary>
		/// <returns></returns>
		public static SquirrelApplication FromDefaultSettings()
		{
			// SquirrelSettings.Default is built once and cached, so every call shares the same
			// settings object.
			return new SquirrelApplication(SquirrelSettings.Default);
		}

		private static void RemoveUninstallerRegistryEntry(UpdateManager updateManager)
		{
			try
			{
				// Any exception here is swallowed, so a failure to remove the entry never stops
				// install or update.
				updateManager.RemoveUninstallerRegistryEntry();
			}
			catch { }
		}
	}
}
