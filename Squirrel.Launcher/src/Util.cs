/*
 * Builds a single command-line argument string for starting the application process.
 */
using System;
using System.Linq;
using System.Text;

namespace Squirrel.Launcher
{
	internal static class Util 
	{
		public static string ConcatArguments(string[] args)
		{
			if (args == null || !args.Any()) return string.Empty;
			// ReSharper disable once CoVariantArrayConversion
			var arguments = new StringBuilder();
			Array.ForEach(args, a => arguments.AppendFormat("{0} ", a));
			// Drops the trailing space; {"a","b c"} gives "a b c", unquoted.
			arguments.Length -= 1;
			return arguments.ToString();
		}
	}
}
