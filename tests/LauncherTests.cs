/*
 * Drives SquirrelApplication end to end against real folders. Each test builds an update location
 * in its own temporary folder by zipping the built SampleApp files into packages and appending
 * their SHA1 lines to RELEASES. It then runs install, launch, update, uninstall or check commands
 * and inspects the app-<version> folders, the installed config files and the started processes.
 * Release must run before any command that reads RELEASES.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Squirrel.Launcher.Tests
{
	/// <summary>
	/// The jobs of Squirrel.Launcher and Launcher on update locations made from the SampleApp stand-in. Sequential: they share the uninstaller entry and <see cref="SquirrelSettings.Default"/>.
	/// </summary>
	public class LauncherTests : IDisposable
	{
		/// <summary>
		/// Folder of <see cref="SquirrelSettings.Default"/>: the working directory, holding the update location "releases", and the root directory named by %SQUIRREL_LAUNCHER_TESTS% in App.config
		/// </summary>
		private static readonly string DefaultDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		/// <summary>
		/// Per-instance root, so each test instance starts with no installed versions and an empty
		/// RELEASES.
		/// </summary>
		private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		static LauncherTests()
		{
			Directory.CreateDirectory(DefaultDirectory);
			Environment.CurrentDirectory = DefaultDirectory;
			// Set once in the static constructor, so it is in place before any test reads the
			// default settings.
			Environment.SetEnvironmentVariable("SQUIRREL_LAUNCHER_TESTS", DefaultDirectory);
		}

		public void Dispose()
		{
			// Only this test's folder is removed. DefaultDirectory stays, shared by all tests of
			// the run.
			if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
		}

		private string UpdateLocation => Path.Combine(_directory, "releases");

		/// <summary>
		/// Follows the rootDirectory\SampleApp\app-&lt;version&gt; layout; for example, "1.1.0"
		/// gives …\SampleApp\app-1.1.0\SampleApp.exe.
		/// </summary>
		private string Executable(string version) => Path.Combine(_directory, "SampleApp", $"app-{version}", "SampleApp.exe");

		/// <summary>
		/// OpenExeConfiguration reads SampleApp.exe.config beside the installed executable, so this
		/// checks what the install wrote.
		/// </summary>
		private string ServiceApiKey(string version) => ConfigurationManager.OpenExeConfiguration(Executable(version)).AppSettings.Settings["ServiceApiKey"].Value;

		/// <summary>
		/// Settings are built in code rather than read from App.config, with the per-test folder as
		/// root.
		/// </summary>
		private SquirrelApplication Application(bool updateAsync = false) =>
			new SquirrelApplication(new SquirrelSettings("SampleApp", "SampleApp.exe", UpdateLocation, TimeSpan.FromMinutes(1), updateAsync, _directory, null));

		/// <summary>
		/// Pack SampleApp as a release into an update location, as stubs/pack.sh does
		/// </summary>
		private static void Release(string updateLocation, string version)
		{
			Directory.CreateDirectory(updateLocation);
			// The name must end in -<version>-full.nupkg, which ReleaseEntry parses to get the
			// version.
			string package = Path.Combine(updateLocation, $"SampleApp-{version}-full.nupkg");
			using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
			{
				foreach (string file in new[] { "SampleApp.exe", "SampleApp.exe.config" })
				{
					// Entries go under lib/net45/, the only prefix UpdateManager extracts.
					archive.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), "lib/net45/" + file);
				}
			}
			using (SHA1 sha1 = SHA1.Create())
			{
				// The hash is taken after the archive is closed, so it covers the finished file.
				// It is upper-case hex without dashes.
				string hash = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(package))).Replace("-", string.Empty);
				// Appends, so repeated calls list every released version. Only the first two
				// fields (hash and name) are read back.
				File.AppendAllText(Path.Combine(updateLocation, "RELEASES"), $"{hash} {Path.GetFileName(package)} {new FileInfo(package).Length}\n");
			}
		}

		private void Install(string version)
		{
			Release(UpdateLocation, version);
			Application().Install();
		}

		[Fact]
		public void InstallUnpacksNewestReleaseAndCopiesOnlyKeysTheApplicationHas()
		{
			Release(UpdateLocation, "1.0.0");
			// 1.0.0 is also listed, so the newest release, 1.1.0, is the one expected to be
			// unpacked.
			Install("1.1.0");

			Configuration config = ConfigurationManager.OpenExeConfiguration(Executable("1.1.0"));
			Assert.Equal("test-key", config.AppSettings.Settings["ServiceApiKey"].Value);
			Assert.Equal("Data Source=test.db", config.ConnectionStrings.ConnectionStrings["SampleDb"].ConnectionString);
			// NotInApp must not reach the installed config.
			Assert.Null(config.AppSettings.Settings["NotInApp"]);
			Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SampleApp"));
		}

		[Fact]
		public void LaunchAppliesNewerReleaseThenStartsItWithArguments()
		{
			// 1.1.0 is released only after 1.0.0 is installed, so Launch has a newer release to
			// apply.
			Install("1.0.0");
			Release(UpdateLocation, "1.1.0");

			Process process = Application().Launch(new[] { "a", "b" });

			Assert.Equal(Executable("1.1.0"), process.StartInfo.FileName);
			// The arguments are expected to be joined by spaces.
			Assert.Equal("a b", process.StartInfo.Arguments);
			Assert.Equal("test-key", ServiceApiKey("1.1.0"));
		}

		[Fact]
		public void LaunchWithUpdateAsyncStartsHighestInstalledVersionWhileUpdating()
		{
			Install("1.10.0");
			// Empty folders 1.9.0 and 2.0.0.old: 1.10.0 must beat 1.9.0 by numeric order, and
			// 2.0.0.old must not count as a version.
			Directory.CreateDirectory(Path.GetDirectoryName(Executable("1.9.0")));
			Directory.CreateDirectory(Path.GetDirectoryName(Executable("2.0.0.old")));
			Release(UpdateLocation, "1.11.0");

			Process process = Application(updateAsync: true).Launch();

			// With updateAsync, the installed 1.10.0 starts rather than the release being applied.
			Assert.Equal(Executable("1.10.0"), process.StartInfo.FileName);
			Assert.True(File.Exists(Executable("1.11.0")));
			Assert.Equal("test-key", ServiceApiKey("1.11.0"));
		}

		[Fact]
		public void UpdateStartsOnlyNewerRelease()
		{
			Install("1.0.0");
			// With nothing newer, Update starts nothing and returns null.
			Assert.Null(Application().Update(new[] { "a" }));

			Release(UpdateLocation, "1.1.0");
			Assert.Equal(Executable("1.1.0"), Application().Update(new[] { "a" }).StartInfo.FileName);

			Release(UpdateLocation, "1.2.0");
			// With updateAsync too, Update starts the newly applied 1.2.0.
			Assert.Equal(Executable("1.2.0"), Application(updateAsync: true).Update(new[] { "a" }).StartInfo.FileName);
		}

		[Fact]
		public void UninstallRemovesApplicationFolder()
		{
			Install("1.0.0");

			Assert.True(Application().Uninstall());
			Assert.False(Directory.Exists(Path.Combine(_directory, "SampleApp")));
		}

		[Fact]
		public void CheckForUpdateListsNewerReleases()
		{
			Install("1.0.0");
			Release(UpdateLocation, "1.1.0");

			UpdateInfo updateInfo = Application().CheckForUpdate();

			Assert.Equal("1.0.0", updateInfo.CurrentlyInstalledVersion.Version.ToString());
			// 1.0.0 is in RELEASES but not newer than the installed version, so it is not listed.
			Assert.Equal(new[] { "1.1.0" }, updateInfo.ReleasesToApply.Select(r => r.Version.ToString()));
		}

		[Fact]
		public void UpdateOnlyInstallsNewerReleaseWithoutStartingIt()
		{
			Install("1.0.0");
			Release(UpdateLocation, "1.1.0");

			Assert.True(Application().UpdateOnly());
			Assert.True(File.Exists(Executable("1.1.0")));
			Assert.Equal("test-key", ServiceApiKey("1.1.0"));
			// The second call finds nothing newer and returns false.
			Assert.False(Application().UpdateOnly());
		}

		[Fact]
		public void DefaultSettingsAreReadFromConfigWithDefaultsForMissingKeys()
		{
			SquirrelSettings settings = SquirrelSettings.Default;

			Assert.Equal("SampleApp", settings.Name);
			Assert.Equal("SampleApp.exe", settings.Executable);
			Assert.Equal("releases", settings.UpdateLocation);
			// Holds only because the static constructor set SQUIRREL_LAUNCHER_TESTS before this
			// first read.
			Assert.Equal(DefaultDirectory, settings.RootDirectory);
			Assert.Equal(TimeSpan.FromMinutes(5), settings.UpdateTimeout);
			Assert.True(settings.UpdateAsync);
			Assert.Null(settings.LoaderImage);
		}

		[Fact]
		public void LauncherWritesAppConfigJsonThenRunsCommand()
		{
			// Pre-creates the folder where app.config.json is expected.
			Directory.CreateDirectory(Path.Combine(DefaultDirectory, "SampleApp"));
			// Goes into DefaultDirectory\releases, the update location that the default settings
			// name relative to the working directory.
			Release(Path.Combine(DefaultDirectory, "releases"), "1.0.0");
			// Main is non-public, so it is found by reflection in the assembly named Launcher.
			MethodInfo main = Type.GetType("Launcher.Program, Launcher").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);

			object exitCode = null;
			// A background thread keeps a modal error box from blocking the run; the join timeout
			// turns that case into a failure.
			var thread = new Thread(() => exitCode = main.Invoke(null, new object[] { new[] { "install" } })) { IsBackground = true };
			thread.Start();

			Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "Launcher is showing its error box");
			// Main returns a boxed 0 when the install command succeeded.
			Assert.Equal(0, exitCode);
			Assert.Contains("\"ServiceApiKey\": \"test-key\"", File.ReadAllText(Path.Combine(DefaultDirectory, "SampleApp", "app.config.json")));
			Assert.True(File.Exists(Path.Combine(DefaultDirectory, "SampleApp", "app-1.0.0", "SampleApp.exe")));
		}
	}
}
