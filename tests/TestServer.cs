extern alias backend;
using System;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;

// The game's server stand-in, started in this process on a free loopback port before any test. A test points the game
// at it (Online) or at a loopback port where nothing answers (Unreachable) before it starts the game.
internal static class TestServer
{
	internal static WebApplication app;
	private static string url;

	/// <summary>
	/// Runs once, when the test assembly is loaded, before any test.
	/// </summary>
	[ModuleInitializer]
	internal static void Start()
	{
		// Port 0 lets the system choose a free port, which BoundUrl then reads back.
		app = backend::Backend.BackendServer.Start("http://127.0.0.1:0");
		url = backend::Backend.BackendServer.BoundUrl(app);
		// Unreachable by default, so a test that chooses neither never reaches the server.
		Unreachable();
	}

	internal static void Online()
	{
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);
	}

	internal static void Unreachable()
	{
		// The game reads this variable when it starts, so it must be set before Program.Start.
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:9");
	}

	// The stand-in's state, which the tests read and set.
	internal static backend::Backend.BackendState Server
	{
		get { return backend::Backend.BackendServer.State(app); }
	}

	// Starts the game while one of the server's settings has another value, then puts it back.
	internal static void StartWithSetting(string in_name, int in_value, Action in_start)
	{
		int previous;
		// The server answers requests on other threads, so the setting is read and swapped under a
		// lock on its state.
		lock (Server)
		{
			previous = Server.settings[in_name];
			Server.settings[in_name] = in_value;
		}
		// The finally puts the previous value back even when the start fails, so later tests see
		// the usual setting.
		try
		{
			in_start();
		}
		finally
		{
			lock (Server)
				Server.settings[in_name] = previous;
		}
	}
}
