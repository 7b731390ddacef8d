// The plain stand-in for the game's server (not the real server): runs it on --urls, BACKEND_URLS or http://127.0.0.1:5080 until stopped.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Backend
{
	public static class Program
	{
		public static int Main(string[] in_args)
		{
			string url = Environment.GetEnvironmentVariable("BACKEND_URLS");
			for (int i = 0; i < in_args.Length; i++)
			{
				if (in_args[i] == "--urls" && i + 1 < in_args.Length)
				{
					url = in_args[++i];
				}
				else if (in_args[i].StartsWith("--urls="))
				{
					url = in_args[i].Substring("--urls=".Length);
				}
			}
			if (string.IsNullOrWhiteSpace(url))
			{
				url = BackendServer.DefaultUrl;
			}
			WebApplication app = BackendServer.Start(url.Split(';')[0].Trim());
			Console.Error.WriteLine("backend: stand-in for the game's server listening on " + BackendServer.BoundUrl(app));
			app.WaitForShutdown();
			return 0;
		}
	}
}
