// Stand-in for the application that the launchers install and start: prints where it runs, its arguments and its settings.
using System;
using System.Configuration;

namespace SampleApp
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			Console.WriteLine("Folder: {0}", AppDomain.CurrentDomain.BaseDirectory);
			Console.WriteLine("Arguments: {0}", string.Join(" ", args));
			Console.WriteLine("ServiceApiKey: {0}", ConfigurationManager.AppSettings["ServiceApiKey"]);
			Console.WriteLine("SampleDb: {0}", ConfigurationManager.ConnectionStrings["SampleDb"].ConnectionString);
		}
	}
}
