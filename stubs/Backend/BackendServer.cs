// The plain stand-in for the game's server (not the real server): the routes GameServer.cs calls, on 127.0.0.1, state in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
	public static class BackendServer
	{
		public const string DefaultUrl = "http://127.0.0.1:5080";

		// the public fields of ServerDatas.cs by their names (GameUser's read-only helper properties left out)
		private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
		{
			IncludeFields = true,
			TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { DropReadOnly } },
		};

		// the paths the client calls without GAMEVERSION (AddRequiredHeaders with in_includeVersion false)
		private static readonly string[] unversionedPaths = { "/levels/", "/objectives/", "/level/", "/objective/" };

		private static readonly string[] handshakePaths = { "/game/server/", "/game/server/name/" };

		// builds and starts the stand-in (not blocking); in_url such as http://127.0.0.1:0 for any free port
		public static WebApplication Start(string in_url, int in_seedUsers = 3)
		{
			Uri uri = new Uri(in_url);
			if (!uri.IsLoopback)
			{
				throw new ArgumentException("the backend stand-in listens on this machine only (127.0.0.1): " + in_url);
			}
			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0], ContentRootPath = AppContext.BaseDirectory });
			builder.Logging.ClearProviders();
			builder.WebHost.UseUrls(in_url);
			builder.Services.Configure<ConsoleLifetimeOptions>(x => x.SuppressStatusMessages = true);
			builder.Services.Configure<FormOptions>(x => x.ValueLengthLimit = 64 * 1024 * 1024);
			BackendState state = new BackendState(in_seedUsers);
			builder.Services.AddSingleton(state);
			WebApplication app = builder.Build();
			app.Use(LogAndCheckHeaders);
			MapRoutes(app, state);
			app.StartAsync().GetAwaiter().GetResult();
			return app;
		}

		// the address the app is bound to (with the actual port when started on port 0)
		public static string BoundUrl(WebApplication in_app)
		{
			return in_app.Urls.First().TrimEnd('/');
		}

		public static BackendState State(WebApplication in_app)
		{
			return in_app.Services.GetRequiredService<BackendState>();
		}

		private static void MapRoutes(WebApplication in_app, BackendState in_state)
		{
			Get(in_app, in_state, "/game/server/", in_state.GetGameServer);
			Get(in_app, in_state, "/game/server/name/", in_state.GetGameServerByName);

			Post(in_app, in_state, "/server/synchronization/", in_state.Synchronize);
			Get(in_app, in_state, "/settings/", in_state.GetSettings);
			Get(in_app, in_state, "/store/items/", in_state.GetStoreItems);

			Post(in_app, in_state, "/user/create/guest/", in_state.CreateGuest);
			Post(in_app, in_state, "/user/create/", in_state.CreateUser);
			Post(in_app, in_state, "/user/convert/guest/", in_state.ConvertGuest);
			Post(in_app, in_state, "/user/delete/guest/", in_state.DeleteGuest);
			Get(in_app, in_state, "/user/id/", in_state.GetUserById);
			Get(in_app, in_state, "/user/username/", in_state.GetUserByUsername);
			Get(in_app, in_state, "/user/", in_state.GetUsersByIds);
			Get(in_app, in_state, "/user/random/", in_state.GetRandomUser);
			Post(in_app, in_state, "/user/facebook/", in_state.GetUserByFacebookId);
			Post(in_app, in_state, "/users/facebook/", in_state.GetUsersByFacebookIds);
			Get(in_app, in_state, "/user/stats/", in_state.GetUserStats);
			Post(in_app, in_state, "/user/stat/increment/", in_state.IncrementUserStat);
			Get(in_app, in_state, "/user/challenges/", in_state.GetChallengesForUser);

			Post(in_app, in_state, "/user/token/", in_state.RegisterDeviceToken);
			Post(in_app, in_state, "/user/gcm/register/", in_state.RegisterGcmId);
			Post(in_app, in_state, "/user/gcm/unregister/", in_state.UnregisterGcmId);
			Post(in_app, in_state, "/push/", in_state.AcceptPush);
			Post(in_app, in_state, "/push/localized/", in_state.AcceptPush);

			Post(in_app, in_state, "/user/currency/synchronize/", in_state.SynchronizeCurrency);
			Post(in_app, in_state, "/user/currency/refresh/", in_state.RefreshCurrency);
			Post(in_app, in_state, "/user/currency/spend/", in_state.SpendCurrency);
			Post(in_app, in_state, "/user/currency/give/", in_state.GiveCurrency);
			Post(in_app, in_state, "/user/receipt/apple/", in_state.VerifyReceipt);
			Post(in_app, in_state, "/user/google/payload/", in_state.GetGooglePayload);
			Post(in_app, in_state, "/user/google/verify/", in_state.VerifyReceipt);

			Post(in_app, in_state, "/storyscore/", in_state.SendStoryScore);
			Post(in_app, in_state, "/storylastpull/", in_state.SendStoryLastPull);
			Post(in_app, in_state, "/storyscore/users/level/", in_state.GetStoryScoresForUsers);
			Get(in_app, in_state, "/storyscore/level/around/", in_state.GetStoryScoresAround);
			Get(in_app, in_state, "/storyscore/car/", in_state.GetStoryCar);
			Get(in_app, in_state, "/storyscore/replay/", in_state.GetStoryReplay);
			Get(in_app, in_state, "/levels/completed/", in_state.GetCompletedLevels);

			Post(in_app, in_state, "/challenge/start/", in_state.StartChallenge);
			Post(in_app, in_state, "/story/challenge/start/", in_state.StartStoryChallenge);
			Post(in_app, in_state, "/challenge/update/", in_state.UpdateChallenge);
			Post(in_app, in_state, "/challenge/accept/", in_state.AcceptChallenge);
			Post(in_app, in_state, "/challenge/retry_counter/", in_state.SetRetryCounter);
			Post(in_app, in_state, "/challenge/result/", in_state.SendChallengeResult);
			Get(in_app, in_state, "/challenge/result/", in_state.GetChallengeResult);
			Get(in_app, in_state, "/challenge/car/", in_state.GetChallengeCar);
			Get(in_app, in_state, "/challenge/replay/", in_state.GetChallengeReplay);
			Post(in_app, in_state, "/challenge/end_turn/", in_state.EndChallengeTurn);
			Post(in_app, in_state, "/challenge/close/", in_state.CloseChallenge);
			Post(in_app, in_state, "/challenge/delete/", in_state.DeleteChallenge);

			// the editor's level and objective upload (GameServer.UpdateLevelsAndObjectivesOn*)
			Get(in_app, in_state, "/levels/", Refuse<LevelsRequest>("NotAvailable: the stand-in keeps no level catalogue"));
			Get(in_app, in_state, "/objectives/", Refuse<ObjectivesRequest>("NotAvailable: the stand-in keeps no objective catalogue"));
			Post(in_app, in_state, "/level/", Refuse<LevelRequest>("NotAvailable: the stand-in keeps no level catalogue"));
			Post(in_app, in_state, "/objective/", Refuse<ObjectiveRequest>("NotAvailable: the stand-in keeps no objective catalogue"));
		}

		private static void DropReadOnly(JsonTypeInfo in_info)
		{
			if (in_info.Kind != JsonTypeInfoKind.Object)
			{
				return;
			}
			foreach (JsonPropertyInfo property in in_info.Properties.Where(x => x.Set == null).ToList())
			{
				in_info.Properties.Remove(property);
			}
		}

		private static Func<Call, T> Refuse<T>(string in_error) where T : SimpleRequest, new()
		{
			return x => throw new Refusal(RequestErrorDetails.ServerError_Unknown, in_error);
		}

		private static void Get<T>(WebApplication in_app, BackendState in_state, string in_path, Func<Call, T> in_handler) where T : SimpleRequest, new()
		{
			in_app.MapGet(in_path, (RequestDelegate)(x => Answer(x, in_state, in_handler)));
		}

		private static void Post<T>(WebApplication in_app, BackendState in_state, string in_path, Func<Call, T> in_handler) where T : SimpleRequest, new()
		{
			in_app.MapPost(in_path, (RequestDelegate)(x => Answer(x, in_state, in_handler)));
		}

		private static async Task Answer<T>(HttpContext in_context, BackendState in_state, Func<Call, T> in_handler) where T : SimpleRequest, new()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> pair in in_context.Request.Query)
			{
				values[pair.Key] = pair.Value.ToString();
			}
			if (in_context.Request.HasFormContentType)
			{
				IFormCollection form = await in_context.Request.ReadFormAsync();
				foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> pair in form)
				{
					values[pair.Key] = pair.Value.ToString();
				}
				foreach (IFormFile file in form.Files)
				{
					using (MemoryStream stream = new MemoryStream())
					{
						await file.CopyToAsync(stream);
						values[file.Name] = Convert.ToBase64String(stream.ToArray());
					}
				}
			}
			HttpRequest request = in_context.Request;
			Call call = new Call(values, request.Scheme + "://" + request.Host.Value);
			T result;
			lock (in_state)
			{
				try
				{
					result = in_handler(call);
				}
				catch (Refusal refusal)
				{
					result = Refused<T>(refusal.details, refusal.Message);
				}
			}
			await Write(in_context, StatusCodes.Status200OK, result);
		}

		private static T Refused<T>(RequestErrorDetails in_details, string in_error) where T : SimpleRequest, new()
		{
			T result = new T();
			result.success = false;
			result.error = in_error;
			result.errorDetails = in_details;
			return result;
		}

		private static Task Write<T>(HttpContext in_context, int in_status, T in_result)
		{
			in_context.Response.StatusCode = in_status;
			in_context.Response.ContentType = "application/json; charset=utf-8";
			return in_context.Response.WriteAsync(JsonSerializer.Serialize(in_result, typeof(T), jsonOptions));
		}

		private static string Normalized(PathString in_path)
		{
			string path = in_path.Value ?? "/";
			return path.EndsWith("/") ? path : path + "/";
		}

		// AUTHORIZATION: any value for the handshake (the client's own backend token), the handed-out token elsewhere.
		// GAMEVERSION: present wherever the client sends it.
		private static async Task LogAndCheckHeaders(HttpContext in_context, RequestDelegate in_next)
		{
			string path = Normalized(in_context.Request.Path);
			string authorization = in_context.Request.Headers["AUTHORIZATION"].ToString();
			bool handshake = handshakePaths.Contains(path);
			if (authorization.Length == 0 || (!handshake && authorization != BackendState.AccessToken))
			{
				await Write(in_context, StatusCodes.Status401Unauthorized, Refused<SimpleRequest>(RequestErrorDetails.WebError_Unauthorized, "Unauthorized: AUTHORIZATION header missing or not the token the handshake gave"));
			}
			else if (!unversionedPaths.Contains(path) && in_context.Request.Headers["GAMEVERSION"].ToString().Length == 0)
			{
				await Write(in_context, StatusCodes.Status200OK, Refused<SimpleRequest>(RequestErrorDetails.ServerError_VersionMismatch, "VersionMismatch: no GAMEVERSION header"));
			}
			else
			{
				await in_next(in_context);
			}
			Console.Error.WriteLine("backend: " + in_context.Request.Method + " " + in_context.Request.Path + in_context.Request.QueryString + " -> " + in_context.Response.StatusCode);
		}
	}
}
