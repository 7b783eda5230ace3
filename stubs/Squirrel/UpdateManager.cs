// Stand-in for Squirrel.Windows' UpdateManager (no registry here serves Squirrel.Windows), written from what SquirrelApplication calls:
// installs the releases of a local update location (a RELEASES file and its packages) into rootDirectory\applicationName\app-<version>.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using NuGet;

namespace Squirrel
{
	/// <summary>
	/// Installs, updates and uninstalls an application from a local update location
	/// </summary>
	public class UpdateManager : IDisposable
	{
		private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
		private const string PackageFolder = "lib/net45/";

		private readonly string _updateLocation;
		private readonly string _applicationName;
		private readonly string _appDirectory;

		/// <summary>
		/// Create an update manager
		/// </summary>
		/// <param name="urlOrPath">Update location folder, holding RELEASES and the packages</param>
		/// <param name="applicationName">Application name</param>
		/// <param name="rootDirectory">Installation root directory</param>
		public UpdateManager(string urlOrPath, string applicationName, string rootDirectory)
		{
			_updateLocation = urlOrPath;
			_applicationName = applicationName;
			_appDirectory = Path.Combine(rootDirectory, applicationName);
		}

		/// <summary>
		/// Find the newest installed version and the releases newer than it
		/// </summary>
		public Task<UpdateInfo> CheckForUpdate()
		{
			return Task.Run(() =>
			{
				SemanticVersion installed = InstalledVersions().Max();
				// Reads only a local folder; Squirrel.Windows also fetches RELEASES from a URL.
				List<ReleaseEntry> releasesToApply = File.ReadAllLines(Path.Combine(_updateLocation, "RELEASES"))
					.Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
					.Where(fields => fields.Length >= 2)
					.Select(fields => new ReleaseEntry(fields[0], fields[1]))
					.Where(release => installed == null || release.Version > installed)
					.OrderBy(release => release.Version)
					.ToList();
				ReleaseEntry current = installed == null ? null : new ReleaseEntry(null, $"{_applicationName}-{installed}-full.nupkg");
				return new UpdateInfo(current, releasesToApply);
			});
		}

		/// <summary>
		/// Unpack the newest release to apply into its app-&lt;version&gt; folder
		/// </summary>
		/// <param name="progress">Progress callback, 0 to 100</param>
		/// <returns>The entry of the version now newest</returns>
		public Task<ReleaseEntry> UpdateApp(Action<int> progress)
		{
			return Task.Run(() =>
			{
				UpdateInfo updateInfo = CheckForUpdate().Result;
				ReleaseEntry release = updateInfo.ReleasesToApply.LastOrDefault();
				if (release == null) return updateInfo.CurrentlyInstalledVersion;

				string package = Path.Combine(_updateLocation, release.Filename);
				using (var sha1 = SHA1.Create())
				using (var stream = File.OpenRead(package))
				{
					string hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty);
					if (!hash.Equals(release.SHA1, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{release.Filename}: SHA1 {hash} does not match RELEASES");
				}

				string versionDirectory = VersionDirectory(release.Version);
				using (ZipArchive archive = ZipFile.OpenRead(package))
				{
					var files = archive.Entries.Where(e => e.FullName.StartsWith(PackageFolder) && e.Name.Length > 0).ToList();
					for (int i = 0; i < files.Count; i++)
					{
						string target = Path.Combine(versionDirectory, files[i].FullName.Substring(PackageFolder.Length));
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						files[i].ExtractToFile(target, true);
						progress?.Invoke((i + 1) * 100 / files.Count);
					}
				}
				return release;
			});
		}

		/// <summary>
		/// Install the newest release, with shortcuts to its executables and an uninstaller entry
		/// </summary>
		/// <param name="silentInstall">Install without showing anything</param>
		public Task FullInstall(bool silentInstall)
		{
			return Task.Run(() =>
			{
				ReleaseEntry release = UpdateApp(null).Result;
				foreach (string exe in Directory.GetFiles(VersionDirectory(release.Version), "*.exe"))
				{
					foreach (string shortcut in Shortcuts(exe, ShortcutLocation.StartMenu | ShortcutLocation.Desktop))
					{
						// Writes the exe path as plain text; Squirrel.Windows creates real shell
						// links.
						File.WriteAllText(shortcut, exe);
					}
				}
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey + _applicationName))
				{
					key.SetValue("DisplayName", _applicationName);
					key.SetValue("DisplayVersion", release.Version.ToString());
				}
			});
		}

		/// <summary>
		/// Remove the application folder, its shortcuts and its uninstaller entry
		/// </summary>
		public Task FullUninstall()
		{
			return Task.Run(() =>
			{
				if (Directory.Exists(_appDirectory))
				{
					foreach (string exe in Directory.GetFiles(_appDirectory, "*.exe", SearchOption.AllDirectories))
					{
						RemoveShortcutsForExecutable(Path.GetFileName(exe), ShortcutLocation.StartMenu | ShortcutLocation.Desktop);
					}
					Directory.Delete(_appDirectory, true);
				}
				RemoveUninstallerRegistryEntry();
			});
		}

		/// <summary>
		/// Remove the &lt;exe name&gt;.lnk shortcuts of an executable
		/// </summary>
		public void RemoveShortcutsForExecutable(string exeName, ShortcutLocation locations)
		{
			foreach (string shortcut in Shortcuts(exeName, locations))
			{
				File.Delete(shortcut);
			}
		}

		/// <summary>
		/// Remove the application's key under HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall
		/// </summary>
		public void RemoveUninstallerRegistryEntry()
		{
			Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + _applicationName, false);
		}

		/// <summary>
		/// Empty here; Squirrel.Windows releases its update lock on disposal.
		/// </summary>
		public void Dispose()
		{
		}

		private string VersionDirectory(SemanticVersion version)
		{
			return Path.Combine(_appDirectory, $"app-{version}");
		}

		private IEnumerable<SemanticVersion> InstalledVersions()
		{
			if (!Directory.Exists(_appDirectory)) yield break;
			foreach (string directory in Directory.GetDirectories(_appDirectory, "app-*"))
			{
				SemanticVersion version;
				if (SemanticVersion.TryParse(Path.GetFileName(directory).Substring("app-".Length), out version)) yield return version;
			}
		}

		private static IEnumerable<string> Shortcuts(string exe, ShortcutLocation locations)
		{
			var folders = new List<string>();
			if (locations.HasFlag(ShortcutLocation.StartMenu)) folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
			if (locations.HasFlag(ShortcutLocation.Desktop)) folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
			return folders.Where(Directory.Exists).Select(folder => Path.Combine(folder, Path.GetFileNameWithoutExtension(exe) + ".lnk"));
		}
	}
}
