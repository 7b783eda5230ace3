using System;

namespace Squirrel.Launcher
{
	/// <summary>
	/// Squirrel.Launcher Settings 
	/// </summary>
	public interface ISquirrelSettings
	{
		/// <summary>
		/// Application name
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Application executable file
		/// </summary>
		string Executable { get; }
		/// <summary>
		/// Application update location
		/// </summary>
		string UpdateLocation { get; }

		/// <summary>
		/// Application check for update timeout
		/// </summary>
		TimeSpan UpdateTimeout { get; }
		/// <summary>
		/// Try to launch application with already installed version if <c>true</c>, otherwise wait to update
		/// </summary>
		bool UpdateAsync { get; }

		/// <summary>
		/// Application installation root directory, default Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), <see cref="Name"></see>)
		/// </summary>
		string RootDirectory { get; }
		/// <summary>
		/// Loader image
		/// </summary>
		string LoaderImage { get; }
	}
}
