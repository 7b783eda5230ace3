// Stand-in for Squirrel.Windows' ReleaseEntry, UpdateInfo and ShortcutLocation (no registry here serves Squirrel.Windows),
// written from what SquirrelApplication calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NuGet;

namespace Squirrel
{
	/// <summary>
	/// A release: a line of the RELEASES file (SHA1, file name, size)
	/// </summary>
	public class ReleaseEntry
	{
		/// <summary>
		/// SHA1 of the package, <c>null</c> for an installed version
		/// </summary>
		public string SHA1 { get; }

		/// <summary>
		/// Package file name, &lt;Name&gt;-&lt;version&gt;-full.nupkg
		/// </summary>
		public string Filename { get; }

		/// <summary>
		/// Version of the release, read from its file name
		/// </summary>
		public SemanticVersion Version { get; }

		public ReleaseEntry(string sha1, string filename)
		{
			SHA1 = sha1;
			Filename = filename;
			Version = SemanticVersion.Parse(Regex.Match(filename, @"-(?<Version>\d+(\.\d+){0,3}(-[a-z][0-9a-z-]*)?)-full\.nupkg$", RegexOptions.IgnoreCase).Groups["Version"].Value);
		}
	}

	/// <summary>
	/// Result of <see cref="UpdateManager.CheckForUpdate"/>
	/// </summary>
	public class UpdateInfo
	{
		/// <summary>
		/// Newest installed version, <c>null</c> when none
		/// </summary>
		public ReleaseEntry CurrentlyInstalledVersion { get; }

		/// <summary>
		/// Releases newer than <see cref="CurrentlyInstalledVersion"/>, oldest first
		/// </summary>
		public List<ReleaseEntry> ReleasesToApply { get; }

		public UpdateInfo(ReleaseEntry currentlyInstalledVersion, List<ReleaseEntry> releasesToApply)
		{
			CurrentlyInstalledVersion = currentlyInstalledVersion;
			ReleasesToApply = releasesToApply;
		}
	}

	/// <summary>
	/// Shortcut folders
	/// </summary>
	[Flags]
	public enum ShortcutLocation
	{
		StartMenu = 1,
		Desktop = 2,
	}
}
