// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. This file holds the hosting (127.0.0.1 only), the bootstrap JSON, the
// placeholder bundle files, the OAuth token endpoint and the dispatch of POST /api/{name}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Server
{
	/// <summary>The parameters and account of one API call.</summary>
	class Call
	{
		public State S;
		public Account A;
		public Dictionary<string, StringValues> Form;

		public bool Has(string key)
		{
			return Form.ContainsKey(key) && !string.IsNullOrEmpty(Form[key].ToString());
		}

		public string Str(string key)
		{
			return Form.ContainsKey(key) ? Form[key].ToString() : null;
		}

		public long Long(string key)
		{
			long v;
			if (!long.TryParse(Str(key), out v))
				throw new GameError("invalid_parameter", "Missing or invalid parameter " + key);
			return v;
		}

		public int Int(string key)
		{
			return (int)Long(key);
		}

		public int? IntOpt(string key)
		{
			return Has(key) ? Int(key) : (int?)null;
		}

		public bool Bool(string key)
		{
			string v = Str(key);
			return v != null && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1");
		}

		public List<long> Ids(string key)
		{
			string v = Str(key);
			if (string.IsNullOrEmpty(v))
				return new List<long>();
			return v.Split(',').Where(x => x.Length > 0).Select(long.Parse).ToList();
		}
	}

	public static class GameServer
	{
		/// <summary>
		/// Starts the server on 127.0.0.1:port (0 picks a free port; the chosen URL is in app.Urls)
		/// with the seed data of seedPath (default: seed.json beside the assembly).
		/// </summary>
		public static WebApplication Start(int port, string seedPath = null)
		{
			if (seedPath == null)
				seedPath = Path.Combine(AppContext.BaseDirectory, "seed.json");
			int minClientVersion = 0;
			int.TryParse(Environment.GetEnvironmentVariable("MIN_CLIENT_VERSION"), out minClientVersion);
			State state = new State(JsonNode.Parse(File.ReadAllText(seedPath)).AsObject(), minClientVersion);
			state.SeedPath = seedPath;

			Dictionary<string, Func<Call, JsonObject>> endpoints = new Dictionary<string, Func<Call, JsonObject>>();
			AccountEndpoints.Register(endpoints);
			ZomonEndpoints.Register(endpoints);
			DungeonEndpoints.Register(endpoints);
			BattleEndpoints.Register(endpoints);
			ShopEndpoints.Register(endpoints);
			SocialEndpoints.Register(endpoints);

			WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions {
				// No file watching of appsettings: a test run starts many servers.
				Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
				ContentRootPath = AppContext.BaseDirectory
			});
			builder.Logging.ClearProviders();
			builder.WebHost.UseUrls("http://127.0.0.1:" + port);
			WebApplication app = builder.Build();

			app.MapGet("/bootstrap", (HttpContext ctx) => Json(ctx, Bootstrap(state, ctx)));
			app.MapMethods("/bundles/{**path}", new[] { "GET", "HEAD" }, (HttpContext ctx, string path) => Bundle(ctx, path));
			app.MapPost("/oauth/token", async (HttpContext ctx) => {
				Dictionary<string, StringValues> form = await ReadForm(ctx);
				JsonObject answer;
				lock (state) {
					answer = Token(state, form);
				}
				await Json(ctx, answer);
			});
			app.MapMethods("/api/{name}", new[] { "GET", "POST" }, async (HttpContext ctx, string name) => {
				Dictionary<string, StringValues> form = await ReadForm(ctx);
				Func<Call, JsonObject> endpoint;
				if (!endpoints.TryGetValue(name, out endpoint)) {
					ctx.Response.StatusCode = 404;
					await Json(ctx, new JsonObject { ["error"] = "not_found", ["error_description"] = "Unknown endpoint " + name });
					return;
				}
				string auth = ctx.Request.Headers.Authorization.ToString();
				JsonObject answer;
				lock (state) {
					Account account = state.ByToken(auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null);
					if (account == null) {
						answer = null;
					} else {
						account.LastSeen = DateTime.UtcNow;
						Call call = new Call { S = state, A = account, Form = form };
						state.LevelUpCoins = new int[2];
						int levelBefore = account.Level;
						try {
							answer = endpoint(call) ?? new JsonObject();
							if (account.Level != levelBefore) {
								answer["level_up_soft_coins"] = state.LevelUpCoins[0];
								answer["level_up_hard_coins"] = state.LevelUpCoins[1];
							}
							answer["player"] = state.PlayerBlock(call.A);
						} catch (GameError e) {
							answer = new JsonObject { ["error"] = e.Code, ["error_description"] = e.Message };
						}
					}
				}
				if (answer == null) {
					ctx.Response.StatusCode = 401;
					answer = new JsonObject { ["error"] = "invalid_token" };
				}
				await Json(ctx, answer);
			});

			app.Start();
			return app;
		}

		static Task Json(HttpContext ctx, JsonObject o)
		{
			ctx.Response.ContentType = "application/json";
			return ctx.Response.WriteAsync(o.ToJsonString());
		}

		/// <summary>The body is read as url-encoded whatever its Content-Type; the query string counts too.</summary>
		static async Task<Dictionary<string, StringValues>> ReadForm(HttpContext ctx)
		{
			string body;
			using (StreamReader reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
				body = await reader.ReadToEndAsync();
			Dictionary<string, StringValues> form = QueryHelpers.ParseQuery(body);
			foreach (var kv in ctx.Request.Query)
				if (!form.ContainsKey(kv.Key))
					form[kv.Key] = kv.Value;
			return form;
		}

		/// <summary>
		/// Every bundle the client loads: the fixed ones of the seed plus each creature's bundle.
		/// Bundle files live under base_url + "Android/".
		/// </summary>
		static JsonObject Bootstrap(State state, HttpContext ctx)
		{
			JsonNode settings = state.Seed["settings"];
			List<string> names = State.Arr(settings["bundles"]).Select(b => b.GetValue<string>()).ToList();
			foreach (JsonObject creature in state.Rows("zomons"))
				if (!names.Contains(State.S(creature, "bundle")))
					names.Add(State.S(creature, "bundle"));
			JsonArray bundles = new JsonArray();
			foreach (string name in names)
				bundles.Add(new JsonObject { ["bundle"] = name, ["version"] = State.I(settings, "bundle_version", 1) });
			return new JsonObject {
				["base_url"] = ctx.Request.Scheme + "://" + ctx.Request.Host + "/bundles/",
				["version"] = state.DataVersion(),
				["bundles"] = bundles
			};
		}

		/// <summary>A placeholder bundle: a few bytes naming it; HEAD answers its Content-Length only.</summary>
		static async Task Bundle(HttpContext ctx, string path)
		{
			byte[] data = Encoding.UTF8.GetBytes("placeholder asset bundle " + path);
			ctx.Response.ContentType = "application/octet-stream";
			ctx.Response.ContentLength = data.Length;
			if (!HttpMethods.IsHead(ctx.Request.Method))
				await ctx.Response.Body.WriteAsync(data, 0, data.Length);
		}

		static JsonObject TokenError(string error, string description)
		{
			return new JsonObject { ["error"] = error, ["error_description"] = description };
		}

		/// <summary>
		/// Assertion grants: urn:localuser creates a guest with the startup team of "type";
		/// urn:fbaccesstoken signs in the account linked to the Facebook token.
		/// </summary>
		static JsonObject Token(State state, Dictionary<string, StringValues> form)
		{
			if (form.GetValueOrDefault("grant_type").ToString() != "assertion")
				return TokenError("unsupported_grant_type", "Only assertion grants are supported");
			JsonObject assertion;
			try {
				assertion = JsonNode.Parse(form.GetValueOrDefault("assertion").ToString()) as JsonObject;
			} catch (JsonException) {
				assertion = null;
			}
			if (assertion == null)
				return TokenError("invalid_assertion", "Malformed assertion");
			if (State.I(assertion, "client_version") < state.MinClientVersion)
				return TokenError("client_not_supported", "client_not_supported: client version " + State.I(assertion, "client_version")
					+ " is below " + state.MinClientVersion);

			Account account;
			switch (form.GetValueOrDefault("assertion_type").ToString()) {
				case "urn:localuser":
					string type = State.S(assertion, "type");
					if (type == null || state.Seed["startup_teams"][type] == null)
						return TokenError("invalid_assertion", "Unknown startup team " + type);
					account = state.CreateAccount(type);
					break;
				case "urn:fbaccesstoken":
					string fbToken = State.S(assertion, "fb_access_token");
					account = string.IsNullOrEmpty(fbToken) ? null : state.Accounts.FirstOrDefault(a => a.FacebookToken == fbToken);
					if (account == null)
						return TokenError("invalid_assertion", "Account not found");
					break;
				default:
					return TokenError("invalid_assertion", "Unknown assertion type");
			}
			return new JsonObject { ["access_token"] = state.NewToken(account) };
		}
	}
}
