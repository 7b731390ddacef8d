// The plain stand-in for the game's server (not the real server): its in-memory state and what each call does to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Backend
{
	// A refused call: the answer carries success false and this error text, which GameServer.GetServerErrorDetails reads.
	public sealed class Refusal : Exception
	{
		public readonly RequestErrorDetails details;

		public Refusal(RequestErrorDetails in_details, string in_error) : base(in_error)
		{
			details = in_details;
		}

		public Refusal(RequestErrorDetails in_details) : this(in_details, ErrorText(in_details))
		{
		}

		public static Refusal Missing(string in_model)
		{
			return new Refusal(RequestErrorDetails.ServerError_DoesNotExist, in_model + ".DoesNotExist");
		}

		public static string ErrorText(RequestErrorDetails in_details)
		{
			string name = in_details.ToString();
			int underscore = name.IndexOf('_');
			return underscore >= 0 ? name.Substring(underscore + 1) : name;
		}
	}

	// The values of one request: the query string and the form fields (binary parts as base64).
	public sealed class Call
	{
		private readonly Dictionary<string, string> values;
		public readonly string baseUrl;

		public Call(Dictionary<string, string> in_values, string in_baseUrl)
		{
			values = in_values;
			baseUrl = in_baseUrl;
		}

		public bool Has(string in_name)
		{
			return values.ContainsKey(in_name);
		}

		public string Str(string in_name)
		{
			string value;
			if (!values.TryGetValue(in_name, out value))
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "MissingParameter: " + in_name);
			}
			return value;
		}

		public string Str(string in_name, string in_default)
		{
			string value;
			return values.TryGetValue(in_name, out value) ? value : in_default;
		}

		public int Int(string in_name)
		{
			int value;
			if (!int.TryParse(Str(in_name).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: " + in_name);
			}
			return value;
		}

		public int Int(string in_name, int in_default)
		{
			return Has(in_name) ? Int(in_name) : in_default;
		}

		public float Float(string in_name)
		{
			float value;
			string text = Str(in_name).Trim().Replace(',', '.');
			if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: " + in_name);
			}
			return value;
		}

		public bool Flag(string in_name)
		{
			string text = Str(in_name, "0").Trim();
			return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		public List<int> IntList(string in_name)
		{
			List<int> result = new List<int>();
			foreach (string item in StrList(in_name))
			{
				int value;
				if (!int.TryParse(item.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				{
					throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: " + in_name);
				}
				result.Add(value);
			}
			return result;
		}

		public List<string> StrList(string in_name)
		{
			string text = Str(in_name, string.Empty).Trim();
			if (text.Length == 0)
			{
				return new List<string>();
			}
			try
			{
				using (JsonDocument document = JsonDocument.Parse(text))
				{
					if (document.RootElement.ValueKind == JsonValueKind.Array)
					{
						return document.RootElement.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()).ToList();
					}
				}
			}
			catch (JsonException)
			{
			}
			return text.Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.Trim('"')).ToList();
		}
	}

	public sealed class BackendState
	{
		public const string GameServerName = "TAVP_StandIn";
		public const string AccessToken = "Token backend-stand-in";

		private sealed class UserRecord
		{
			public GameUser user;
			public UserStats stats;
			public int freeCoins;
			public int extraCoins;
			public int cumulativeCoins;
			public DateTime regenerationStart;
			public int lastToldFreeCoins;
			public float lastReferenceTime = -1f;
			public string googlePayload = string.Empty;
		}

		private sealed class StoryRecord
		{
			public StoryScoreData score;
			public string car = string.Empty;
			public string replay = string.Empty;
		}

		private sealed class ChallengeRecord
		{
			public OnlineChallengeData data;
			public OnlineChallengeResult[] results = new OnlineChallengeResult[2];
			public string[] cars = new string[2];
			public string[] replays = new string[2];
			public int cancelledBy;
		}

		private sealed class LastPull
		{
			public int strength;
			public string car = string.Empty;
		}

		// the client's own defaults (GameServer.cs), used as the server's settings
		public readonly Dictionary<string, int> settings = new Dictionary<string, int>
		{
			{ "MAXIMUM_COINS", 100 },
			{ "SECONDS_PER_COIN", 900 },
			{ "COINS_PER_CHALLENGE", 0 },
			{ "COINS_PER_STORY", 10 },
			{ "SKIP_LEVEL_COST", 100 },
			{ "COINS_PER_RANDOMIZE", 5 },
			{ "REWARD_FOR_LOSER", 0 },
			{ "REWARD_FOR_WINNER", 0 },
			{ "LOSER_REWARD_PER_TURN", 0 },
			{ "WINNER_REWARD_PER_TURN", 0 },
			{ "COINS_PER_STORY_PULL", 1 },
			{ "COINS_PER_CHALLENGE_PULL", 1 },
			{ "COINS_INCREMENT_PER_CHALLENGE_PULL", 1 },
			{ "TRACK_STORY_PULLS", 0 },
			{ "LEVELS_FOR_CHALLENGE_MODE_UNLOCKED", 3 },
			{ "SERVER_REQUEST_RETRY_COUNT", 3 },
			{ "SERVER_REQUEST_RETRY_HOST_ONLY", 1 },
			{ "SERVER_REQUEST_RETRY_DELAY_SECONDS", 1 },
		};

		public readonly List<StoreItemData> storeItems = new List<StoreItemData>
		{
			CoinPack(1, "com.gamestudio.locomotors.coins100", 100, 0, 0.99f),
			CoinPack(2, "com.gamestudio.locomotors.coins300", 250, 20, 1.99f),
			CoinPack(3, "com.gamestudio.locomotors.coins650", 500, 30, 3.99f),
			CoinPack(4, "com.gamestudio.locomotors.coins1500", 1000, 50, 6.99f),
		};

		// moves the server's clock forward (for free coins without waiting)
		public TimeSpan clockOffset = TimeSpan.Zero;

		private readonly Dictionary<int, UserRecord> users = new Dictionary<int, UserRecord>();
		private readonly Dictionary<(int user, int level), StoryRecord> storyScores = new Dictionary<(int user, int level), StoryRecord>();
		private readonly Dictionary<(int user, int level), LastPull> lastPulls = new Dictionary<(int user, int level), LastPull>();
		private readonly Dictionary<int, ChallengeRecord> challenges = new Dictionary<int, ChallengeRecord>();
		private readonly List<DeviceToken> deviceTokens = new List<DeviceToken>();
		private readonly Random random = new Random(20130401);
		private readonly DateTime startTime = DateTime.UtcNow;
		private int nextUserId = 1;
		private int nextScoreId = 1;
		private int nextChallengeId = 1;
		private int nextResultId = 1;
		private int nextTokenId = 1;

		public BackendState(int in_seedUsers)
		{
			string[,] names = { { "Ada", "Lovelace" }, { "Alan", "Turing" }, { "Grace", "Hopper" }, { "Edsger", "Dijkstra" }, { "Barbara", "Liskov" } };
			for (int i = 0; i < in_seedUsers; i++)
			{
				string first = names[i % names.GetLength(0), 0];
				string last = names[i % names.GetLength(0), 1];
				string username = (first + "." + last).ToLowerInvariant() + (i >= names.GetLength(0) ? (i + 1).ToString(CultureInfo.InvariantCulture) : string.Empty);
				NewUser(false, string.Empty, first, last, username, username + "@example.com");
			}
		}

		public DateTime Now
		{
			get { return DateTime.UtcNow + clockOffset; }
		}

		public int Setting(string in_name)
		{
			int value;
			return settings.TryGetValue(in_name, out value) ? value : 0;
		}

		private static StoreItemData CoinPack(int in_id, string in_guid, int in_coins, int in_rebate, float in_cost)
		{
			StoreItemData item = new StoreItemData();
			item.id = in_id;
			item.type = 0;
			item.preRebateValue = in_coins;
			item.rebatePercentage = in_rebate;
			item.consumableValue = in_coins + in_coins * in_rebate / 100;
			item.discount = in_rebate;
			item.showInGame = true;
			item.costInCAD = in_cost;
			item.guid = in_guid;
			return item;
		}

		#region Handshake
		public GameServerRequest GetGameServer(Call in_call)
		{
			GameServerRequest result = new GameServerRequest();
			result.gameServer = Description(in_call.baseUrl);
			result.success = true;
			return result;
		}

		public GameServerRequest GetGameServerByName(Call in_call)
		{
			if (in_call.Str("name") != GameServerName)
			{
				throw Refusal.Missing("GameServer");
			}
			return GetGameServer(in_call);
		}

		private static GameServerData Description(string in_baseUrl)
		{
			GameServerData server = new GameServerData(GameServerName, AccessToken, in_baseUrl, "s");
			server.id = 1;
			server.testAds = true;
			return server;
		}
		#endregion

		#region Users
		private UserRecord NewUser(bool in_guest, string in_facebookId, string in_firstName, string in_lastName, string in_username, string in_email)
		{
			DateTime now = Now;
			int id = nextUserId++;
			UserRecord record = new UserRecord();
			record.user = new GameUser();
			record.user.id = id;
			record.user.first_name = in_firstName ?? string.Empty;
			record.user.last_name = in_lastName ?? string.Empty;
			record.user.username = string.IsNullOrEmpty(in_username) ? (in_guest ? "Guest" : "Player") + id.ToString(CultureInfo.InvariantCulture) : in_username;
			record.user.email = in_email ?? string.Empty;
			record.user.date_joined = now;
			record.user.profile = new GameUserProfile();
			record.user.profile.id = id;
			record.user.profile.user = id;
			record.user.profile.isGuest = in_guest;
			record.user.profile.facebookId = in_facebookId ?? string.Empty;
			record.stats = new UserStats();
			record.stats.id = id;
			record.stats.user = id;
			record.stats.last_connection = now;
			record.freeCoins = Setting("MAXIMUM_COINS");
			record.regenerationStart = now;
			users.Add(id, record);
			return record;
		}

		private UserRecord FindUser(int in_userId)
		{
			UserRecord record;
			if (!users.TryGetValue(in_userId, out record))
			{
				throw Refusal.Missing("GameUser");
			}
			return record;
		}

		private GameUser Out(UserRecord in_record)
		{
			in_record.user.challengesWon = ChallengeStatsOf(in_record.user.id).won;
			return in_record.user;
		}

		private UserRequest OneUser(UserRecord in_record)
		{
			UserRequest result = new UserRequest();
			result.user = Out(in_record);
			result.success = true;
			return result;
		}

		private UsersRequest ManyUsers(IEnumerable<UserRecord> in_records)
		{
			UsersRequest result = new UsersRequest();
			foreach (UserRecord record in in_records)
			{
				GameUser user = Out(record);
				result.users.Add(user);
				result.userIds.Add(user.id);
				result.challengesWon.Add(user.challengesWon);
			}
			result.success = true;
			return result;
		}

		private void CheckUnique(string in_facebookId, string in_username, int in_exceptUserId)
		{
			foreach (UserRecord record in users.Values)
			{
				if (record.user.id == in_exceptUserId)
				{
					continue;
				}
				if (!string.IsNullOrEmpty(in_facebookId) && record.user.profile.facebookId == in_facebookId)
				{
					throw new Refusal(RequestErrorDetails.ServerError_Unknown, "IntegrityError: facebookId already used");
				}
				if (!string.IsNullOrEmpty(in_username) && record.user.username == in_username)
				{
					throw new Refusal(RequestErrorDetails.ServerError_Unknown, "IntegrityError: username already used");
				}
			}
		}

		public UserRequest CreateGuest(Call in_call)
		{
			return OneUser(NewUser(true, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
		}

		public UserRequest CreateUser(Call in_call)
		{
			string facebookId = in_call.Str("facebookId", string.Empty);
			string username = in_call.Str("username", string.Empty);
			CheckUnique(facebookId, username, -1);
			return OneUser(NewUser(false, facebookId, in_call.Str("firstName", string.Empty), in_call.Str("lastName", string.Empty), username, in_call.Str("email", string.Empty)));
		}

		public UserRequest ConvertGuest(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("guestId"));
			if (!record.user.profile.isGuest)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "NotAGuest");
			}
			string facebookId = in_call.Str("facebookId", string.Empty);
			string username = in_call.Str("username", string.Empty);
			CheckUnique(facebookId, username, record.user.id);
			record.user.profile.isGuest = false;
			record.user.profile.facebookId = facebookId;
			record.user.first_name = in_call.Str("firstName", string.Empty);
			record.user.last_name = in_call.Str("lastName", string.Empty);
			record.user.email = in_call.Str("email", string.Empty);
			if (username.Length > 0)
			{
				record.user.username = username;
			}
			return OneUser(record);
		}

		public SimpleRequest DeleteGuest(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("guestId"));
			if (!record.user.profile.isGuest)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "NotAGuest");
			}
			int id = record.user.id;
			users.Remove(id);
			foreach ((int user, int level) key in storyScores.Keys.Where(x => x.user == id).ToList())
			{
				storyScores.Remove(key);
			}
			foreach ((int user, int level) key in lastPulls.Keys.Where(x => x.user == id).ToList())
			{
				lastPulls.Remove(key);
			}
			foreach (int challengeId in challenges.Values.Where(x => x.data.user1 == id || x.data.user2 == id).Select(x => x.data.id).ToList())
			{
				challenges.Remove(challengeId);
			}
			deviceTokens.RemoveAll(x => x.user == id);
			SimpleRequest result = new SimpleRequest();
			result.success = true;
			return result;
		}

		public UserRequest GetUserById(Call in_call)
		{
			return OneUser(FindUser(in_call.Int("userId")));
		}

		public UserRequest GetUserByUsername(Call in_call)
		{
			string username = in_call.Str("username");
			UserRecord record = users.Values.FirstOrDefault(x => x.user.username == username);
			if (record == null)
			{
				throw Refusal.Missing("GameUser");
			}
			return OneUser(record);
		}

		public UserRequest GetUserByFacebookId(Call in_call)
		{
			string facebookId = in_call.Str("facebookId");
			UserRecord record = facebookId.Length == 0 ? null : users.Values.FirstOrDefault(x => x.user.profile.facebookId == facebookId);
			if (record == null)
			{
				throw Refusal.Missing("GameUser");
			}
			string firstName = in_call.Str("firstName", string.Empty);
			string lastName = in_call.Str("lastName", string.Empty);
			if (firstName.Length > 0 || lastName.Length > 0)
			{
				record.user.first_name = firstName;
				record.user.last_name = lastName;
			}
			return OneUser(record);
		}

		public UsersRequest GetUsersByFacebookIds(Call in_call)
		{
			return FriendsOf(in_call.StrList("facebookIds"));
		}

		private UsersRequest FriendsOf(List<string> in_facebookIds)
		{
			HashSet<string> ids = new HashSet<string>(in_facebookIds.Where(x => x.Length > 0));
			return ManyUsers(users.Values.Where(x => ids.Contains(x.user.profile.facebookId)).OrderBy(x => x.user.id));
		}

		public UsersRequest GetUsersByIds(Call in_call)
		{
			List<UserRecord> found = new List<UserRecord>();
			foreach (int id in in_call.IntList("userIds"))
			{
				UserRecord record;
				if (users.TryGetValue(id, out record) && !found.Contains(record))
				{
					found.Add(record);
				}
			}
			return ManyUsers(found);
		}

		// the player seen last of those who play challenges (with story scores on the levels that unlock them), else a random user
		public UsersRequest GetRandomUser(Call in_call)
		{
			List<int> excluded = in_call.IntList("excludeIds");
			List<UserRecord> candidates = users.Values.Where(x => !excluded.Contains(x.user.id)).OrderBy(x => x.user.id).ToList();
			UserRecord player = candidates.Where(x => storyScores.Keys.Count(k => k.user == x.user.id) >= Setting("LEVELS_FOR_CHALLENGE_MODE_UNLOCKED")).OrderBy(x => x.stats.last_connection).LastOrDefault();
			UsersRequest result = ManyUsers(candidates.Count == 0 ? candidates : new List<UserRecord> { player ?? candidates[random.Next(candidates.Count)] });
			result.excludeIds = excluded;
			return result;
		}
		#endregion

		#region Stats, tokens, purchases
		private UserStatsRequest StatsOf(UserRecord in_record)
		{
			UserStatsRequest result = new UserStatsRequest();
			int id = in_record.user.id;
			result.stats = in_record.stats;
			result.challenges = ChallengeStatsOf(id);
			foreach (ChallengeRecord challenge in challenges.Values)
			{
				OnlineChallengeData data = challenge.data;
				if ((data.user1 == id || data.user2 == id) && IsActive(data))
				{
					result.activeChallenges++;
					if (data.currentUser == id)
					{
						result.challengesReady++;
					}
				}
			}
			result.success = true;
			return result;
		}

		private ChallengeStats ChallengeStatsOf(int in_userId)
		{
			ChallengeStats stats = new ChallengeStats();
			stats.id = in_userId;
			stats.user = in_userId;
			foreach (ChallengeRecord challenge in challenges.Values)
			{
				OnlineChallengeData data = challenge.data;
				if (data.user1 != in_userId && data.user2 != in_userId)
				{
					continue;
				}
				if (data.user1 == in_userId)
				{
					stats.created++;
				}
				else
				{
					stats.received++;
				}
				if (data.winner == in_userId)
				{
					stats.won++;
				}
				else if (data.winner != 0)
				{
					stats.lost++;
				}
				if (data.user1 == in_userId ? data.user1Closed : data.user2Closed)
				{
					stats.completed++;
				}
				if (challenge.cancelledBy == in_userId)
				{
					stats.cancelled++;
				}
			}
			return stats;
		}

		public UserStatsRequest GetUserStats(Call in_call)
		{
			return StatsOf(FindUser(in_call.Int("userId")));
		}

		public StatRequest IncrementUserStat(Call in_call)
		{
			UserStats stats = FindUser(in_call.Int("userId")).stats;
			StatRequest result = new StatRequest();
			switch (in_call.Str("statName"))
			{
				case "FacebookInvitesSent": result.value = ++stats.fb_inv; break;
				case "FacebookWallPosts": result.value = ++stats.fb_posts; break;
				case "SMSInvitesSent": result.value = ++stats.sms; break;
				case "EmailInvitesSent": result.value = ++stats.email; break;
				default: throw new Refusal(RequestErrorDetails.ServerError_Unknown, "Unknown stat " + in_call.Str("statName"));
			}
			result.success = true;
			return result;
		}

		// No device is reached from here: a push is accepted for users that exist, and nothing is sent.
		public SimpleRequest AcceptPush(Call in_call)
		{
			foreach (int userId in in_call.IntList("userIds"))
				FindUser(userId);
			SimpleRequest result = new SimpleRequest();
			result.success = true;
			return result;
		}

		public PushedDeviceTokenRequest RegisterDeviceToken(Call in_call)
		{
			PushedDeviceTokenRequest result = new PushedDeviceTokenRequest();
			result.tokens = KeepToken(in_call.Int("userId"), in_call.Str("name", string.Empty), in_call.Str("token"), out result.tokenExisted, out result.tokenChangedUsers);
			result.success = true;
			return result;
		}

		public SimpleRequest RegisterGcmId(Call in_call)
		{
			bool existed;
			bool changedUsers;
			KeepToken(in_call.Int("userId"), in_call.Str("name", string.Empty), in_call.Str("registrationId"), out existed, out changedUsers);
			SimpleRequest result = new SimpleRequest();
			result.success = true;
			return result;
		}

		public SimpleRequest UnregisterGcmId(Call in_call)
		{
			int userId = in_call.Int("userId");
			string token = in_call.Str("registrationId");
			if (deviceTokens.RemoveAll(x => x.user == userId && x.token == token) == 0)
			{
				throw Refusal.Missing("DeviceToken");
			}
			SimpleRequest result = new SimpleRequest();
			result.success = true;
			return result;
		}

		private DeviceToken KeepToken(int in_userId, string in_name, string in_token, out bool out_existed, out bool out_changedUsers)
		{
			FindUser(in_userId);
			if (in_token.Length == 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: token");
			}
			DeviceToken token = deviceTokens.Find(x => x.token == in_token);
			out_existed = token != null;
			out_changedUsers = token != null && token.user != in_userId;
			if (token == null)
			{
				token = new DeviceToken();
				token.id = nextTokenId++;
				token.token = in_token;
				deviceTokens.Add(token);
			}
			token.user = in_userId;
			token.name = in_name;
			return token;
		}

		public GooglePayloadRequest GetGooglePayload(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			record.googlePayload = "payload-" + record.user.id.ToString(CultureInfo.InvariantCulture) + "-" + random.Next().ToString("x8", CultureInfo.InvariantCulture) + random.Next().ToString("x8", CultureInfo.InvariantCulture);
			GooglePayloadRequest result = new GooglePayloadRequest();
			result.payload = record.googlePayload;
			result.success = true;
			return result;
		}

		public VerifyReceiptRequest VerifyReceipt(Call in_call)
		{
			throw new Refusal(RequestErrorDetails.ServerError_ReceiptVerificationError, "ReceiptVerificationError: the stand-in verifies no receipt");
		}
		#endregion

		#region Settings, store, currency
		public ParametersRequest GetSettings(Call in_call)
		{
			ParametersRequest result = new ParametersRequest();
			result.settings = new Dictionary<string, int>(settings);
			result.success = true;
			return result;
		}

		public StoreItemsRequest GetStoreItems(Call in_call)
		{
			StoreItemsRequest result = new StoreItemsRequest();
			result.items = new List<StoreItemData>(storeItems);
			result.success = true;
			return result;
		}

		private void Regenerate(UserRecord in_record)
		{
			DateTime now = Now;
			int maximum = Setting("MAXIMUM_COINS");
			int secondsPerCoin = Math.Max(1, Setting("SECONDS_PER_COIN"));
			if (in_record.freeCoins + in_record.extraCoins >= maximum)
			{
				in_record.regenerationStart = now;
				return;
			}
			int due = (int)Math.Min(int.MaxValue, Math.Floor((now - in_record.regenerationStart).TotalSeconds / secondsPerCoin));
			if (due > 0)
			{
				int given = Math.Min(due, maximum - in_record.freeCoins - in_record.extraCoins);
				in_record.freeCoins += given;
				in_record.regenerationStart = in_record.regenerationStart.AddSeconds((double)given * secondsPerCoin);
				if (in_record.freeCoins + in_record.extraCoins >= maximum)
				{
					in_record.regenerationStart = now;
				}
			}
		}

		private T Currency<T>(UserRecord in_record, T inout_result) where T : CurrencyRequest
		{
			DateTime now = Now;
			bool full = in_record.freeCoins + in_record.extraCoins >= Setting("MAXIMUM_COINS");
			float referenceTime = (float)Math.Round((now - startTime).TotalSeconds, 3);
			inout_result.serverCurrency = in_record.freeCoins;
			inout_result.extraCurrency = in_record.extraCoins;
			inout_result.cumulativeCurrency = in_record.cumulativeCoins;
			inout_result.serverCurrencyRefTime = referenceTime;
			inout_result.timeToNextCurrency = full ? 0f : (float)Math.Max(0.001, Math.Max(1, Setting("SECONDS_PER_COIN")) - (now - in_record.regenerationStart).TotalSeconds);
			inout_result.success = true;
			in_record.lastToldFreeCoins = in_record.freeCoins;
			in_record.lastReferenceTime = referenceTime;
			return inout_result;
		}

		// the client's offline spending since the last answer it had (currency, extraCurrencySpent, refTime)
		private void ApplyOfflineCurrency(UserRecord in_record, Call in_call)
		{
			Regenerate(in_record);
			int extraSpent = Math.Max(0, in_call.Int("extraCurrencySpent", 0));
			in_record.extraCoins = Math.Max(0, in_record.extraCoins - extraSpent);
			if (in_call.Has("currency") && in_call.Has("refTime") && in_record.lastReferenceTime >= 0f && Math.Abs(in_call.Float("refTime") - in_record.lastReferenceTime) < 0.002f)
			{
				int freeSpent = in_record.lastToldFreeCoins - in_call.Int("currency");
				if (freeSpent > 0)
				{
					in_record.freeCoins = Math.Max(0, in_record.freeCoins - freeSpent);
				}
			}
			Regenerate(in_record);
		}

		public CurrencyRequest SynchronizeCurrency(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			ApplyOfflineCurrency(record, in_call);
			return Currency(record, new CurrencyRequest());
		}

		public CurrencyRequest RefreshCurrency(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			Regenerate(record);
			return Currency(record, new CurrencyRequest());
		}

		public SpendCurrencyRequest SpendCurrency(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			int amount = in_call.Int("currency");
			bool noFail = in_call.Flag("noFail");
			int challengeId = in_call.Int("challengeId", -1);
			if (amount < 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: currency");
			}
			if (challengeId >= 0)
			{
				ChallengeRecord challenge;
				if (!challenges.TryGetValue(challengeId, out challenge) || !IsActive(challenge.data))
				{
					throw new Refusal(RequestErrorDetails.ServerError_ChallengeClosedOrDeleted);
				}
			}
			Regenerate(record);
			SpendCurrencyRequest result = new SpendCurrencyRequest();
			if (noFail || record.freeCoins + record.extraCoins >= amount)
			{
				int fromExtra = Math.Min(record.extraCoins, amount);
				record.extraCoins -= fromExtra;
				record.freeCoins = Math.Max(0, record.freeCoins - (amount - fromExtra));
				result.currencySpent = true;
			}
			Regenerate(record);
			return Currency(record, result);
		}

		public CurrencyRequest GiveCurrency(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			int amount = in_call.Int("currency");
			if (amount < 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: currency");
			}
			Regenerate(record);
			GiveCoins(record, amount);
			StoreItemData item = storeItems.Find(x => x.consumableValue == amount);
			record.stats.coins_bought += amount;
			record.stats.store_tx += 1;
			if (item != null)
			{
				record.stats.money_spent += item.costInCAD;
				record.stats.highest_tx = Math.Max(record.stats.highest_tx, item.costInCAD);
				record.stats.lowest_tx = record.stats.lowest_tx <= 0f ? item.costInCAD : Math.Min(record.stats.lowest_tx, item.costInCAD);
			}
			Regenerate(record);
			return Currency(record, new CurrencyRequest());
		}

		private static void GiveCoins(UserRecord in_record, int in_amount)
		{
			in_record.extraCoins += in_amount;
			in_record.cumulativeCoins += in_amount;
		}

		public ServerSynchronizationRequest Synchronize(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			DateTime now = Now;
			ServerSynchronizationRequest result = new ServerSynchronizationRequest();
			result.store = in_call.Flag("syncStore") ? GetStoreItems(in_call) : new StoreItemsRequest { success = true };
			result.friends = in_call.Flag("syncFriends") ? FriendsOf(in_call.StrList("facebookIds")) : new UsersRequest { success = true };
			result.settings = GetSettings(in_call);
			result.scores = new StoryScoresRequest();
			result.scores.storyscores = storyScores.Values.Where(x => x.score.user == record.user.id).Select(x => x.score).OrderBy(x => x.level).ToList();
			result.scores.success = true;
			ApplyOfflineCurrency(record, in_call);
			result.currency = Currency(record, new CurrencyRequest());
			if (record.stats.last_connection.Date != now.Date)
			{
				record.stats.connections_today = 0;
			}
			record.stats.connections++;
			record.stats.connections_today++;
			record.stats.last_connection = now;
			result.stats = StatsOf(record);
			result.success = true;
			return result;
		}
		#endregion

		#region Story
		private StoryScoreRequest ScoreAnswer(StoryScoreData in_score, int in_previousTime)
		{
			StoryScoreRequest result = new StoryScoreRequest();
			result.storyscore = in_score;
			result.previousTime = in_previousTime;
			result.success = true;
			return result;
		}

		public StoryScoreRequest SendStoryScore(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			int levelId = in_call.Int("levelId");
			int time = in_call.Int("time");
			StoryRecord story;
			storyScores.TryGetValue((record.user.id, levelId), out story);
			if (time <= 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_InvalidTime);
			}
			if (story != null && time >= story.score.time)
			{
				StoryScoreRequest refused = ScoreAnswer(story.score, story.score.time);
				refused.success = false;
				refused.error = Refusal.ErrorText(RequestErrorDetails.ServerError_StoryScoreNotImproved);
				refused.errorDetails = RequestErrorDetails.ServerError_StoryScoreNotImproved;
				return refused;
			}
			int previousTime = story != null ? story.score.time : 0;
			if (story == null)
			{
				story = new StoryRecord();
				story.score = new StoryScoreData();
				story.score.id = nextScoreId++;
				story.score.user = record.user.id;
				story.score.level = levelId;
				storyScores.Add((record.user.id, levelId), story);
			}
			story.car = in_call.Str("car", string.Empty);
			story.replay = in_call.Str("replay", string.Empty);
			story.score.time = time;
			story.score.seconds = time / 1000f;
			story.score.hasReplay = story.replay.Length > 0;
			return ScoreAnswer(story.score, previousTime);
		}

		public StoryScoreRequest SendStoryLastPull(Call in_call)
		{
			UserRecord record = FindUser(in_call.Int("userId"));
			int levelId = in_call.Int("levelId");
			LastPull pull = new LastPull();
			pull.strength = in_call.Int("strength");
			pull.car = in_call.Str("car", string.Empty);
			lastPulls[(record.user.id, levelId)] = pull;
			StoryRecord story;
			storyScores.TryGetValue((record.user.id, levelId), out story);
			return ScoreAnswer(story != null ? story.score : null, story != null ? story.score.time : 0);
		}

		private List<StoryScoreData> LevelScores(int in_levelId)
		{
			return storyScores.Values.Select(x => x.score).Where(x => x.level == in_levelId).OrderBy(x => x.time).ThenBy(x => x.id).ToList();
		}

		public StoryScoresRequest GetStoryScoresAround(Call in_call)
		{
			int userId = in_call.Int("userId");
			int maximum = Math.Max(1, in_call.Int("maxResults", 25));
			List<StoryScoreData> scores = LevelScores(in_call.Int("levelId"));
			int rank = scores.FindIndex(x => x.user == userId);
			int start = rank < 0 ? 0 : Math.Max(0, Math.Min(rank - maximum / 2, scores.Count - maximum));
			StoryScoresRequest result = new StoryScoresRequest();
			result.storyscores = scores.Skip(start).Take(maximum).ToList();
			NoScoreYet(result);
			return result;
		}

		public StoryScoresRequest GetStoryScoresForUsers(Call in_call)
		{
			List<int> userIds = in_call.IntList("userIds");
			StoryScoresRequest result = new StoryScoresRequest();
			result.storyscores = LevelScores(in_call.Int("levelId")).Where(x => userIds.Contains(x.user)).ToList();
			NoScoreYet(result);
			return result;
		}

		// The game shows "no score yet" for this error, not for an empty list.
		private static void NoScoreYet(StoryScoresRequest in_result)
		{
			if (in_result.storyscores.Count == 0)
				throw new Refusal(RequestErrorDetails.ServerError_NoStoryResultYet);
			in_result.success = true;
		}

		private StoryRecord FindStory(Call in_call)
		{
			StoryRecord story;
			if (!storyScores.TryGetValue((in_call.Int("userId"), in_call.Int("levelId")), out story))
			{
				throw Refusal.Missing("StoryScore");
			}
			return story;
		}

		public CarRequest GetStoryCar(Call in_call)
		{
			CarRequest result = new CarRequest();
			result.carData = FindStory(in_call).car;
			result.success = true;
			return result;
		}

		public ReplayRequest GetStoryReplay(Call in_call)
		{
			StoryRecord story = FindStory(in_call);
			if (story.replay.Length == 0)
			{
				throw Refusal.Missing("StoryReplay");
			}
			ReplayRequest result = new ReplayRequest();
			result.replayData = story.replay;
			result.success = true;
			return result;
		}

		public LevelsCompletedRequest GetCompletedLevels(Call in_call)
		{
			int user1 = FindUser(in_call.Int("user1Id")).user.id;
			int user2 = FindUser(in_call.Int("user2Id")).user.id;
			HashSet<int> levels2 = new HashSet<int>(storyScores.Keys.Where(x => x.user == user2).Select(x => x.level));
			LevelsCompletedRequest result = new LevelsCompletedRequest();
			result.levelsCompleted = storyScores.Keys.Where(x => x.user == user1 && levels2.Contains(x.level)).Select(x => x.level).OrderBy(x => x).ToList();
			result.success = true;
			return result;
		}
		#endregion

		#region Challenges
		private static bool IsActive(OnlineChallengeData in_data)
		{
			return !in_data.user1Closed && !in_data.user2Closed && !in_data.user1Deleted && !in_data.user2Deleted;
		}

		private ChallengeRecord FindChallenge(Call in_call)
		{
			ChallengeRecord challenge;
			if (!challenges.TryGetValue(in_call.Int("challengeId"), out challenge))
			{
				throw Refusal.Missing("OnlineChallenge");
			}
			return challenge;
		}

		private ChallengeRecord FindActiveChallenge(Call in_call)
		{
			ChallengeRecord challenge = FindChallenge(in_call);
			if (!IsActive(challenge.data))
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeClosedOrDeleted);
			}
			return challenge;
		}

		private static int UserIndex(Call in_call)
		{
			int index = in_call.Int("userIndex");
			if (index != 0 && index != 1)
			{
				throw new Refusal(RequestErrorDetails.ServerError_InvalidUserIndex);
			}
			return index;
		}

		private static int UserAt(OnlineChallengeData in_data, int in_index)
		{
			return in_index == 0 ? in_data.user1 : in_data.user2;
		}

		private T Answer<T>(ChallengeRecord in_challenge, T inout_result) where T : ChallengeRequest
		{
			OnlineChallengeData data = in_challenge.data;
			DateTime end = data.dateEnded > data.dateStarted ? data.dateEnded : Now;
			inout_result.challenge = data;
			inout_result.duration_hours = (float)Math.Max(0.0, (end - data.dateStarted).TotalHours);
			inout_result.success = true;
			return inout_result;
		}

		private ChallengeRecord NewChallenge(int in_user1, int in_user2)
		{
			if (in_user1 == in_user2 || !users.ContainsKey(in_user1) || !users.ContainsKey(in_user2))
			{
				throw new Refusal(RequestErrorDetails.ServerError_InvalidChallengeUser);
			}
			ChallengeRecord challenge = new ChallengeRecord();
			OnlineChallengeData data = new OnlineChallengeData();
			data.id = nextChallengeId++;
			data.level = 0;
			data.objective = 0;
			data.seed = 0;
			data.winner = 0;
			data.user1 = in_user1;
			data.user2 = in_user2;
			data.user1Turn = 0;
			data.user2Turn = 0;
			data.currentUser = in_user1;
			data.retryCounter = 0;
			data.turnCounter = 0;
			data.dateStarted = Now;
			challenge.data = data;
			challenges.Add(data.id, challenge);
			return challenge;
		}

		private int NewSeed()
		{
			int seed = 0;
			while (seed == 0)
			{
				seed = random.Next(int.MinValue, int.MaxValue);
			}
			return seed;
		}

		public ChallengeRequest StartChallenge(Call in_call)
		{
			return Answer(NewChallenge(in_call.Int("user1Id"), in_call.Int("user2Id")), new ChallengeRequest());
		}

		// the challenger's story best on the level stands as his first turn
		public StoryChallengeRequest StartStoryChallenge(Call in_call)
		{
			int user1 = FindUser(in_call.Int("user1Id")).user.id;
			int levelId = in_call.Int("levelId");
			int objectiveId = in_call.Int("objectiveId");
			bool automatic = in_call.Flag("automatic");
			StoryRecord story;
			if (!storyScores.TryGetValue((user1, levelId), out story))
			{
				throw new Refusal(RequestErrorDetails.ServerError_NoStoryResultYet);
			}
			StoryChallengeRequest result = new StoryChallengeRequest();
			foreach (int user2 in in_call.IntList("user2Ids").Distinct())
			{
				if (user2 == user1 || !users.ContainsKey(user2))
				{
					continue;
				}
				ChallengeRecord challenge = NewChallenge(user1, user2);
				OnlineChallengeData data = challenge.data;
				data.level = levelId;
				data.objective = objectiveId;
				data.seed = NewSeed();
				data.automatic = automatic;
				data.user1Turn = 1;
				data.turnCounter = 1;
				data.currentUser = user2;
				OnlineChallengeResult first = new OnlineChallengeResult();
				first.id = nextResultId++;
				first.score = story.score.time / 1000f;
				first.time = story.score.time / 1000f;
				first.objectiveCleared = true;
				first.hasReplay = story.score.hasReplay;
				challenge.results[0] = first;
				challenge.cars[0] = story.car;
				challenge.replays[0] = story.replay;
				result.userIds.Add(user2);
			}
			if (result.userIds.Count == 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_InvalidChallengeUser);
			}
			result.success = true;
			return result;
		}

		public ChallengeRequest UpdateChallenge(Call in_call)
		{
			ChallengeRecord challenge = FindActiveChallenge(in_call);
			int seed = in_call.Int("seed");
			if (challenge.data.seed != 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeAlreadyUpdated);
			}
			if (seed == 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: seed");
			}
			challenge.data.objective = in_call.Int("objectiveId");
			challenge.data.level = in_call.Int("levelId");
			challenge.data.seed = seed;
			return Answer(challenge, new ChallengeRequest());
		}

		public ChallengeRequest AcceptChallenge(Call in_call)
		{
			ChallengeRecord challenge = FindActiveChallenge(in_call);
			if (in_call.Int("challengeTurn") != challenge.data.turnCounter)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeTurnAlreadyEnded);
			}
			if (challenge.data.accepted)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeAlreadyAccepted);
			}
			challenge.data.accepted = true;
			challenge.data.retryCounter = 0;
			return Answer(challenge, new ChallengeRequest());
		}

		public SimpleRequest SetRetryCounter(Call in_call)
		{
			ChallengeRecord challenge = FindActiveChallenge(in_call);
			int retryCounter = in_call.Int("retryCounter");
			if (retryCounter < 0)
			{
				throw new Refusal(RequestErrorDetails.ServerError_Unknown, "InvalidParameter: retryCounter");
			}
			challenge.data.retryCounter = retryCounter;
			SimpleRequest result = new SimpleRequest();
			result.success = true;
			return result;
		}

		public ChallengeRequest SendChallengeResult(Call in_call)
		{
			ChallengeRecord challenge = FindActiveChallenge(in_call);
			int index = UserIndex(in_call);
			if (in_call.Int("challengeTurn") != challenge.data.turnCounter || UserAt(challenge.data, index) != challenge.data.currentUser)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeTurnAlreadyEnded);
			}
			OnlineChallengeResult result = challenge.results[index] ?? new OnlineChallengeResult();
			if (result.id == 0)
			{
				result.id = nextResultId++;
			}
			result.score = in_call.Float("score");
			result.time = in_call.Float("time");
			result.objectiveCleared = in_call.Flag("objectiveCleared");
			challenge.cars[index] = in_call.Str("carData", string.Empty);
			challenge.replays[index] = in_call.Str("replayData", string.Empty);
			result.hasReplay = challenge.replays[index].Length > 0;
			challenge.results[index] = result;
			return Answer(challenge, new ChallengeRequest());
		}

		public ChallengeResultRequest GetChallengeResult(Call in_call)
		{
			ChallengeRecord challenge = FindChallenge(in_call);
			int index = UserIndex(in_call);
			if (challenge.results[index] == null)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeNoResultYet);
			}
			ChallengeResultRequest result = new ChallengeResultRequest();
			result.turn = challenge.results[index];
			result.success = true;
			return result;
		}

		public CarRequest GetChallengeCar(Call in_call)
		{
			ChallengeRecord challenge = FindChallenge(in_call);
			int index = UserIndex(in_call);
			if (challenge.results[index] == null)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeNoResultYet);
			}
			CarRequest result = new CarRequest();
			result.carData = challenge.cars[index] ?? string.Empty;
			result.success = true;
			return result;
		}

		public ReplayRequest GetChallengeReplay(Call in_call)
		{
			ChallengeRecord challenge = FindChallenge(in_call);
			int index = UserIndex(in_call);
			if (challenge.results[index] == null)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeNoResultYet);
			}
			if (string.IsNullOrEmpty(challenge.replays[index]))
			{
				throw Refusal.Missing("ChallengeReplay");
			}
			ReplayRequest result = new ReplayRequest();
			result.replayData = challenge.replays[index];
			result.success = true;
			return result;
		}

		public ChallengeRequest EndChallengeTurn(Call in_call)
		{
			ChallengeRecord challenge = FindActiveChallenge(in_call);
			OnlineChallengeData data = challenge.data;
			if (in_call.Int("challengeTurn") != data.turnCounter)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeTurnAlreadyEnded);
			}
			if (data.currentUser == data.user1)
			{
				data.user1Turn++;
				data.currentUser = data.user2;
			}
			else
			{
				data.user2Turn++;
				data.currentUser = data.user1;
			}
			data.turnCounter++;
			data.accepted = false;
			data.retryCounter = 0;
			return Answer(challenge, new ChallengeRequest());
		}

		// the first to close gives up (the other wins), unless the other had deleted it
		public CloseChallengeRequest CloseChallenge(Call in_call)
		{
			ChallengeRecord challenge = FindChallenge(in_call);
			OnlineChallengeData data = challenge.data;
			int index = UserIndex(in_call);
			int userId = UserAt(data, index);
			int otherId = UserAt(data, 1 - index);
			if (index == 0 ? data.user1Closed : data.user2Closed)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeAlreadyClosed);
			}
			bool statusChanged = in_call.Flag("user1Closed") != data.user1Closed || in_call.Flag("user2Closed") != data.user2Closed
				|| in_call.Flag("user1Deleted") != data.user1Deleted || in_call.Flag("user2Deleted") != data.user2Deleted;
			if ((index == 0 ? data.user1Deleted : data.user2Deleted) || statusChanged)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeClosedOrDeleted);
			}
			if (data.winner == 0)
			{
				data.winner = (index == 0 ? data.user2Deleted : data.user1Deleted) ? userId : otherId;
			}
			if (index == 0)
			{
				data.user1Closed = true;
			}
			else
			{
				data.user2Closed = true;
			}
			if (data.dateEnded <= data.dateStarted)
			{
				data.dateEnded = Now;
			}
			UserRecord record = FindUser(userId);
			int turns = data.turnCounter;
			int reward = turns <= 0 ? 0 : data.winner == userId
				? Setting("REWARD_FOR_WINNER") + turns * Setting("WINNER_REWARD_PER_TURN")
				: Setting("REWARD_FOR_LOSER") + turns * Setting("LOSER_REWARD_PER_TURN");
			if (reward > 0)
			{
				Regenerate(record);
				GiveCoins(record, reward);
				record.stats.coins_rewarded += reward;
			}
			ChallengeStats stats = ChallengeStatsOf(userId);
			CloseChallengeRequest result = Answer(challenge, new CloseChallengeRequest());
			result.won = stats.won;
			result.completed = stats.completed;
			return result;
		}

		// deleting a challenge still going on abandons it: the other wins once a turn was played
		public ChallengeRequest DeleteChallenge(Call in_call)
		{
			ChallengeRecord challenge = FindChallenge(in_call);
			OnlineChallengeData data = challenge.data;
			int index = UserIndex(in_call);
			if (index == 0 ? data.user1Deleted : data.user2Deleted)
			{
				throw new Refusal(RequestErrorDetails.ServerError_ChallengeAlreadyDeleted);
			}
			if (IsActive(data))
			{
				challenge.cancelledBy = UserAt(data, index);
				if (data.winner == 0 && data.turnCounter >= 1)
				{
					data.winner = UserAt(data, 1 - index);
				}
				data.dateEnded = Now;
			}
			if (index == 0)
			{
				data.user1Deleted = true;
			}
			else
			{
				data.user2Deleted = true;
			}
			return Answer(challenge, new ChallengeRequest());
		}

		public ChallengesRequest GetChallengesForUser(Call in_call)
		{
			int userId = FindUser(in_call.Int("userId")).user.id;
			ChallengesRequest result = new ChallengesRequest();
			foreach (ChallengeRecord challenge in challenges.Values.OrderBy(x => x.data.id))
			{
				OnlineChallengeData data = challenge.data;
				if ((data.user1 == userId && !data.user1Deleted) || (data.user2 == userId && !data.user2Deleted))
				{
					result.challenges.Add(data);
					result.challengeIds.Add(data.id);
				}
			}
			result.success = true;
			return result;
		}
		#endregion
	}
}
