/*
 * Exception that carries only a message, for Squirrel.Launcher errors.
 */
using System;

namespace Squirrel.Launcher
{
	/// <summary>
	/// Squirrel.Launcher error
	/// </summary>
	public class LauncherException : Exception
	{
		public LauncherException(string message) : base(message)
		{
		}
	}
}
