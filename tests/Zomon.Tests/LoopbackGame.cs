/*
 * Base for tests that need the main scene talking to a real HTTP endpoint. The constructor picks a
 * free loopback port and serves an HttpListener on a background task. It registers the example
 * scenes with that URL and builds the GameManager inactive, so its configuration is set before it
 * wakes. It then loads the main scene and reopens the OAuth2 client with a token that never
 * expires. Serve logs every request and answers from the answer delegate, which tests may swap
 * between sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// The example's main scene (Zomon and everything it fills) and a GameManager whose configuration points at a
/// loopback listener that answers each endpoint as the test says and logs every request.
/// </summary>
public abstract class LoopbackGame : IDisposable
{
	readonly HttpListener listener = new HttpListener();
	protected readonly List<string> requests = new List<string>();
	/// <summary>
	/// Unique per instance so separate runs never share stored files.
	/// </summary>
	readonly string dataFolder = Path.Combine(Path.GetTempPath(), "loopbackgame-" + Guid.NewGuid().ToString("N"));
	/// <summary>
	/// Captured at construction so Dispose can restore the sink that was active before.
	/// </summary>
	readonly Action<LogType, string> previousSink = EngineHost.LogSink;
	// Endpoint name -> (HTTP status, body); status 0 cuts the answer off midway (a connection failure).
	protected Func<string, (int status, string body)> answer = name => (200, "{}");

	protected LoopbackGame()
	{
		// Port 0 lets the OS choose a free port, which the probe reports and then releases for
		// HttpListener.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		listener.Prefixes.Add(url + "/");
		listener.Start();
		Task.Run(Serve);

		EngineHost.Reset();
		EngineHost.LogSink = (type, line) => { };
		Example.Scenes.Register(new Example.Settings { ServerUrl = url, DataFolder = dataFolder });
		GameObject manager = new GameObject("GameManager");
		// Kept inactive until the configuration is assigned, so GameManager does not start without
		// one.
		manager.SetActive(false);
		Configuration configuration = manager.AddComponent<Configuration>();
		configuration.APIURL = url + "/api";
		manager.AddComponent<GameManager>().configuration = configuration;
		manager.SetActive(true);
		EngineHost.LoadScene(Example.Scenes.Main);
		EngineHost.RunFrames(2);
		Zomon.OAuth2Client.Reopen("token-1", DateTime.MaxValue);
	}

	public void Dispose()
	{
		EngineHost.Reset();
		EngineHost.LogSink = previousSink;
		listener.Stop();
		if (Directory.Exists(dataFolder))
			Directory.Delete(dataFolder, true);
	}

	async Task Serve()
	{
		while (listener.IsListening) {
			HttpListenerContext context;
			try {
				context = await listener.GetContextAsync();
			} catch (Exception) {
				return;
			}
			// Each log entry reads "name Authorization body"; subclasses match entries on the
			// "name " prefix.
			string name = context.Request.Url.AbsolutePath.Substring("/api/".Length);
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			lock (requests) requests.Add(name + " " + context.Request.Headers["Authorization"] + " " + body);
			(int status, string body) reply = answer(name);
			if (reply.status == 0) {
				// Cut off in the middle of the answer
				context.Response.ContentLength64 = 100;
				context.Response.OutputStream.Write(new byte[10], 0, 10);
				context.Response.Abort();
				continue;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(reply.body);
			context.Response.StatusCode = reply.status;
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}

	internal static void RunUntil(Func<bool> done, int maxFrames = 300)
	{
		// Runs at most maxFrames frames and stops early once done holds. The final assert fails
		// the test if the condition was never reached.
		for (int i = 0; i < maxFrames && !done(); i++)
			EngineHost.Frame();
		Assert.True(done(), "condition not reached");
	}
}
