// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Starts it on 127.0.0.1, port from --port N or SERVER_PORT (default 5080),
// and waits until stopped.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Server;

int port = 5080;
string env = Environment.GetEnvironmentVariable("SERVER_PORT");
if (!string.IsNullOrEmpty(env))
	port = int.Parse(env);
for (int i = 0; i < args.Length - 1; i++)
	if (args[i] == "--port")
		port = int.Parse(args[i + 1]);

WebApplication app = GameServer.Start(port);
Console.WriteLine("Game server stand-in listening on " + string.Join(", ", app.Urls));
app.WaitForShutdown();
