// Stand-in for Squirrel.Windows' SquirrelAwareApp (no registry here serves Squirrel.Windows), written from what SquirrelApplication calls.
using System;
using System.Collections.Generic;
using NuGet;

namespace Squirrel
{
	/// <summary>
	/// Squirrel events passed to the application on its command line
	/// </summary>
	public static class SquirrelAwareApp
	{
		/// <summary>
		/// Call the handler that the process's first argument names (--squirrel-install, --squirrel-updated, --squirrel-obsolete, --squirrel-uninstall with a version, or --squirrel-firstrun), else none
		/// </summary>
		public static void HandleEvents(Action<SemanticVersion> onInitialInstall, Action<SemanticVersion> onAppUpdate, Action<SemanticVersion> onAppObsoleted, Action<SemanticVersion> onAppUninstall, Action onFirstRun)
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length < 2) return;
			if (args[1] == "--squirrel-firstrun")
			{
				onFirstRun();
				return;
			}
			var handlers = new Dictionary<string, Action<SemanticVersion>>
			{
				{ "--squirrel-install", onInitialInstall },
				{ "--squirrel-updated", onAppUpdate },
				{ "--squirrel-obsolete", onAppObsoleted },
				{ "--squirrel-uninstall", onAppUninstall },
			};
			Action<SemanticVersion> handler;
			// This stub returns after the handler; Squirrel.Windows exits the process there.
			if (args.Length > 2 && handlers.TryGetValue(args[1], out handler)) handler(SemanticVersion.Parse(args[2]));
		}
	}
}
