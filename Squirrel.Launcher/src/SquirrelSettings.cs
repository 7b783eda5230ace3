using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Squirrel;

namespace Squirrel.Launcher
{
	/// <summary>
	/// Immutable launcher settings: every value is fixed at construction, and Default builds one
	/// instance from the entry assembly's appSettings.
	/// </summary>
	public class SquirrelSettings : ISquirrelSettings
	{

		/// <summary>
		/// Squirrel settings parsed from <see cref="Assembly.GetEntryAssembly"/> configuration
		/// </summary>
		public static SquirrelSettings Default => _default ?? (_default = CreateDefault());

		/// <summary>
		/// Application name
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Application executable file. Should be configured in application configuration (app.config)
		/// </summary>
		public string Executable { get; }

		/// <summary>
		/// Application update location. Should be configured in application configuration (app.config)
		/// </summary>
		public string UpdateLocation { get; }

		/// <summary>
		/// Application check for update timeout, default 5 minutes. Should be configured in application configuration (app.config)
		/// </summary>
		public TimeSpan UpdateTimeout { get; }

		/// <summary>
		/// Try to launch application with already installed version if <c>true</c>, otherwise wait to update. Default <c>true</c>. Should be configured in application configuration (app.config)
		/// </summary>
		public bool UpdateAsync { get; }

		/// <summary>
		/// Application installation root directory, default Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Settings.Name). Should be configured in application configuration (app.config)
		/// </summary>
		public string RootDirectory { get; }

		/// <summary>
		/// Loader image. Should be configured in application configuration (app.config)
		/// </summary>
		public string LoaderImage { get; }

		/// <summary>
		/// Create Squirrel.Launcher settings
		/// </summary>
		/// <param name="name">Application name</param>
		/// <param name="executable">Application executable file</param>
		/// <param name="updateLocation">Application update location</param>
		/// <param name="updateTimeout">Application check for update timeout</param>
		/// <param name="updateAsync">Try to launch application with already installed version if <c>true</c>, otherwise wait to update</param>
		/// <param name="rootDirectory">Application installation root directory</param>
		/// <param name="loaderImage">Loader image</param>
		public SquirrelSettings(string name, string executable, string updateLocation, TimeSpan updateTimeout, bool updateAsync, string rootDirectory, string loaderImage)
		{
			Name = name;
			Executable = executable;
			UpdateLocation = updateLocation;
			UpdateTimeout = updateTimeout;
			UpdateAsync = updateAsync;
			RootDirectory = rootDirectory;
			LoaderImage = loaderImage;
		}

		/// <summary>
		/// Reads the "Squirrel.Application.*" appSettings keys. A malformed timeout or flag throws
		/// FormatException here, on first access to Default.
		/// </summary>
		private static SquirrelSettings CreateDefault()
		{
			var entryAssembly = Assembly.GetEntryAssembly();

			// Parse application name 
			string name = ConfigurationManager.AppSettings["Squirrel.Application.Name"] ?? entryAssembly.GetName().Name;
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.Name={1}", DateTime.Now, name);

			// Parse application executable 
			string executable = ConfigurationManager.AppSettings["Squirrel.Application.Exe"] ?? Path.GetFileName(entryAssembly.Location);
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.Exe={1}", DateTime.Now, executable);

			// Parse UpdateLocation 
			string updateLocation = ConfigurationManager.AppSettings["Squirrel.Application.UpdateLocation"];
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.UpdateLocation={1}", DateTime.Now, updateLocation);

			// Parse UpdateTimeout 
			string updateTimeout = ConfigurationManager.AppSettings["Squirrel.Application.UpdateTimeout"];
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.UpdateTimeout={1}", DateTime.Now, updateTimeout);
			// A missing or empty value means 5 minutes. Otherwise the text uses TimeSpan format,
			// so "00:02:30" is 2.5 minutes.
			TimeSpan updateTimeoutValue = string.IsNullOrEmpty(updateTimeout) ? TimeSpan.FromMinutes(5) : TimeSpan.Parse(updateTimeout);

			// Parse UpdateAsync 
			string updateAsync = ConfigurationManager.AppSettings["Squirrel.Application.UpdateAsync"];
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.UpdateAsync={1}", DateTime.Now, updateAsync);
			// A missing or empty value means true. bool.Parse ignores case, so "False" gives
			// false, and any other text throws.
			bool updateAsyncValue = string.IsNullOrEmpty(updateAsync) || bool.Parse(updateAsync);

			// Parse RootDirectory 
			string rootDirectory = ConfigurationManager.AppSettings["Squirrel.Application.RootDirectory"] ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			// Expands %VAR% tokens in both configured and fallback paths. The fallback is the
			// LocalApplicationData folder itself, with no Name appended.
			rootDirectory = Environment.ExpandEnvironmentVariables(rootDirectory);
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.RootDirectory={1}", DateTime.Now, rootDirectory);

			// Parse LoaderImage 
			string loaderImage = ConfigurationManager.AppSettings["Squirrel.Application.LoaderImage"];
			Trace.TraceInformation("[{0:yyyy/MM/dd HH:mm:ss}] Squirrel.Application.LoaderImage={1}", DateTime.Now, loaderImage);
			return new SquirrelSettings(name, executable, updateLocation, updateTimeoutValue, updateAsyncValue, rootDirectory, loaderImage);
		}

		/// <summary>
		/// Filled on the first read of Default and reused afterwards.
		/// </summary>
		private static SquirrelSettings _default;
	}
}
