/*
 * Client for the game's backend. A singleton component first asks a fixed discovery backend which
 * game server to use. It then wraps each REST call in a coroutine that posts a form or sends a
 * GET, retries on transport exceptions and passes a parsed result object to a callback. Login
 * chains these calls: a handshake picks the server, a guest or Facebook user is found or created,
 * and one bulk synchronization request brings back stats, settings, friends, scores, store items
 * and currency. Coin balances are cached in nullable fields backed by a per-user PlayerPrefs
 * section; they are decremented locally while offline, counted down by UpdateCurrency and
 * overwritten whenever the server returns a currency result. Store purchases arrive through
 * Unibiller events, and their receipts are checked by the server before coins are counted, while
 * static helpers block the calling thread to push level and objective definitions to other named
 * servers.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Prime31;
using LitJson;
using Minority;

/// <summary>
/// Derives from IgnoreTimeScale, which supplies the UpdateRealTimeDelta call and the realTimeDelta
/// value that UpdateCurrency uses to count down its coin timers. Get the shared component through
/// Instance, which goes through Util.GetSingleton.
/// </summary>
public class GameServer : IgnoreTimeScale
{
	/// <summary>
	/// Discovery backend used only by GetGameServerFromBackend and GetGameServerDescription. Awake
	/// replaces its url from an environment variable when that variable is set, and decrypts its
	/// token in place once. All other requests go to the gameServer chosen by the handshake.
	/// </summary>
	private static GameServerData minorityServer = new GameServerData(
		"TAVP_Backend",
		"ENCRYPTED_BACKEND_TOKEN_PLACEHOLDER",
		"https://backend.gamestudio.example",
		"b"
    );

	/// <summary>
	/// Static so the request coroutines and the story score senders can all add timing subdivisions
	/// to one shared profile.
	/// </summary>
	public static CallSiteProfiler profiler = new CallSiteProfiler("uninitialized");

	// default values for currency-related parameters, should match the code on the server.
	private const int defaultMaximumCoins = 100;
	/// <summary>
	/// Fallbacks returned by the config getters below while the server settings are not yet stored.
	/// With these values, refilling from 0 to the 100-coin cap at 900 seconds per coin takes 90000
	/// seconds, which is 25 hours.
	/// </summary>
	private const int defaultSecondsPerCoin = 900;
	private const int defaultCoinsPerChallenge = 0;
    private const int defaultCoinsPerStory = 10;
	private const int defaultCoinsPerRandomize = 5;
    private const int defaultRewardForLoser = 0;
    private const int defaultRewardForWinner = 0;
    private const int defaultLoserRewardPerTurnPlayed = 0;
    private const int defaultWinnerRewardPerTurnPlayed = 0;
    
    // delay between a currency refresh and the next, in seconds
    private const float shortRefreshCurrencyDelay = 60f;
    // delay between a currency refresh and the next, in seconds if short refresh is in place already
    private const float longRefreshCurrencyDelay = 300f;

    // maximum number of replay frames to send to the server.
    public const int MaxReplayFramesForDatabase = 1800;

	/// <summary>
	/// Applied to every HTTP.Request built here. A request that times out only comes back for
	/// another attempt if its exception passes the retry test in the request loops.
	/// </summary>
	private const float RequestTimeout = 10f;

	/// <summary>
	/// Sent as maxResults on the global leaderboard GET in GetStoryScoresForLevel, which asks for
	/// scores around the current user.
	/// </summary>
	private const int maxGlobalResults = 25;
	
	// this is what the server type gets set to if the handshake succeeds
	private GameServerData gameServer;
	/// <summary>
	/// Gate for SessionOpenedEvent and LoginFailedEvent. Both return early unless
	/// HandleFacebookLogin set this before calling the SDK login, so Facebook events it did not
	/// trigger are ignored.
	/// </summary>
	[HideInInspector] public bool waitingForFacebookLogin = false;
	
	/// <summary>
	/// Rebuilt from scratch at the start of each HandleServerSynchronization and filled by
	/// FriendsCompletionHandler. The sync then sets each friend's type, user id and wins from the
	/// server's matches.
	/// </summary>
	[HideInInspector] public List<FacebookFriend> facebookFriends = new List<FacebookFriend>();
	/// <summary>
	/// Kept in step with facebookFriends by FriendsCompletionHandler and sent to the server as the
	/// JSON facebookIds field. When it is empty, the sync request asks for no friends.
	/// </summary>
	[HideInInspector] public List<string> facebookIds = new List<string>();
	/// <summary>
	/// Game user ids of Facebook friends the server recognised. It drives HasPlayingFriends and
	/// becomes the id list, plus the current user, for the friends leaderboard.
	/// </summary>
	[HideInInspector] public List<int> playingFriendsUserIds = new List<int>();
	
	/// <summary>
	/// Replaced as a whole by each successful OnStoreItemsFetched. Purchases are resolved to their
	/// definitions by matching guid against product ids here.
	/// </summary>
	[HideInInspector] public List<StoreItemData> storeItemDefinitions = new List<StoreItemData>();
	/// <summary>
	/// Keyed by level database id. GetStoryScoresForLevel replaces the entry for a level with the
	/// latest sorted and user-merged list.
	/// </summary>
	public Dictionary<int, List<StoryScoreData>> storyLevelToScoresListMap = new Dictionary<int, List<StoryScoreData>> ();
	
	/// <summary>
	/// Seconds until the next periodic currency refresh. UpdateCurrency counts it down while
	/// online, and RequestRefreshCurrency and PlanShortRefreshCurrency set it to 300 or 60.
	/// </summary>
	private float timeToRefreshCurrency;

    // the PlayerPrefs section currently loaded for the user's currency
    private string _loadedCurrencySection;

	/// <summary>
	/// Backing field for CurrentUser. Assign through the property, which clears the coin caches and
	/// swaps the PlayerPrefs currency section; the receipt and payload code only reads this field.
	/// </summary>
	[HideInInspector] private GameUser currentUser;
	[HideInInspector] public FacebookUser facebookUser;
	/// <summary>
	/// Existing Facebook account found while a guest is signed in. It waits here during the yes/no
	/// popup until SwitchToFacebookUser adopts it or CancelFacebookUser drops it.
	/// </summary>
	private GameUser pendingUser;

	/// <summary>
	/// friendsReceived and friendsError pass the result of the asynchronous Facebook friends call
	/// back to the polling loop in HandleServerSynchronization.
	/// </summary>
	private bool friendsReceived = false;
    private bool friendsError = false;
    /// <summary>
    /// Starts true and only becomes false when HandleServerSynchronization finishes its currency
    /// step, so every online path in SpendCoins, GiveCoins and the refresh code waits for a full
    /// sync.
    /// </summary>
    private bool isOffline = true;
	
	/// <summary>
	/// handshakeDone and doingHandshake are read by SessionOpenedEvent, which only moves on to
	/// CheckFacebookUser once a handshake has finished and none is running.
	/// </summary>
	[HideInInspector] public bool handshakeDone = false;
	[HideInInspector] public bool doingHandshake = false;

    /// <summary>
    /// The product, receipt and signature of the transaction being checked. They are kept in fields
    /// so ValidateReceipt can be handed to an error popup as an argument-free retry.
    /// </summary>
    private string currentTransactionProduct = string.Empty;
    private string currentReceiptData = string.Empty;
    private string currentReceiptSignature = string.Empty;

	[HideInInspector] public StorePopup activeStorePopup;
	[HideInInspector] public UnibillState storeState;
	/// <summary>
	/// Set once by OnBillerReady. HandleServerSynchronization uses it to ask the server for store
	/// items and then to register them.
	/// </summary>
	[HideInInspector] public bool storeWasInitialized;
	/// <summary>
	/// True when the receipt arrived while a purchase waiting popup was shown. Only such receipts
	/// get the popup back on retry and an error popup when an unknown validation error occurs.
	/// </summary>
	private bool currentTransactionFromPurchase;
	private Popup purchaseWaitingPopup;
	/// <summary>
	/// The "connecting" popup shared by the login and sync steps. Code that may open it checks for
	/// null first, so one popup covers a whole chain of calls.
	/// </summary>
	[HideInInspector] public Popup waitingPopup;
	/// <summary>
	/// Raised by one for each sync attempt. ServerSynchronized drops results whose id is not the
	/// latest, so an older attempt finishing late changes nothing.
	/// </summary>
	private int connectionRequestId;

	/// <summary>
	/// Start sets both flags to false, so only values set after Start count. simulateOffline makes
	/// the request wrappers report WebError_NoConnection, or do nothing when they have no callback,
	/// and makes HasInternetConnection false. simulateLongQueries adds a 5-second wait before each
	/// request.
	/// </summary>
	public bool simulateOffline = false;
	public bool simulateLongQueries = false;
	
	/// <summary>
	/// Runs before any request can be built. The url override keeps the built-in url when the
	/// environment variable is unset, and the token is decrypted here once for the life of the
	/// process.
	/// </summary>
	void Awake()
	{
		minorityServer.url = System.Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? minorityServer.url;
		// AddRequiredHeaders decrypts the token again whenever it does not start with "Token". The
		// value decrypted here is sent as is only if it begins with that prefix.
		minorityServer.token = SimpleAES.Instance.DecryptString(minorityServer.token);
	}
	
	/// <summary>
	/// Reading is plain. Writing swaps the whole per-user currency context, and the backing field
	/// is set first because CurrencySectionName derives from the new user's id.
	/// </summary>
	public GameUser CurrentUser {
		get {
			return currentUser;
		}
		set {
			currentUser = value;

			// invalidate the cache
			_cumulativeCoins = null;
			_currencyReferenceTime = null;
			_extraCoins = null;
			_extraCoinsSpent = null;
			_remainingCoins = null;
			_timeToNextCoin = null;

			// unload previous user section
			if (_loadedCurrencySection != null)
            {
				// Unloads the previous user's currency section before the new one is loaded, so
				// the two users' coin values never sit in memory side by side.
				Minority.SerializeToFile.PlayerPrefs.UnloadSection(_loadedCurrencySection);
				_loadedCurrencySection = null;
			}
	
			if (currentUser != null) {
                // Persists who was signed in, so the next launch's ServerHandshakeDone can choose
                // between guest login, Facebook login or the first-time flow.
                SavedPlayerId = currentUser.id;
                SavedAsGuest = currentUser.profile.isGuest;
                SavedPlayerName = currentUser.NameToDisplay();

                // A guest id is stored both in prefs and in the iOS guest service key.
                // HandleNewGuest checks that key first when it tries to recover a guest.
                if (currentUser.profile.isGuest)
                {
                    // this is useful for when user decides to erase all contents and settings of device
                    SavedGuestId = currentUser.id;
                    iOS.SetGuestServiceKey(currentUser.id.ToString());
                }

                // load the custom section always after the user is loaded, so we can access the user id.
				Minority.SerializeToFile.PlayerPrefs.LoadSection(CurrencySectionName);
				_loadedCurrencySection = CurrencySectionName;
			} else {
				// -1 is the "nobody saved" value that ServerHandshakeDone tests with SavedPlayerId
				// < 0.
				SavedPlayerId = -1;
				SavedAsGuest = false;
				SavedPlayerName = string.Empty;
			}

            // Flushes Unity's PlayerPrefs so the saved identity survives a crash right after a
            // login change.
            PlayerPrefs.Save();
		}
	}
	
	/// <summary>
	/// False for guests and for a user without a profile, even if friends were fetched.
	/// </summary>
	public bool HasFriends()
	{
		return currentUser != null && currentUser.profile != null && !currentUser.profile.isGuest && facebookFriends.Count > 0;
	}
	
	public bool HasPlayingFriends()
	{
		return currentUser != null && currentUser.profile != null && !currentUser.profile.isGuest && playingFriendsUserIds.Count > 0;
	}
	
	/// <summary>
	/// Friends only when at least one Facebook friend is also a game user; otherwise the global
	/// board around the current user.
	/// </summary>
	public StoryLeaderboardType GetDefaultLeaderboardType()
	{
		if(HasPlayingFriends())
			return StoryLeaderboardType.Friends;
		else
			return StoryLeaderboardType.Global;			
	}
	
	/// <summary>
	/// Returns -1 when nothing has been saved. The setter also writes a string copy of the id under
	/// its own key.
	/// </summary>
	public int SavedPlayerId {
		get {
			return PlayerPrefs.GetInt("CurrentPlayerId", -1);
		}
		set {
			PlayerPrefs.SetInt("CurrentPlayerId", value);
			PlayerPrefs.SetString("CurrentPlayerIdString", value.ToString());
		}
	}
	
	/// <summary>
	/// -1 when no guest has been saved. OnGetUserByUserId resets it to -1 when the saved guest has
	/// become a full account or no longer exists.
	/// </summary>
	public int SavedGuestId {
		get {
			return PlayerPrefs.GetInt("CurrentGuestId", -1);
		}
		set {
			PlayerPrefs.SetInt("CurrentGuestId", value);
		}
	}
	
	/// <summary>
	/// Stored as an int, 1 for true and 0 for false, since PlayerPrefs has no bool type. A missing
	/// key reads as false.
	/// </summary>
	public bool SavedAsGuest {
		get {
			return PlayerPrefs.GetInt("CurrentPlayerIsGuest", 0) != 0;
		}
		set {
			PlayerPrefs.SetInt("CurrentPlayerIsGuest", value ? 1 : 0);
		}
	}
	
	public string SavedPlayerName {
		get {
			return PlayerPrefs.GetString("CurrentPlayerName", string.Empty);
		}
		set {
			PlayerPrefs.SetString("CurrentPlayerName", value);
		}
	}
	
	/// <summary>
	/// Stays "Offline" until DoServerHandshake succeeds and fills gameServer.
	/// </summary>
	public string ServerType {
		get {
			if(gameServer != null)
				return gameServer.name;
			else
				return "Offline";
		}
	}
	
	private static GameServer instance = null;
	public static GameServer Instance {
		get { return Util.GetSingleton<GameServer>(ref GameServer.instance); }
	}
	
	/// <summary>
	/// Used by OnGetUserByUsername as the username and as the start of the email it sends when
	/// creating or converting a user.
	/// </summary>
	public static string DeviceName {
		get { return "The Androids"; }
	}

	/// <summary>
	/// Matches known substrings of the Facebook error text. Any other message, including an empty
	/// one, maps to FacebookError_Unknown.
	/// </summary>
	public static RequestErrorDetails GetFacebookErrorDetails(string in_error)
	{
		if(in_error.Contains("User canceled log in") || in_error.Contains("com.facebook.sdk:UserLoginCancelled")) { return RequestErrorDetails.FacebookError_UserLoginCancelled; }
		if(in_error.Contains("com.facebook.sdk:SystemLoginDisallowedWithoutError")) { return RequestErrorDetails.FacebookError_SystemLoginDisallowedWithoutError; }
		return RequestErrorDetails.FacebookError_Unknown;
	}
	
	/// <summary>
	/// Checks substrings in a fixed order and returns the first match, so a message containing two
	/// known tokens maps to the earlier one. For example, "Level.DoesNotExist" gives
	/// ServerError_DoesNotExist.
	/// </summary>
	private static RequestErrorDetails GetServerErrorDetails(string in_error)
	{
		if(in_error.Contains(".DoesNotExist")) 							{ return RequestErrorDetails.ServerError_DoesNotExist; }
		if(in_error.Contains("ChallengeNoResultYet")) 					{ return RequestErrorDetails.ServerError_ChallengeNoResultYet; }
		if(in_error.Contains("ChallengeAlreadyClosed")) 				{ return RequestErrorDetails.ServerError_ChallengeAlreadyClosed; }
		if(in_error.Contains("ChallengeAlreadyDeleted")) 				{ return RequestErrorDetails.ServerError_ChallengeAlreadyDeleted; }
		if(in_error.Contains("ChallengeAlreadyUpdated")) 				{ return RequestErrorDetails.ServerError_ChallengeAlreadyUpdated; }
		if(in_error.Contains("ChallengeAlreadyAccepted")) 				{ return RequestErrorDetails.ServerError_ChallengeAlreadyAccepted; }
		if(in_error.Contains("ChallengeClosedOrDeleted")) 				{ return RequestErrorDetails.ServerError_ChallengeClosedOrDeleted; }
		if(in_error.Contains("InvalidUserIndex")) 						{ return RequestErrorDetails.ServerError_InvalidUserIndex; }
		if(in_error.Contains("ChallengeTurnAlreadyEnded")) 				{ return RequestErrorDetails.ServerError_ChallengeTurnAlreadyEnded; }
		if(in_error.Contains("InvalidChallengeUser")) 					{ return RequestErrorDetails.ServerError_InvalidChallengeUser; }
		if(in_error.Contains("StoryScoreNotImproved")) 					{ return RequestErrorDetails.ServerError_StoryScoreNotImproved; }
		if(in_error.Contains("ReceiptVerificationError")) 				{ return RequestErrorDetails.ServerError_ReceiptVerificationError; }
        if(in_error.Contains("ReceiptAlreadyVerified")) 				{ return RequestErrorDetails.ServerError_ReceiptAlreadyVerified; }
        if(in_error.Contains("InvalidTime")) 							{ return RequestErrorDetails.ServerError_InvalidTime; }
		if(in_error.Contains("VersionMismatch")) 						{ return RequestErrorDetails.ServerError_VersionMismatch; }
        if(in_error.Contains("MaintenanceMode")) 						{ return RequestErrorDetails.ServerError_MaintenanceMode; }
        if (in_error.Contains("UnknownGooglePayload"))                  { return RequestErrorDetails.ServerError_UnknownGooglePayload; }
        if (in_error.Contains("InvalidBundleIdentifier"))               { return RequestErrorDetails.ServerError_InvalidBundleIdentifier; }
        if (in_error.Contains("NoStoryResultYet")) { return RequestErrorDetails.ServerError_NoStoryResultYet; }
        return RequestErrorDetails.ServerError_Unknown;
	}
	
	/// <summary>
	/// Only status 401 gets its own code; every other non-2xx status becomes WebError_Unknown.
	/// </summary>
	private static RequestErrorDetails GetWebErrorDetails(HTTP.Request in_request)
	{
		if(in_request.response.status == 401) { return RequestErrorDetails.WebError_Unauthorized; }
		return RequestErrorDetails.WebError_Unknown;
	}
	
	/// <summary>
	/// Turns a finished request into a T with errorDetails set. The checks run in order: no
	/// network, transport exception, 2xx body, then HTTP error status, and each branch ends by
	/// passing the result to the delegate. The work is synchronous, so a caller's lambda has run by
	/// the time this returns, which the static blocking helpers rely on.
	/// </summary>
	public static void ParseServerResult<T>(HTTP.Request in_request, System.Action<T> in_delegate)
		where T : SimpleRequest, new()
	{
		string fullUrl = in_request.uri.ToString();
		if(in_request.bytes != null)
			fullUrl += "?" + Encoding.Default.GetString(in_request.bytes);
		
		T resultData = new T();
		
		if(!Instance.HasInternetConnection()) {
			// Reachability is checked when the response is parsed. A request that completed but is
			// read after the device lost its network is still reported as no connection.
			resultData.errorDetails = RequestErrorDetails.WebError_NoConnection;
			Debug.LogWarning("No internet connection. (" + fullUrl + ")");
			}
		else if(in_request.exception != null) {
			resultData.errorDetails = RequestErrorDetails.WebError_Exception;
			Debug.LogWarning("HTTP Exception : " + in_request.exception.Message + " (" + fullUrl + ")");
            GameManager.Instance.TrackHTTPException(fullUrl, in_request.exception.Message);
		}
		else if(in_request.response.status >= 200 && in_request.response.status < 300) {
			// Maps the JSON body onto T, keeping every field the server sent. A null mapping is
			// split into an empty body (NoData) and unreadable text (Serialization).
			T parsedData = JsonMapper.ToObject<T>(in_request.response.Text);
			if(parsedData == null) {
				if(in_request.response.Text.Length == 0) {
					resultData.errorDetails = RequestErrorDetails.WebError_NoData;
					Debug.LogWarning("Server Error : Server responded with no data. (" + fullUrl + ")");
					}
				else {
					resultData.errorDetails = RequestErrorDetails.WebError_Serialization;
					Debug.LogWarning("Server Error : Could not parse server response. (" + fullUrl + ") - " + in_request.response.Text);
					}
				}
			else {
				// A parsed body can still report failure through its success flag. Its error
				// string is then mapped to a RequestErrorDetails, and unknown strings are logged
				// in full.
				resultData = parsedData;
				if(!resultData.success) {
					resultData.errorDetails = GetServerErrorDetails(resultData.error);
					if(resultData.errorDetails != RequestErrorDetails.ServerError_Unknown)
						Debug.LogWarning("Server Error : " + resultData.errorDetails.ToString() + " (" + fullUrl + ")");
					else
						Debug.LogWarning("Unknown Server Error : " + resultData.error + " (" + fullUrl + ")");
					}
				else
					resultData.errorDetails = RequestErrorDetails.NoError;
				}
			}
		else {
			// Non-2xx statuses go through GetWebErrorDetails, so a 401 becomes
			// WebError_Unauthorized and anything else WebError_Unknown.
			resultData.errorDetails = GetWebErrorDetails(in_request);
			if(resultData.errorDetails != RequestErrorDetails.NoError)
				Debug.LogWarning("HTTP Error : " + resultData.errorDetails.ToString() + " (" + fullUrl + ")");
			else
				Debug.LogWarning("Unknown HTTP Error : " + in_request.response.status + "(" + fullUrl + ")");
			}
		
		in_delegate(resultData);
	}
	
	/// <summary>
	/// Adds AUTHORIZATION only when the server has a token. GAMEVERSION keeps the first three
	/// dot-separated numeric parts of the bundle version: "1.4.2b" sends "1.4.2", while "1.4" has
	/// only one dot, matches nothing, and no version header is sent.
	/// </summary>
	public static void AddRequiredHeaders(GameServerData in_gameServer, ref HTTP.Request in_request, bool in_includeVersion = true)
	{
		if(in_gameServer.token.Length > 0) {
			string token = in_gameServer.token;
			if(!token.StartsWith("Token"))
				token = SimpleAES.Instance.DecryptString(token);
			in_request.headers.Set("AUTHORIZATION", token);
			}

		if(in_includeVersion && GameManager.Instance.BundleVersion.Length > 0) {
			// Each \d* may be empty, so a version such as "..1" still matches. The trailing [^\d]*
			// only lets the match run on and does not change group 1.
			Match result = Regex.Match(GameManager.Instance.BundleVersion, @"(\d*\.\d*\.\d*)[^\d]*");
			if(result.Success) {
				string strippedVersion = result.Result("$1");
				in_request.headers.Set("GAMEVERSION", strippedVersion);
				}
			}
	}
	
	/// <summary>
	/// Generic POST with retry. The request is rebuilt on each attempt because a sent HTTP.Request
	/// is not reused. With the default settings (3 attempts, host errors only, 1 second delay), a
	/// host-resolution exception gets up to three sends one second apart. HTTP error statuses are
	/// not retried, and only the last request is parsed for the delegate.
	/// </summary>
	private IEnumerator DoServerPostRequest<T>(string in_url, WWWForm in_form, System.Action<T> in_delegate)
		where T : SimpleRequest, new()
	{
		if(simulateLongQueries)
			yield return new WaitForSeconds(5);
		
		if(simulateOffline) {
			if(in_delegate != null) {
				T errorResult = new T();
				errorResult.errorDetails = RequestErrorDetails.WebError_NoConnection;
				in_delegate(errorResult);
				}

			yield break;
			}
		
		int tryCount = 0;
		bool shouldRetry = false;

        HTTP.Request request = null;

        do
        {
            tryCount += 1;

            if(tryCount > 1) {
				Debug.LogWarning("Retrying request in " + ServerRequestRetryDelaySeconds + " seconds because of exception...");
				yield return new WaitForSeconds(ServerRequestRetryDelaySeconds);
				}
				
			// Requires a successful DoServerHandshake first, because gameServer stays null until
			// then and its url prefixes every path passed in.
			request = new HTTP.Request(gameServer.url + in_url, in_form);
            profiler.AddSubdivision(" Create http request: ");
			request.timeout = RequestTimeout;


			AddRequiredHeaders (gameServer, ref request, true);
            profiler.AddSubdivision(" Add Headers: ");

            request.Send();
            profiler.AddSubdivision(" Start http request send: ");

            // Polls once per frame instead of blocking, so the game keeps rendering while the
            // request is in flight.
            while (!request.isDone)
            {
                yield return new WaitForEndOfFrame();
            }
			
			// Cleared before the test so a successful response or a non-host exception ends the
			// loop.
			shouldRetry = false;
			
			// retry if a Exception error
			if(request.exception != null && tryCount < ServerRequestRetryCount) {
				// Example with defaults: the message "Could not resolve host" retries, while a
				// timeout message without "host" stops at once unless
				// SERVER_REQUEST_RETRY_HOST_ONLY is 0.
				if(ServerRequestRetryHostOnly == 0 || request.exception.Message.IndexOf("host", System.StringComparison.OrdinalIgnoreCase) >= 0)
					shouldRetry = true;
				}

		} while(shouldRetry);
		
		if(in_delegate != null) {
			ParseServerResult (request, in_delegate);
		}
    }
	
	/// <summary>
	/// GET twin of the generic POST, with the same simulate flags, retry rule and final parse, but
	/// no profiler subdivisions.
	/// </summary>
	private IEnumerator DoServerGetRequest<T>(string in_url, System.Action<T> in_delegate)
		where T : SimpleRequest, new()
	{
		if(simulateLongQueries)
			yield return new WaitForSeconds(5);
		
		if(simulateOffline) {
			if(in_delegate != null) {
				T errorResult = new T();
				errorResult.errorDetails = RequestErrorDetails.WebError_NoConnection;
				in_delegate(errorResult);
				}
			yield break;
			}
		
		int tryCount = 0;
		bool shouldRetry = false;

        HTTP.Request request = null;

        do
        {
            tryCount += 1;
			
			if(tryCount > 1) {
				Debug.LogWarning("Retrying request in " + ServerRequestRetryDelaySeconds + " seconds because of exception...");
				yield return new WaitForSeconds(ServerRequestRetryDelaySeconds);
				}
				
			request = new HTTP.Request("GET", gameServer.url + in_url);
			request.timeout = RequestTimeout;
			AddRequiredHeaders (gameServer, ref request, true);
			request.Send();

			while(!request.isDone)
				yield return new WaitForEndOfFrame();
			
			shouldRetry = false;
			
			// retry if a Exception error
			if(request.exception != null && tryCount < ServerRequestRetryCount) {
				if(ServerRequestRetryHostOnly == 0 || request.exception.Message.IndexOf("host", System.StringComparison.OrdinalIgnoreCase) >= 0)
					shouldRetry = true;
				}

        } while (shouldRetry);
	
		if(in_delegate != null) {
			ParseServerResult (request, in_delegate);
		}
	}

    /// <summary>
    /// POST with no result. Retries follow the same rule but the final response is discarded; the
    /// push notification senders use it to send and forget.
    /// </summary>
    private IEnumerator DoServerPostRequest(string in_url, WWWForm in_form)
    {
		if(simulateLongQueries)
			yield return new WaitForSeconds(5);
		
		if(simulateOffline)
			yield break;
		
		int tryCount = 0;
		bool shouldRetry = false;

        HTTP.Request request = null;

        do
        {
            tryCount += 1;

            if(tryCount > 1) {
				Debug.LogWarning("Retrying request in " + ServerRequestRetryDelaySeconds + " seconds because of exception...");
				yield return new WaitForSeconds(ServerRequestRetryDelaySeconds);
				}
				
			request = new HTTP.Request(gameServer.url + in_url, in_form);

			request.timeout = RequestTimeout;

			AddRequiredHeaders (gameServer, ref request, true);

            request.Send();

            while (!request.isDone)
            {
                yield return new WaitForEndOfFrame();
            }
			
			shouldRetry = false;
			
			// retry if a Exception error
			if(request.exception != null && tryCount < ServerRequestRetryCount) {
				if(ServerRequestRetryHostOnly == 0 || request.exception.Message.IndexOf("host", System.StringComparison.OrdinalIgnoreCase) >= 0)
					shouldRetry = true;
				}

		} while(shouldRetry);
    }

	/// <summary>
	/// GET with no result, kept in step with the POST version: same retries, response discarded.
	/// </summary>
	private IEnumerator DoServerGetRequest(string in_url)
	{
		if(simulateLongQueries)
			yield return new WaitForSeconds(5);
		
		if(simulateOffline)
			yield break;
		
		int tryCount = 0;
		bool shouldRetry = false;

        HTTP.Request request = null;

        do
        {
            tryCount += 1;

			if(tryCount > 1) {
				Debug.LogWarning("Retrying request in " + ServerRequestRetryDelaySeconds + " seconds because of exception...");
				yield return new WaitForSeconds(ServerRequestRetryDelaySeconds);
				}
				
			request = new HTTP.Request("GET", gameServer.url + in_url);
			request.timeout = RequestTimeout;
			AddRequiredHeaders (gameServer, ref request, true);
			request.Send();

			while (!request.isDone)
				yield return new WaitForEndOfFrame();

			shouldRetry = false;
			
			// retry if a Exception error
			if(request.exception != null && tryCount < ServerRequestRetryCount) {
				if(ServerRequestRetryHostOnly == 0 || request.exception.Message.IndexOf("host", System.StringComparison.OrdinalIgnoreCase) >= 0)
					shouldRetry = true;
				}

        } while (shouldRetry);
	}
	
	/// <summary>
	/// Clears the debug flags, hooks Facebook session events before any login can start, starts the
	/// Facebook SDK only on Android and iPhone, then starts store setup.
	/// </summary>
	void Start()
	{
		simulateOffline = false;
		simulateLongQueries = false;
		
		FacebookManager.sessionOpenedEvent += SessionOpenedEvent;
		FacebookManager.loginFailedEvent += LoginFailedEvent;
		if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
			MinorityFacebook.init(true);
			}
		
		InitializeStore();
	}
	
	/// <summary>
	/// On success it replaces the definitions, registers each guid with Unibiller as a dynamic item
	/// whose purchase type is cast from the server's integer, and asks the store for those
	/// products. On failure the earlier definitions stay in place.
	/// </summary>
	public void OnStoreItemsFetched(StoreItemsRequest in_requestData) {
		if (in_requestData.success) {
			storeItemDefinitions = in_requestData.items;
			
			List<string> productIds = new List<string>();
            foreach(StoreItemData item in storeItemDefinitions) {
				productIds.Add (item.guid);
  				Unibiller.AddDynamicItem(item.guid, (PurchaseType)item.type, string.Empty, string.Empty);
				}
			
			Unibiller.FetchAdditionalProductsList(productIds);
			}
		}
		
	private void OnApplicationQuit()
    {
        Unibiller.PrepareToQuit();
    }

    /// <summary>
    /// Tracks the session state set by GoOnline and GoOffline, not network reachability;
    /// HasInternetConnection reports reachability.
    /// </summary>
    public bool IsOffline() {
		return isOffline;
	}
	
	public bool IsOnline() {
		return !isOffline;
	}

	/// <summary>
	/// Only asks Unity whether any network is reachable, and it does not contact a server.
	/// simulateOffline forces false.
	/// </summary>
	public bool HasInternetConnection() {
		bool hasInternet = false;
		if(!simulateOffline && Application.internetReachability != NetworkReachability.NotReachable)
			hasInternet = true;
		
		return hasInternet;
	}

	public void GoOffline()
	{
		isOffline = true;
	}
	
	public void GoOnline()
	{
		isOffline = false;
	}

	public IEnumerator GetCompletedLevels(int in_user1Id, int in_user2Id, System.Action<LevelsCompletedRequest> in_delegate)
	{
		string url = string.Format("/levels/completed/?user1Id={0}&user2Id={1}", in_user1Id.ToString(), in_user2Id.ToString());
		yield return StartCoroutine(DoServerGetRequest<LevelsCompletedRequest>(url, in_delegate));
	}

	/// <summary>
	/// Time goes to the server as whole milliseconds rounded half up: 12.3456 s gives 12345.6 + 0.5
	/// = 12346.1, which truncates to 12346. The image field is sent empty.
	/// </summary>
	public IEnumerator SendStoryScore(int in_userId, int in_levelId, float in_time, string in_vehicleString, string in_replayString, System.Action<StoryScoreRequest> in_delegate)
	{
        profiler.AddSubdivision(" init SendStoryScore coroutine: ");
		WWWForm form = new WWWForm();
        profiler.AddSubdivision(" new WWWForm: ");
		form.AddField("userId", in_userId);
		form.AddField("levelId", in_levelId);
        form.AddField("time", (int) ((in_time * 1000f) + 0.5f));
		form.AddField("car", in_vehicleString);
		form.AddField("replay", in_replayString);
		form.AddField("image", string.Empty);
        profiler.AddSubdivision(" set www form fields: ");
        yield return StartCoroutine(DoServerPostRequest<StoryScoreRequest>("/storyscore/", form, in_delegate));
	}

	/// <summary>
	/// Same form layout as SendStoryScore, but it carries the pull strength and a caller-supplied
	/// image string in place of time and replay.
	/// </summary>
	public IEnumerator SendStoryLastPull(int in_userId, int in_levelId, int in_strength, string in_vehicleString, string in_imageString, System.Action<StoryScoreRequest> in_delegate)
	{
        profiler.AddSubdivision(" init SendStoryLastPull coroutine: ");
		WWWForm form = new WWWForm();
        profiler.AddSubdivision(" new WWWForm: ");
		form.AddField("userId", in_userId);
		form.AddField("levelId", in_levelId);
		form.AddField("strength", in_strength);
		form.AddField("car", in_vehicleString);
		form.AddField("image", in_imageString);
        profiler.AddSubdivision(" set www form fields: ");
        yield return StartCoroutine(DoServerPostRequest<StoryScoreRequest>("/storylastpull/", form, in_delegate));
	}

	/// <summary>
	/// Fetches one level's leaderboard, then a second request fills in the user records. The
	/// caller's request id comes back unchanged so it can discard stale replies. The delegate gets
	/// a result whose success also turns false when the user lookup fails.
	/// </summary>
	public IEnumerator GetStoryScoresForLevel(int in_requestId, StoryLeaderboardType in_type, int in_levelId, System.Action<int, StoryScoresRequest> in_delegate)
	{
		StoryScoresRequest result = new StoryScoresRequest();
		if(in_type == StoryLeaderboardType.Friends) {
			List<int> userIds = new List<int>(playingFriendsUserIds);
			// The current user's id is added to the friend ids so their own score appears among
			// the friends' scores. CurrentUser must be set.
			userIds.Add(CurrentUser.id);
			string jsonIds = JsonMapper.ToJson(userIds);
			WWWForm form = new WWWForm();
			form.AddField("userIds", jsonIds);
			form.AddField("levelId", in_levelId);
			yield return StartCoroutine(DoServerPostRequest<StoryScoresRequest>("/storyscore/users/level/", form, (x) => 
			{
				result = x; 
			}));
			}
		else {
			string url = "/storyscore/level/around/?userId=" + CurrentUser.id.ToString() + "&levelId=" + in_levelId.ToString() + "&maxResults=" + maxGlobalResults.ToString();
			yield return StartCoroutine(DoServerGetRequest<StoryScoresRequest>(url, (x) => 
			{
				result = x; 
			}));
			}
		
		// load all users as well
		if(result.success && result.storyscores.Count > 0) {
			// Sorts ascending by millisecond time, so the fastest run comes first whatever order
			// the server used.
			result.storyscores.Sort((StoryScoreData x, StoryScoreData y) => 
			{
				return Comparer<int>.Default.Compare(x.time, y.time);
			});

			
			// gather a list of the distinct user ids
			List<int> userIds = new List<int>();
			foreach(StoryScoreData score in result.storyscores) {
                // Converts the server's milliseconds to seconds for display, for example 41200
                // becomes 41.2.
                score.seconds = score.time / 1000f;
				if(!userIds.Contains(score.user))
					userIds.Add(score.user);
				}
			
			// get the users information
			if(userIds.Count > 0) {
				// The distinct ids go as a URL-escaped JSON array such as [3,7], so each player's
				// record is fetched once even with several scores.
				string jsonUsers = JsonMapper.ToJson(userIds);
				string url = "/user/?userIds=" + WWW.EscapeURL(jsonUsers);
				UsersRequest usersResult = null;
				yield return StartCoroutine(DoServerGetRequest<UsersRequest>(url, (x) => 
				{
					usersResult = x;
				}));
				
				// merge the users and scores
				if(usersResult.success) {
					// Expects the users response to contain every requested id. Each score's
					// gameUser is taken from this map by its user id.
					Dictionary<int, GameUser> usersMap = new Dictionary<int, GameUser>();
					foreach(GameUser user in usersResult.users) {
						usersMap.Add(user.id, user);
						}
					
					foreach(StoryScoreData score in result.storyscores) {
						score.gameUser = usersMap[score.user];
						}
					}
				else {
					// failed
					result.success = false;
					}
				}
            // kept once the users are merged: another request for this level may be waiting for its own meanwhile
            if (storyLevelToScoresListMap.ContainsKey(in_levelId))
            {
                // Removing before Add replaces an earlier list for the same level instead of
                // throwing on a duplicate key.
                storyLevelToScoresListMap.Remove(in_levelId);
            }
            storyLevelToScoresListMap.Add(in_levelId, result.storyscores);
			}
		
		// Called once in every case. A failed first request or a failed user lookup arrives as a
		// result with success false.
		in_delegate(in_requestId, result);
	}

	/// <summary>
	/// Two GETs in turn on the same query, the car path first and then the replay path. For
	/// example, level 5 and user 9 give "/storyscore/car/?levelId=5&amp;userId=9". The first
	/// failure ends the coroutine with that error and null data.
	/// </summary>
	public IEnumerator GetStoryReplay(int in_levelId, int in_userId, System.Action<bool, byte[], byte[], RequestErrorDetails> in_delegate)
	{
		string baseUrl = "/storyscore/{0}/?levelId=" + in_levelId.ToString() + "&userId=" + in_userId.ToString();
		
		byte[] carData = null;
		byte[] replayData = null;

		CarRequest carResult = null;
		yield return StartCoroutine(DoServerGetRequest<CarRequest>(string.Format(baseUrl, "car"), (x) => 
		{
			carResult = x;
		}));
		if(!carResult.success) {
			in_delegate(false, null, null, carResult.errorDetails);
			yield break;
			}
		// Both payloads arrive as base64 text and are decoded to raw bytes before being handed on.
		carData = System.Convert.FromBase64String(carResult.carData);
		
		ReplayRequest replayResult = null;
		yield return StartCoroutine(DoServerGetRequest<ReplayRequest>(string.Format(baseUrl, "replay"), (x) => 
		{
			replayResult = x;
		}));
		if(!replayResult.success) {
			in_delegate(false, null, null, replayResult.errorDetails);
			yield break;
			}
		replayData = System.Convert.FromBase64String(replayResult.replayData);

		in_delegate(true, carData, replayData, RequestErrorDetails.NoError);
	}
	
	public IEnumerator StartChallenge(int in_user1Id, int in_user2Id, System.Action<ChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("user1Id", in_user1Id);
		form.AddField("user2Id", in_user2Id);
		yield return StartCoroutine(DoServerPostRequest<ChallengeRequest>("/challenge/start/", form, in_delegate));
	}

    /// <summary>
    /// The opponents go as one JSON array field. automatic is sent as 1 or 0 because the form only
    /// holds strings and ints.
    /// </summary>
    public IEnumerator StartStoryChallenge(int in_user1Id, List<int> in_user2Ids, int in_levelId, int in_objectiveId, bool in_automatic, System.Action<StoryChallengeRequest> in_delegate)
    {
        string jsonUsers = JsonMapper.ToJson(in_user2Ids);
        WWWForm form = new WWWForm();
        form.AddField("user1Id", in_user1Id);
        form.AddField("user2Ids", jsonUsers);
        form.AddField("levelId", in_levelId);
        form.AddField("objectiveId", in_objectiveId);
        form.AddField("automatic", in_automatic ? 1 : 0);
        yield return StartCoroutine(DoServerPostRequest<StoryChallengeRequest>("/story/challenge/start/", form, in_delegate));
    }
	
	/// <summary>
	/// The seed lets the other player rebuild the same level variation.
	/// </summary>
	public IEnumerator UpdateChallenge(int in_challengeId, int in_objectiveId, int in_levelId, int in_levelVariationSeed, System.Action<ChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challengeId);
		form.AddField("objectiveId", in_objectiveId);
		form.AddField("levelId", in_levelId);
		form.AddField("seed", in_levelVariationSeed);
		yield return StartCoroutine(DoServerPostRequest<ChallengeRequest>("/challenge/update/", form, in_delegate));
	}
	
	public IEnumerator AcceptChallenge(int in_challengeId, int in_challengeTurn, System.Action<ChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challengeId);
		form.AddField("challengeTurn", in_challengeTurn);
		yield return StartCoroutine(DoServerPostRequest<ChallengeRequest>("/challenge/accept/", form, in_delegate));
	}
	
	/// <summary>
	/// Sends the local player's index and all four closed and deleted flags as the client currently
	/// sees them.
	/// </summary>
	public IEnumerator CloseChallenge(OnlineChallenge in_challenge, int in_reward, System.Action<CloseChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challenge.data.id);
		form.AddField("userIndex", in_challenge.GetLocalPlayerIndex());
		form.AddField("reward", in_reward);
		form.AddField("user1Closed", in_challenge.data.user1Closed ? 1 : 0);
		form.AddField("user2Closed", in_challenge.data.user2Closed ? 1 : 0);
		form.AddField("user1Deleted", in_challenge.data.user1Deleted ? 1 : 0);
		form.AddField("user2Deleted", in_challenge.data.user2Deleted ? 1 : 0);
		yield return StartCoroutine(DoServerPostRequest<CloseChallengeRequest>("/challenge/close/", form, in_delegate));
	}

	/// <summary>
	/// Stores the same retry counter that CostForTry reads, so each stored retry raises the next
	/// try's cost.
	/// </summary>
	public IEnumerator SetChallengeRetryCounter(int in_challengeId, int in_retryCounter, System.Action<SimpleRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challengeId);
		form.AddField("retryCounter", in_retryCounter);
		yield return StartCoroutine(DoServerPostRequest<SimpleRequest>("/challenge/retry_counter/", form, in_delegate));
	}

	/// <summary>
	/// Score and time are formatted to three decimals, so 12.3456 is sent as "12.346". The
	/// screenshot field is sent empty.
	/// </summary>
	public IEnumerator SendChallengeResult(int in_challengeId, int in_challengeTurn, int in_userIndex, OnlineChallengeResult in_result, VehicleData in_data, string in_replayData, System.Action<ChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challengeId);
		form.AddField("challengeTurn", in_challengeTurn);
		form.AddField("userIndex", in_userIndex);
		form.AddField("score", in_result.score.ToString("0.000"));
		form.AddField("time", in_result.time.ToString("0.000"));
		form.AddField("objectiveCleared", in_result.objectiveCleared ? 1 : 0);
		form.AddField("carData", in_data.ToBase64String());
		form.AddField("replayData", in_replayData);
		form.AddField("screenshotData", string.Empty);
		yield return StartCoroutine(DoServerPostRequest<ChallengeRequest>("/challenge/result/", form, in_delegate));
	}
	
	/// <summary>
	/// Same two-step car-then-replay fetch as GetStoryReplay, addressed by challenge and player
	/// index.
	/// </summary>
	public IEnumerator GetChallengeReplay(int in_challengeId, int in_userIndex, System.Action<bool, byte[], byte[], RequestErrorDetails> in_delegate)
	{
		string baseUrl = "/challenge/{0}/?challengeId=" + in_challengeId.ToString() + "&userIndex=" + in_userIndex.ToString();
		
		byte[] carData = null;
		byte[] replayData = null;

		CarRequest carResult = null;
		yield return StartCoroutine(DoServerGetRequest<CarRequest>(string.Format(baseUrl, "car"), (x) => 
		{
			carResult = x;
		}));
		if(!carResult.success) {
			in_delegate(false, null, null, carResult.errorDetails);
			yield break;
			}
		carData = System.Convert.FromBase64String(carResult.carData);
		
		ReplayRequest replayResult = null;
		yield return StartCoroutine(DoServerGetRequest<ReplayRequest>(string.Format(baseUrl, "replay"), (x) => 
		{
			replayResult = x;
		}));
		if(!replayResult.success) {
			in_delegate(false, null, null, replayResult.errorDetails);
			yield break;
			}
		replayData = System.Convert.FromBase64String(replayResult.replayData);

		in_delegate(true, carData, replayData, RequestErrorDetails.NoError);
	}

	public IEnumerator EndChallengeTurn(int in_challengeId, int in_challengeTurn, System.Action<ChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challengeId);
		form.AddField("challengeTurn", in_challengeTurn);
		yield return StartCoroutine(DoServerPostRequest<ChallengeRequest>("/challenge/end_turn/", form, in_delegate));
	}

	/// <summary>
	/// The request id comes back unchanged so the caller can ignore a superseded list.
	/// </summary>
	public IEnumerator GetChallengesForUser(int in_requestId, int in_userId, System.Action<int, ChallengesRequest> in_delegate)
	
		{
		string url = "/user/challenges/?userId=" + in_userId.ToString();
		ChallengesRequest result = null;
		yield return StartCoroutine(DoServerGetRequest<ChallengesRequest>(url, (x) => 
		{
			result = x;
		}));
		
		in_delegate(in_requestId, result);
		}

    /// <summary>
    /// Loads both players' turn results, index 0 into resultUser1 and then index 1 into
    /// resultUser2. ServerError_ChallengeNoResultYet only means that player has not played: the
    /// slot is set to null and loading goes on. Any other error stops with failure, and an earlier
    /// slot may already have been written.
    /// </summary>
    public IEnumerator PopulateChallengeResults(int in_requestId, OnlineChallenge inout_challenge, System.Action<int, bool, RequestErrorDetails> in_delegate)
    {
		string baseUrl = "/challenge/result/?challengeId=" + inout_challenge.data.id.ToString() + "&userIndex=";

		ChallengeResultRequest result = null;
		
		// first result
		yield return StartCoroutine(DoServerGetRequest<ChallengeResultRequest>(baseUrl + "0", (x) => 
		{
			result = x;
		}));
		if(result.success) {
			inout_challenge.resultUser1 = result.turn;				
			} else {
			inout_challenge.resultUser1 = null;
			if(result.errorDetails != RequestErrorDetails.ServerError_ChallengeNoResultYet) {
				in_delegate(in_requestId, false, result.errorDetails);
				yield break;
				}
			}
		
		// second result
		yield return StartCoroutine(DoServerGetRequest<ChallengeResultRequest>(baseUrl + "1", (x) => 
		{
			result = x;
		}));
		if(result.success) {
			inout_challenge.resultUser2 = result.turn;
			} else {
			inout_challenge.resultUser2 = null;
			if(result.errorDetails != RequestErrorDetails.ServerError_ChallengeNoResultYet) {
				in_delegate(in_requestId, false, result.errorDetails);
				yield break;
				}
			}
		
		in_delegate(in_requestId, true, RequestErrorDetails.NoError);
    }
    
	public IEnumerator DeleteChallenge(int in_challengeId, int in_userIndex, System.Action<ChallengeRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("challengeId", in_challengeId);
		form.AddField("userIndex", in_userIndex);
		yield return StartCoroutine(DoServerPostRequest<ChallengeRequest>("/challenge/delete/", form, in_delegate));
	}

	/// <summary>
	/// Static guard against overlapping refreshes. A call made while one is in flight does not send
	/// a second GET and passes its default-constructed ParametersRequest to the delegate at once.
	/// </summary>
	static bool updatingParameters = false;
	public IEnumerator UpdateParameters(System.Action<ParametersRequest> in_delegate)
	{		
		ParametersRequest parameters = new ParametersRequest();
		
		if (!updatingParameters) {
			updatingParameters = true;
			
			yield return StartCoroutine(DoServerGetRequest<ParametersRequest>("/settings/", (x) => 
			{
				parameters = x;
			}));

			if(parameters.success) {
				// Writes each server setting into the shared "PlayerPrefs" section that the config
				// getters below read, so new values apply on their next read.
				foreach(KeyValuePair<string, int> parameter in parameters.settings) {
					Minority.SerializeToFile.PlayerPrefs.SetInt(parameter.Key, parameter.Value, "PlayerPrefs");
					}
				}
			updatingParameters = false;
			}
		if(in_delegate != null)
			in_delegate(parameters);
	}


	
	/// <summary>
	/// All config getters read the shared "PlayerPrefs" section filled by UpdateParameters and
	/// HandleServerSynchronization, and fall back to the defaults above until the server has sent a
	/// key.
	/// </summary>
	public int MaximumCoins
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("MAXIMUM_COINS", defaultMaximumCoins, "PlayerPrefs");
		}
	}
	
	public int SecondsPerCoin
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("SECONDS_PER_COIN", defaultSecondsPerCoin, "PlayerPrefs");
		}
	}

    public int CoinsPerChallenge
    {
        get
        {
            return Minority.SerializeToFile.PlayerPrefs.GetInt("COINS_PER_CHALLENGE", defaultCoinsPerChallenge, "PlayerPrefs");
        }
    }

    // story-specific config
    public int CoinsPerStory
    {
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("COINS_PER_STORY", defaultCoinsPerStory, "PlayerPrefs");
		}
	}
    /// <summary>
    /// Falls back to defaultMaximumCoins, 100, until the server sends SKIP_LEVEL_COST.
    /// </summary>
    public int CoinsPerSkip
    {
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("SKIP_LEVEL_COST", defaultMaximumCoins, "PlayerPrefs");
		}
	}
    public int CoinsPerRandomize
    {
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("COINS_PER_RANDOMIZE", defaultCoinsPerRandomize, "PlayerPrefs");
		}
	}
	
	// challenge-specific config
	private int BaseRewardForLoser
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("REWARD_FOR_LOSER", defaultRewardForLoser, "PlayerPrefs");
		}
	}
	
	private int BaseRewardForWinner
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("REWARD_FOR_WINNER", defaultRewardForWinner, "PlayerPrefs");
		}
	}
	
	private int BaseLoserRewardPerTurn
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("LOSER_REWARD_PER_TURN", defaultLoserRewardPerTurnPlayed, "PlayerPrefs");
		}
	}
	
	private int BaseWinnerRewardPerTurn
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("WINNER_REWARD_PER_TURN", defaultWinnerRewardPerTurnPlayed, "PlayerPrefs");
		}
	}
	
	/// <summary>
	/// The per-try costs fall back to 1 coin each; see CostForTry for how the challenge increment
	/// adds up.
	/// </summary>
	private int CoinsPerStoryPull
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("COINS_PER_STORY_PULL", 1, "PlayerPrefs");
		}
	}

	private int CoinsPerChallengePull
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("COINS_PER_CHALLENGE_PULL", 1, "PlayerPrefs");
		}
	}
	
	private int CoinsIncrementPerChallengePull
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("COINS_INCREMENT_PER_CHALLENGE_PULL", 1, "PlayerPrefs");
		}
	}
	
	public bool TrackStoryPulls 
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("TRACK_STORY_PULLS", 0, "PlayerPrefs") != 0;
			}
		}
	
	public int LevelsForChallengeModeUnlocked 
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("LEVELS_FOR_CHALLENGE_MODE_UNLOCKED", 3, "PlayerPrefs");
			}
		}
	
	/// <summary>
	/// Counts attempts including the first. The default 3 allows two retries, and a value of 1 or
	/// less disables retrying.
	/// </summary>
	public static int ServerRequestRetryCount 
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("SERVER_REQUEST_RETRY_COUNT", 3, "PlayerPrefs");
			}
		}
	
	/// <summary>
	/// With the default 1, only exceptions whose message contains "host", in any case, are retried;
	/// 0 retries any transport exception.
	/// </summary>
	public static int ServerRequestRetryHostOnly 
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("SERVER_REQUEST_RETRY_HOST_ONLY", 1, "PlayerPrefs");
			}
		}
	
	/// <summary>
	/// Whole seconds. Coroutines wait this long with WaitForSeconds, while GetGameServerDescription
	/// blocks its thread for this value times 1000 milliseconds.
	/// </summary>
	public static int ServerRequestRetryDelaySeconds 
	{
		get {
			return Minority.SerializeToFile.PlayerPrefs.GetInt("SERVER_REQUEST_RETRY_DELAY_SECONDS", 1, "PlayerPrefs");
			}
		}

	/// <summary>
	/// The delegate gets the user id back with the result so callers can tell replies for different
	/// users apart.
	/// </summary>
	public IEnumerator RegisterDeviceToken(int in_userId, string in_deviceName, string in_deviceToken, System.Action<int, PushedDeviceTokenRequest> in_delegate) 
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("name", in_deviceName);
		form.AddField("token", in_deviceToken);
		
		PushedDeviceTokenRequest result = new PushedDeviceTokenRequest();
		yield return StartCoroutine(DoServerPostRequest<PushedDeviceTokenRequest>("/user/token/", form, (x) =>
		{
			result = x; 
		}));
		
		in_delegate(in_userId, result);
	}
	
	/// <summary>
	/// Like RegisterDeviceToken, it echoes the user id, but it posts a registration id to its own
	/// endpoint.
	/// </summary>
	public IEnumerator GCMRegisterId(int in_userId, string in_name, string in_registrationId, System.Action<int, SimpleRequest> in_delegate) 
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("name", in_name);
		form.AddField("registrationId", in_registrationId);
		
		SimpleRequest result = new SimpleRequest();
		yield return StartCoroutine(DoServerPostRequest<SimpleRequest>("/user/gcm/register/", form, (x) =>
		{
			result = x; 
		}));
		
		in_delegate(in_userId, result);
	}
	
	public IEnumerator GCMUnregisterId(int in_userId, string in_registrationId, System.Action<SimpleRequest> in_delegate) 
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("registrationId", in_registrationId);
		yield return StartCoroutine(DoServerPostRequest<SimpleRequest>("/user/gcm/unregister/", form, in_delegate));
	}
		
	// returns the PlayerPrefs section name where the user's currency is saved
	// this allow the developer to add multiple users to the game and share the same device yet have separate currency
	private string CurrencySectionName {
		// Each user's coins live in their own section, for example "Currency_42". With no user
		// signed in the values fall back to the shared "PlayerPrefs" section.
		get {
			return currentUser != null ? "Currency_" + currentUser.id : "PlayerPrefs";
		}
	}
	
	// backend variables
	private int? _remainingCoins;
	/// <summary>
	/// These nullable fields, with _remainingCoins, cache values from the currency section. Null
	/// means "read from the section on next access"; the CurrentUser setter sets them all back to
	/// null.
	/// </summary>
	private int? _extraCoins;
	private int? _cumulativeCoins;
	private int? _extraCoinsSpent;
	private float? _timeToNextCoin;
	private float? _currencyReferenceTime;
	
	// proxies for backend variables
	public int remainingCoins
	{
		// A section with no stored value yields MaximumCoins, so a user without saved currency
		// starts full. The setter writes the cache and the section but does not save it to disk.
		get {
			if (_remainingCoins == null)
				_remainingCoins = Minority.SerializeToFile.PlayerPrefs.GetInt("RemainingCoins", MaximumCoins, CurrencySectionName);
			return (int)_remainingCoins;
		}
		private set {
			_remainingCoins = value;
			Minority.SerializeToFile.PlayerPrefs.SetInt("RemainingCoins", value, CurrencySectionName);
		}
	}

	/// <summary>
	/// Defaults to 0. Offline spending in SpendCoins takes coins from this balance before
	/// remainingCoins.
	/// </summary>
	public int extraCoins
	{
		get {
			if (_extraCoins == null)
				_extraCoins = Minority.SerializeToFile.PlayerPrefs.GetInt("ExtraCoins", 0, CurrencySectionName);
			return (int)_extraCoins;
		}
		private set {
			_extraCoins = value;
			Minority.SerializeToFile.PlayerPrefs.SetInt("ExtraCoins", value, CurrencySectionName);
		}
	}
	
	public int cumulativeCoins
	{
		get {
			if (_cumulativeCoins == null) 
				_cumulativeCoins = Minority.SerializeToFile.PlayerPrefs.GetInt("CumulativeCoins", 0, CurrencySectionName);
			return (int)_cumulativeCoins;
		}
		private set {
			_cumulativeCoins = value;
			Minority.SerializeToFile.PlayerPrefs.SetInt("CumulativeCoins", value, CurrencySectionName);
		}
	}

    /// <summary>
    /// Sum of both balances; for example, 40 remaining plus 15 extra gives 55 available.
    /// </summary>
    public int availableCoins
    {
        get
        {
            return this.remainingCoins + this.extraCoins;
        }
    }

	/// <summary>
	/// Extra coins spent while offline. HandleServerSynchronization reports the total to the
	/// server, then sets it back to 0 once the server's currency is applied.
	/// </summary>
	private int extraCoinsSpent
	{
		get {
			if (_extraCoinsSpent == null)
				_extraCoinsSpent = Minority.SerializeToFile.PlayerPrefs.GetInt("ExtraCoinsSpent", 0, CurrencySectionName);
			return (int)_extraCoinsSpent;
		}
		set {
			_extraCoinsSpent = value;
			Minority.SerializeToFile.PlayerPrefs.SetInt("ExtraCoinsSpent", value, CurrencySectionName);
		}
	}
	
	// helper functions to work with the backend variables
	public bool HasMissingCoins()
	{
		// Compares the combined balance with the cap, so extra coins count toward being full.
		return availableCoins < MaximumCoins;
	}

	/// <summary>
	/// Seconds left until the next free coin. UpdateCurrency counts it down while coins are
	/// missing, and server results overwrite it.
	/// </summary>
	public float timeToNextCoin
	{
		get {
			if (_timeToNextCoin == null)
				_timeToNextCoin = Minority.SerializeToFile.PlayerPrefs.GetFloat("TimeToNextCoin", 0f, CurrencySectionName);
			return (float)_timeToNextCoin;
		}
		private set {
			_timeToNextCoin = value;
			Minority.SerializeToFile.PlayerPrefs.SetFloat("TimeToNextCoin", value, CurrencySectionName);
		}
	}

	// the answer to the question: "how many seconds until the player has all the coins he can have?"
	public float GetTimeToFullCoins()
	{
		// Example: cap 100, 97 available, 300 s to the next coin and 900 s per coin. After the
		// next coin two more are needed, so the result is 300 + 2 × 900 = 2100 seconds.
		if (availableCoins >= MaximumCoins) {
			return 0f;
			}
			
		int numCoinstoGive = MaximumCoins - availableCoins - 1;
		return timeToNextCoin + (numCoinstoGive * SecondsPerCoin);
	}

	/// <summary>
	/// Reference time supplied by the server. It is stored with the balances and sent back in each
	/// synchronization form.
	/// </summary>
	public float currencyReferenceTime
	{
		get {
			if (_currencyReferenceTime == null)
				_currencyReferenceTime = Minority.SerializeToFile.PlayerPrefs.GetFloat("CurrencyReferenceTime", 0f, CurrencySectionName);
			return (float)_currencyReferenceTime;
		}
		private set {
			_currencyReferenceTime = value;
			Minority.SerializeToFile.PlayerPrefs.SetFloat("CurrencyReferenceTime", value, CurrencySectionName);
		}
	}

    public IEnumerator GetUsersByUserIds(List<int> in_userIds, System.Action<UsersRequest> in_delegate)
    {
        string jsonUsers = JsonMapper.ToJson(in_userIds);
        string url = "/user/?userIds=" + WWW.EscapeURL(jsonUsers);
        yield return StartCoroutine(DoServerGetRequest<UsersRequest>(url, in_delegate));
    }
	
	/// <summary>
	/// CheckFacebookUser passes the Facebook id as the username, so the name and email fields come
	/// from the Facebook profile.
	/// </summary>
	public IEnumerator GetUserByFacebookId(string in_facebookId, string in_firstName, string in_lastName, string in_username, string in_email, System.Action<UserRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("facebookId", in_facebookId);
		form.AddField("firstName", in_firstName);
		form.AddField("lastName", in_lastName);
		form.AddField("username", in_username);
		form.AddField("email", in_email);
		yield return StartCoroutine(DoServerPostRequest<UserRequest>("/user/facebook/", form, in_delegate));
	}
	
	public IEnumerator GetUsersByFacebookId(List<string> in_facebookIds, System.Action<UsersRequest> in_delegate) 
	{
		string jsonIds = JsonMapper.ToJson(in_facebookIds);
		WWWForm form = new WWWForm();
		form.AddField("facebookIds", jsonIds);
		yield return StartCoroutine(DoServerPostRequest<UsersRequest>("/users/facebook/", form, in_delegate));
	}
	
	public IEnumerator GetUserByUsername(string in_username, System.Action<UserRequest> in_delegate)
	{
		string url = "/user/username/?username=" + WWW.EscapeURL(in_username);
		yield return StartCoroutine(DoServerGetRequest<UserRequest>(url, in_delegate));
	}
	
	public IEnumerator GetUserByUserId(int in_userId, System.Action<UserRequest> in_delegate)
	{
		string url = "/user/id/?userId=" + in_userId.ToString();
		yield return StartCoroutine(DoServerGetRequest<UserRequest>(url, in_delegate));
	}
	
	/// <summary>
	/// Excludes the current user, sent as a one-element JSON array, so a player is not matched
	/// against themselves.
	/// </summary>
	public IEnumerator GetRandomUser(System.Action<UsersRequest> in_delegate)
	{
		List<int> exludeIds = new List<int>(new int[] { CurrentUser.id });
		string jsonUsers = JsonMapper.ToJson(exludeIds);
		string url = "/user/random/?excludeIds=" + WWW.EscapeURL(jsonUsers);
		yield return StartCoroutine(DoServerGetRequest<UsersRequest>(url, in_delegate));
	}
	
	public IEnumerator GetUserStats(int in_userId, System.Action<UserStatsRequest> in_delegate)
	{
		string url = "/user/stats/?userId=" + in_userId.ToString();
		yield return StartCoroutine(DoServerGetRequest<UserStatsRequest>(url, in_delegate));
	}
	
	/// <summary>
	/// Overload for callers that do not need the result; it passes a callback that does nothing.
	/// </summary>
	public IEnumerator IncrementUserStat(int in_userId, UserStat in_userStat)
	{
		return IncrementUserStat(in_userId, in_userStat, delegate(StatRequest in_result) { });
	}
	
	public IEnumerator IncrementUserStat(int in_userId, UserStat in_userStat, System.Action<StatRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		// The stat is sent by its enum member name, so renaming a UserStat member changes the name
		// the server receives.
		form.AddField("statName", in_userStat.ToString());
		yield return StartCoroutine(DoServerPostRequest<StatRequest>("/user/stat/increment/", form, in_delegate));
	}
	
	/// <summary>
	/// Send and forget through the callback-less POST; the bundle identifier travels with the
	/// request.
	/// </summary>
	public IEnumerator SendPushNotification(List<int> in_userIds, string in_text)
	{
		string jsonUsers = JsonMapper.ToJson(in_userIds);
		WWWForm form = new WWWForm();
		form.AddField("userIds", jsonUsers);
		form.AddField("text", in_text);
		form.AddField("bundleId", GameManager.Instance.BundleIdentifier);
		yield return StartCoroutine(DoServerPostRequest("/push/", form));
	}
	
	/// <summary>
	/// Sends a localization key and JSON-encoded arguments in place of text.
	/// </summary>
	public IEnumerator SendLocalizedPushNotification(List<int> in_userIds, string in_locKey, List<string> in_locArgs)
	{
		string jsonUsers = JsonMapper.ToJson(in_userIds);
		string jsonArgs = JsonMapper.ToJson(in_locArgs);
		WWWForm form = new WWWForm();
		form.AddField("userIds", jsonUsers);
		form.AddField("loc_key", in_locKey);
		form.AddField("loc_args", jsonArgs);
		form.AddField("bundleId", GameManager.Instance.BundleIdentifier);
		yield return StartCoroutine(DoServerPostRequest("/push/localized/", form));
	}

    public IEnumerator CreateUser(string in_facebookId, string in_firstName, string in_lastName, string in_username, string in_email, System.Action<UserRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("facebookId", in_facebookId);
		form.AddField("firstName", in_firstName);
		form.AddField("lastName", in_lastName);
		form.AddField("username", in_username);
		form.AddField("email", in_email);
		yield return StartCoroutine(DoServerPostRequest<UserRequest>("/user/create/", form, in_delegate));
	}

    public IEnumerator DeleteGuest(int in_guestId, System.Action<SimpleRequest> in_delegate)
    {
        WWWForm form = new WWWForm();
        form.AddField("guestId", in_guestId);
        yield return StartCoroutine(DoServerPostRequest<SimpleRequest>("/user/delete/guest/", form, in_delegate));
    }

    /// <summary>
    /// Sends the guest id together with the new identity, so a guest account can gain a Facebook
    /// login in place of a new account being created.
    /// </summary>
    public IEnumerator ConvertGuest(int in_guestId, string in_facebookId, string in_firstName, string in_lastName, string in_username, string in_email, System.Action<UserRequest> in_delegate)
    {
        WWWForm form = new WWWForm();
        form.AddField("guestId", in_guestId);
        form.AddField("facebookId", in_facebookId);
        form.AddField("firstName", in_firstName);
        form.AddField("lastName", in_lastName);
        form.AddField("username", in_username);
        form.AddField("email", in_email);
        yield return StartCoroutine(DoServerPostRequest<UserRequest>("/user/convert/guest/", form, in_delegate));
    }
	
	/// <summary>
	/// The form is empty but still makes the request a POST.
	/// </summary>
	public IEnumerator CreateGuestUser(System.Action<UserRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		yield return StartCoroutine(DoServerPostRequest<UserRequest>("/user/create/guest/", form, in_delegate));
	}
	
	public IEnumerator SynchronizeCurrency(int in_userId, int in_currency, int in_extraCoinsSpent, int in_cumulativeCurrency, float in_referenceTime, System.Action<CurrencyRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("currency", in_currency);
		form.AddField("extraCurrencySpent", in_extraCoinsSpent);
		form.AddField("cumulativeCurrency", in_cumulativeCurrency);
		form.AddField("refTime", in_referenceTime.ToString());
		yield return StartCoroutine(DoServerPostRequest<CurrencyRequest>("/user/currency/synchronize/", form, in_delegate));
	}
    
	public IEnumerator SynchronizeStoreItems(System.Action<StoreItemsRequest> in_delegate)
	{
		string url = "/store/items/";
		yield return StartCoroutine(DoServerGetRequest<StoreItemsRequest>(url, in_delegate));
    }

	public IEnumerator RefreshCurrency(int in_userId, System.Action<CurrencyRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		yield return StartCoroutine(DoServerPostRequest<CurrencyRequest>("/user/currency/refresh/", form, in_delegate));
	}
	
	/// <summary>
	/// challengeId is the current challenge's id in challenge mode and -1 otherwise, so the request
	/// always carries the field.
	/// </summary>
	public IEnumerator SpendCurrency(int in_userId, int in_currencyToSpend, bool in_noFail, System.Action<SpendCurrencyRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("currency", in_currencyToSpend);
		form.AddField("noFail", in_noFail ? 1 : 0);
		if(GameManager.Instance.gameType == GameType.Challenge && GameManager.Instance.currentChallenge != null)
			form.AddField("challengeId", GameManager.Instance.currentChallenge.data.id);
		else
			form.AddField("challengeId", -1);
		yield return StartCoroutine(DoServerPostRequest<SpendCurrencyRequest>("/user/currency/spend/", form, in_delegate));
	}

    /// <summary>
    /// iOS path of receipt validation, called by ValidateReceipt; the Android path is
    /// ValidateGoogleData.
    /// </summary>
    public IEnumerator SubmitReceipt(int in_userId, string in_storeItemId, string in_receiptData, System.Action<VerifyReceiptRequest> in_delegate)
    {
        Debug.Log("Submitting receipt : " + in_receiptData);
        WWWForm form = new WWWForm();
        form.AddField("userId", in_userId);
		form.AddField("storeItemId", in_storeItemId);
        form.AddField("receipt", in_receiptData);
        yield return StartCoroutine(DoServerPostRequest<VerifyReceiptRequest>("/user/receipt/apple/", form, in_delegate));
    }

    /// <summary>
    /// Fetches the developer payload that OnPayloadRequestReceived passes to Unibiller when it
    /// starts a purchase.
    /// </summary>
    public IEnumerator GetGooglePayload(int in_userId, System.Action<GooglePayloadRequest> in_delegate)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", in_userId);
        yield return StartCoroutine(DoServerPostRequest<GooglePayloadRequest>("/user/google/payload/", form, in_delegate));
    }

    public IEnumerator ValidateGoogleData(int in_userId, string in_signedData, string in_signature, System.Action<VerifyReceiptRequest> in_delegate)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", in_userId);
		form.AddField("signedData", in_signedData);
        form.AddField("signature", in_signature);
		form.AddField("bundleId", GameManager.Instance.BundleIdentifier);
        yield return StartCoroutine(DoServerPostRequest<VerifyReceiptRequest>("/user/google/verify/", form, in_delegate));
    }

    public IEnumerator GiveCurrency(int in_userId, int in_coinsToGive, System.Action<CurrencyRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("currency", in_coinsToGive);
		yield return StartCoroutine(DoServerPostRequest<CurrencyRequest>("/user/currency/give/", form, in_delegate));
	}

    /// <summary>
    /// Returns an empty string on every platform except Android. On Android it asks the current
    /// activity for the wifi system service through JNI and reads the MAC address from its
    /// connection info.
    /// </summary>
    public static string GetMacAddress()
    {
        if (Application.platform != RuntimePlatform.Android)
        {
            return string.Empty;
        }
        AndroidJavaObject wifiManager = null;
        // The using blocks dispose the Java references to the player class and the activity as
        // soon as the wifi service has been obtained.
        using (var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        using (var context = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
        {
            wifiManager = context.Call<AndroidJavaObject>("getSystemService", "wifi");
        }
        if(wifiManager != null) {
            using (wifiManager)
            using (var connectionInfo = wifiManager.Call<AndroidJavaObject>("getConnectionInfo"))
            {
                return connectionInfo.Call<string>("getMacAddress");
            }
        }
        return string.Empty;
    }

	
	/// <summary>
	/// Like the generic GET, but it targets the discovery backend instead of gameServer, so it can
	/// run before any handshake. The query carries the escaped bundle version, the bundle id and
	/// the device's MAC address, which is empty off Android.
	/// </summary>
	public IEnumerator GetGameServerFromBackend(System.Action<GameServerRequest> in_delegate)
	{
		if(simulateLongQueries)
			yield return new WaitForSeconds(5);
		
		if(simulateOffline) {
			if(in_delegate != null) {
				GameServerRequest errorResult = new GameServerRequest();
				errorResult.errorDetails = RequestErrorDetails.WebError_NoConnection;
				in_delegate(errorResult);
				}
			yield break;
			}
		
		string url = "/game/server/?version=" + WWW.EscapeURL(GameManager.Instance.BundleVersion) + "&bundleId=" + WWW.EscapeURL(GameManager.Instance.BundleIdentifier) + "&macAddress=" + GetMacAddress();
		int tryCount = 0;
		bool shouldRetry = false;

        HTTP.Request request = null;

        do
        {
            tryCount += 1;

            if(tryCount > 1) {
				Debug.LogWarning("Retrying request in 1 second because of exception...");
				yield return new WaitForSeconds(ServerRequestRetryDelaySeconds);
				}
				
			request = new HTTP.Request("GET", minorityServer.url + url);
			request.timeout = RequestTimeout;
			AddRequiredHeaders(minorityServer, ref request, true);
			request.Send();

			while(!request.isDone)
				yield return new WaitForEndOfFrame();
			
			shouldRetry = false;
			
			// retry if a Exception error
			if(request.exception != null && tryCount < ServerRequestRetryCount) {
				if(ServerRequestRetryHostOnly == 0 || request.exception.Message.IndexOf("host", System.StringComparison.OrdinalIgnoreCase) >= 0)
					shouldRetry = true;
			}

        } while(shouldRetry);
		
		GameServerRequest result = new GameServerRequest();
		// ParseServerResult runs the lambda before it returns, so result is filled when the
		// delegate is called on the next line.
		ParseServerResult<GameServerRequest>(request, (x) => {
			result = x;
		});
		in_delegate(result);
	}
	
	/// <summary>
	/// Blocking counterpart of GetGameServerFromBackend for a server chosen by name. It sleeps the
	/// calling thread between retries and polls every 15 ms until the request finishes. It returns
	/// the server description, or null after logging an error.
	/// </summary>
	public static GameServerData GetGameServerDescription(string in_serverName)
	{
		int tryCount = 0;
		bool shouldRetry = false;

        HTTP.Request request = null;

        do
        {
            tryCount += 1;

            if(tryCount > 1) {
				Debug.LogWarning("Retrying request in 1 second because of exception...");
				System.Threading.Thread.Sleep(ServerRequestRetryDelaySeconds * 1000);
				}
				
			request = new HTTP.Request("GET", minorityServer.url + "/game/server/name/?name=" + in_serverName);
			request.timeout = RequestTimeout;
			AddRequiredHeaders(minorityServer, ref request, true);
			request.Send();

			while(!request.isDone) {
				System.Threading.Thread.Sleep(15);
				}
			
			shouldRetry = false;
			
			// retry if a Exception error
			if(request.exception != null && tryCount < ServerRequestRetryCount) {
				if(ServerRequestRetryHostOnly == 0 || request.exception.Message.IndexOf("host", System.StringComparison.OrdinalIgnoreCase) >= 0)
					shouldRetry = true;
			}

        } while(shouldRetry);
		
		GameServerRequest result = new GameServerRequest();
		ParseServerResult<GameServerRequest>(request, (x) => {
			result = x;
		});
		
		if(result.success) {
			return (GameServerData)result.gameServer.Clone();
			}
		else {
			Debug.LogError("Could not get information for server " + in_serverName + "!");
			return null;
			}
	}
	
	// NOTE : ONLY USE THIS FOR ONE-TIME INSTALLATION OR INTER-ENVIRONMENT SYNCHRONIZATION!!!!
	public static void UpdateLevelsAndObjectivesOnExternalServers(LevelsManager in_levelsManager)
	{
		// Pushes locally assigned ids to three named servers in turn. Each call fetches its own
		// server description and stops on its own, so one server being missing or failing only
		// ends that server's run.
		UpdateLevelsAndObjectivesOnExternalServer(in_levelsManager, "TAVP_QA");
		UpdateLevelsAndObjectivesOnExternalServer(in_levelsManager, "TAVP_Stage");
		UpdateLevelsAndObjectivesOnExternalServer(in_levelsManager, "TAVP_Live");
	}
	
	/// <summary>
	/// Matches local levels and objectives to server records by title, reusing the existing ids. It
	/// creates the missing ones with new ids counting up from the highest existing id plus one, and
	/// writes those ids into the local data.
	/// </summary>
	public static void UpdateLevelsAndObjectivesOnServer(string in_serverName, LevelsManager in_levelsManager)
	{
		// NOTE : ONLY USE THIS FOR ONE-TIME INSTALLATION!!!!
		GameServerData tempServer = GetGameServerDescription(in_serverName);
		if(tempServer == null) {
			return;
			}

		// reset language to make sure we have access to all strings
		Localization.instance.currentLanguage = "French";
		// Leaves English as the current language for the string lookups that follow.
		Localization.instance.currentLanguage = "English";

		// Starts at 1 so no created record gets id 0; the external update treats 0 as "no database
		// id yet".
		int highestLevelId = 1;
		int highestObjectiveId = 1;

		// get the highest level id
		LevelsRequest levelsRequest = null;
		HTTP.Request levelsHttpRequest = new HTTP.Request("GET", tempServer.url + "/levels/");
		AddRequiredHeaders(tempServer, ref levelsHttpRequest, false);
		levelsHttpRequest.Send();
		while(!levelsHttpRequest.isDone)
			Thread.Sleep(15);
		ParseServerResult<LevelsRequest>(levelsHttpRequest, (x) => 
		{
			levelsRequest = x;
		});
		if(levelsRequest.success) {
			foreach(LevelObjectiveData level in levelsRequest.levels) {
				// Ends at one past the largest existing id. For example, server levels 1, 4 and 7
				// give 8, so two missing levels get 8 and 9.
				if(level.id >= highestLevelId)
					highestLevelId = level.id + 1;
				}
			}
		
		// get the highest objective id
		ObjectivesRequest objectivesRequest = null;
		HTTP.Request objectivesHttpRequest = new HTTP.Request("GET", tempServer.url + "/objectives/");
		AddRequiredHeaders(tempServer, ref objectivesHttpRequest, false);
		objectivesHttpRequest.Send();
		while(!objectivesHttpRequest.isDone)
			Thread.Sleep(15);
		ParseServerResult<ObjectivesRequest>(objectivesHttpRequest, (x) => 
		{
			objectivesRequest = x;
		});
		foreach(LevelObjectiveData objective in objectivesRequest.objectives) {
			if(objective.id >= highestObjectiveId)
				highestObjectiveId = objective.id + 1;
			}
		
		
		// create missing levels
		foreach(ChapterData chapter in in_levelsManager.chapters) {
			foreach(LevelData level in chapter.levels) {
				bool levelFoundOnServer = false;
				// check of the level exists
				foreach(LevelObjectiveData levelOnServer in levelsRequest.levels) {
					// Matched by level name against the server title. If several server records
					// share a title, the last one seen sets the id.
					if(levelOnServer.title == level.levelName) {
						level.levelDatabaseId = levelOnServer.id;
						levelFoundOnServer = true;
						}
					}
				
				// it does not; create it
				if(!levelFoundOnServer) {
					WWWForm levelForm = new WWWForm();
					levelForm.AddField("levelId", highestLevelId);
					levelForm.AddField("title", level.levelName);
					levelForm.AddField("subtitle", chapter.chapterName);
					string strLocalized = LevelsManager.Instance.LocalizedLevelName(level.levelName);
					levelForm.AddField("description", strLocalized);
					
					HTTP.Request levelHttpRequest = new HTTP.Request(tempServer.url + "/level/", levelForm);
					AddRequiredHeaders(tempServer, ref levelHttpRequest, false);
					levelHttpRequest.Send();
					while(!levelHttpRequest.isDone)
						Thread.Sleep(15);
					
					// The new id is written locally once the request completes, and the counter
					// moves on so the next missing level gets the following id.
					level.levelDatabaseId = highestLevelId;
					Debug.Log ("Assigned new id " + highestLevelId + " to level " + level.levelName);
					highestLevelId++;
					}
				}
			}
		
		// create missing objectives
		foreach(ObjectiveData objective in in_levelsManager.objectives) {
			// The objective's server title is its ObjectiveTypes member name, cast from the stored
			// integer.
			string objectiveName = ((ObjectiveTypes)objective.objectiveType).ToString();
			// check if the objective exists
			bool objectiveFoundOnServer = false;
			foreach(LevelObjectiveData objectiveOnServer in objectivesRequest.objectives) {
				if(objectiveOnServer.title == objectiveName) {
					objective.objectiveDatabaseId = objectiveOnServer.id;
					objectiveFoundOnServer = true;
					}
				}
			
			// it does not; create it
			if(!objectiveFoundOnServer) {
				// Subtitle and description come from localization keys built from that name, for
				// example "ObjectiveTitle_" plus the type name.
				string objectiveSubtitle = Localization.instance.Get("ObjectiveTitle_" + objectiveName);
				string objectiveResultLocalized = Localization.instance.Get("ObjectiveResult_" + objectiveName);
				WWWForm objectiveForm = new WWWForm();
				objectiveForm.AddField("objectiveId", highestObjectiveId);
				objectiveForm.AddField("title", objectiveName);
				objectiveForm.AddField("subtitle", objectiveSubtitle);
				objectiveForm.AddField("description", objectiveResultLocalized);
				
				HTTP.Request objectiveHttpRequest = new HTTP.Request(tempServer.url + "/objective/", objectiveForm);
				AddRequiredHeaders(tempServer, ref objectiveHttpRequest, false);
				objectiveHttpRequest.Send();
				while(!objectiveHttpRequest.isDone)
					Thread.Sleep(15);
				
				objective.objectiveDatabaseId = highestObjectiveId;
				Debug.Log ("Assigned new id " + highestObjectiveId + " to objective " + objectiveName);
				highestObjectiveId++;
				}
			}
	}
	
	/// <summary>
	/// Sends every level and objective that already has a database id to the named server,
	/// overwriting its title, subtitle and description. The first failed response ends the whole
	/// run, objectives included.
	/// </summary>
	public static void UpdateLevelsAndObjectivesOnExternalServer(LevelsManager in_levelsManager, string in_serverName)
	{
		GameServerData tempServer = GetGameServerDescription(in_serverName);
		if(tempServer == null) {
			// fail silently when editing. in play mode, this function SHOULD NOT be called
			return;
			}

		// reset language to make sure we have access to all strings
		Localization.instance.currentLanguage = "French";
		Localization.instance.currentLanguage = "English";

		// send the levels that already have a database id
		foreach(ChapterData chapter in in_levelsManager.chapters) {
			foreach(LevelData level in chapter.levels) {
				// Id 0 means the item was never assigned a database id, so there is nothing to
				// update on the server.
				if(level.levelDatabaseId != 0) {
					WWWForm levelForm = new WWWForm();
					levelForm.AddField("levelId", level.levelDatabaseId);
					levelForm.AddField("title", level.levelName);
					levelForm.AddField("subtitle", chapter.chapterName);
					string strLocalized = LevelsManager.Instance.LocalizedLevelName(level.levelName);
					levelForm.AddField("description", strLocalized);
					
					HTTP.Request levelHttpRequest = new HTTP.Request(tempServer.url + "/level/", levelForm);
					AddRequiredHeaders(tempServer, ref levelHttpRequest, false);
					levelHttpRequest.Send();
					while(!levelHttpRequest.isDone)
						Thread.Sleep(15);
					
					LevelRequest levelResult = new LevelRequest();
					ParseServerResult<LevelRequest>(levelHttpRequest, (x) => 
					{
						levelResult = x;
					});
					
					if(!levelResult.success)
						return;
					}
				}
			}
		
		// send the objectives that already have a database id
		foreach(ObjectiveData objective in in_levelsManager.objectives) {
			string objectiveName = ((ObjectiveTypes)objective.objectiveType).ToString();
			if(objective.objectiveDatabaseId != 0) {
				string objectiveSubtitle = Localization.instance.Get("ObjectiveTitle_" + objectiveName);
				string objectiveResultLocalized = Localization.instance.Get("ObjectiveResult_" + objectiveName);
				WWWForm objectiveForm = new WWWForm();
				objectiveForm.AddField("objectiveId", objective.objectiveDatabaseId);
				objectiveForm.AddField("title", objectiveName);
				objectiveForm.AddField("subtitle", objectiveSubtitle);
				objectiveForm.AddField("description", objectiveResultLocalized);
				
				HTTP.Request objectiveHttpRequest = new HTTP.Request(tempServer.url + "/objective/", objectiveForm);
				AddRequiredHeaders(tempServer, ref objectiveHttpRequest, false);
				objectiveHttpRequest.Send();
				while(!objectiveHttpRequest.isDone)
					Thread.Sleep(15);
				
				ObjectiveRequest objectiveResult = new ObjectiveRequest();
				ParseServerResult<ObjectiveRequest>(objectiveHttpRequest, (x) => 
				{
					objectiveResult = x;
				});
				
				if(!objectiveResult.success)
					return;
				}
			}
	}
    
    /// <summary>
    /// Cost of one attempt: 0 until the initial flow is completed, then a flat story cost or a
    /// challenge cost that grows with the retries. With defaults 1 and 1, a challenge with
    /// retryCounter 3 costs 1 + 3 × 1 = 4 coins.
    /// </summary>
    public int CostForTry ()
    {
		if (!LevelsManager.Instance.InitialFlowCompleted())
			return 0;

        if (GameManager.Instance.gameType == GameType.Challenge) {
            // In challenge mode GameManager.currentChallenge must be set, since its retry counter
            // is read.
            return CoinsPerChallengePull + GameManager.Instance.currentChallenge.data.retryCounter * CoinsIncrementPerChallengePull;
            }

        return CoinsPerStoryPull;				
    }
	
	// for testing purposes only
	public void LogCurrency()
	{
		Debug.Log("remainingCoins : " + remainingCoins);
		Debug.Log("extraCoins : " + extraCoins);
		Debug.Log("cumulativeCoins : " + cumulativeCoins);
		Debug.Log("availableCoins : " + availableCoins);
		Debug.Log("currencyReferenceTime : " + currencyReferenceTime);
		Debug.Log("timeToNextCoin : " + timeToNextCoin);
		Debug.Log("extraCoinsSpent : " + extraCoinsSpent);
	}

	/// <summary>
	/// The server's values replace the local balances, reference time and coin timer, and the
	/// section is saved to disk. SpendCoins passes its SpendCurrencyRequest here directly.
	/// extraCoinsSpent is not touched.
	/// </summary>
	public void ApplyServerCurrencyResult(CurrencyRequest in_result)
	{
		remainingCoins = in_result.serverCurrency;
		extraCoins = in_result.extraCurrency;
		cumulativeCoins = in_result.cumulativeCurrency;
		currencyReferenceTime = in_result.serverCurrencyRefTime;
		timeToNextCoin = in_result.timeToNextCurrency;

        // save to disk
        Minority.SerializeToFile.PlayerPrefs.SaveSection(CurrencySectionName);
	}

	/// <summary>
	/// Enters offline state and marks a handshake as running, then asks the discovery backend for
	/// this build's server. handshakeDone becomes true whether or not that worked, but gameServer
	/// only changes on success, so a failed handshake keeps any earlier server.
	/// </summary>
	public IEnumerator DoServerHandshake(System.Action<bool> in_delegate)
	{
		doingHandshake = true;
		handshakeDone = false;
		GoOffline();

		GameServerRequest result = new GameServerRequest();
		yield return StartCoroutine(Instance.GetGameServerFromBackend((x) => 
		{
			result = x;
		}));

		doingHandshake = false;
		handshakeDone = true;
		
		if(result.success) {
			gameServer = (GameServerData)result.gameServer.Clone();
			in_delegate(true);
			}
		else {
			in_delegate(false);
			}
	}

	private enum HssSteps
	{
		Reset,
		Mixpanel,
		FacebookFriendFetch,
		MergedRequests,
		NUM_HSS_STEPS
	}
	
	/// <summary>
	/// Full sync after a user is chosen; gameServer and CurrentUser must both be set. It fetches
	/// Facebook friends for non-guests, sends one bulk request, then applies stats, analytics,
	/// store items, friend matches, settings, scores and currency in that order. The first failing
	/// step reports through the delegate and ends the coroutine. Only a complete run calls
	/// GoOnline.
	/// </summary>
	public IEnumerator HandleServerSynchronization(int in_requestId, System.Action<int, bool, RequestErrorDetails> in_delegate)
	{
		// Analytics ids are the server prefix followed by the user id; for example, prefix "x" and
		// user 42 give "x42".
		TapjoyPlugin.SetUserID(gameServer.prefix + CurrentUser.id.ToString());
		FlurryPlugin.SetUserID(gameServer.prefix + CurrentUser.id.ToString());
		FlurryPlugin.EnableTestAds(gameServer.testAds);

		// New lists replace the old ones, so nothing from a previous user or sync remains, while
		// code still holding the old lists keeps seeing their old contents.
		facebookFriends = new List<FacebookFriend>();
		facebookIds = new List<string>();
		playingFriendsUserIds = new List<int>();
		
		// get Facebook friends
		if(!GameServer.Instance.CurrentUser.profile.isGuest) {
			friendsReceived = false;
			friendsError = false;
			// FriendsCompletionHandler sets friendsReceived, and this loop waits for it frame by
			// frame before the friend ids are sent.
			Facebook.instance.getFriends(FriendsCompletionHandler);
			while(!friendsReceived) {
				yield return new WaitForEndOfFrame();
				}
			if(friendsError) {
				in_delegate(in_requestId, false, RequestErrorDetails.FacebookError_Unknown);
				yield break;
				}
			}
		
		ServerSynchronizationRequest result = new ServerSynchronizationRequest();
		// Local balances, offline extra spending and the reference time go up with the request, so
		// the server can reconcile them before replying.
		yield return StartCoroutine(ServerSynchronization(CurrentUser.id, storeWasInitialized, facebookIds, remainingCoins, extraCoinsSpent, cumulativeCoins, currencyReferenceTime, (x) => {
			result = x;
		}));

		if(!result.success) {
			in_delegate(in_requestId, false, result.errorDetails);
			yield break;
			}
		
		// Each part of the bulk reply has its own success flag. ParseServerResult only maps the
		// top-level error, so each part's error string is mapped here before it is reported.
		if(!result.stats.success) {
			result.stats.errorDetails = GetServerErrorDetails(result.stats.error);
			in_delegate(in_requestId, false, result.stats.errorDetails);
			yield break;
			}
		
		// Mixpanel
		if(GameManager.Instance.IsMixpanelAllowed()) {
			Mixpanel.Token = gameServer.mixpanelToken;
			Mixpanel.DistinctID = CurrentUser.id.ToString();
			Mixpanel.SuperProperties["mp_name_tag"] = CurrentUser.FullNameToDisplay();
			Mixpanel.SuperProperties["user_id"] = CurrentUser.id;
			Mixpanel.SuperProperties["facebook_connected"] = CurrentUser.profile.isGuest ? 0 : 1;
			
			GameManager.Instance.SendMixpanelPeopleProperties(result.stats);
			GameManager.Instance.TrackLaunchApp(result.stats);
			}

        // initialize store
		if(storeWasInitialized) {
			// Store items were requested only when the store was initialized, because syncStore
			// was sent as 1 only then, so only in that case is result.store applied.
			Unibiller.refreshOwnedProducts();
			OnStoreItemsFetched(result.store);
			}
		
		// match the Facebook friends with the game users
		if(facebookFriends.Count > 0) {
			// The friends part is checked only when friends were fetched. A failure here ends the
			// sync with a Facebook error code.
			if(result.friends.success) {
				for(int i = 0; i < result.friends.users.Count; i++) {
					// challengesWon is a list matched to users by index as received, so it is
					// copied onto each user before the sort below changes the order.
					result.friends.users[i].challengesWon = result.friends.challengesWon[i];
				}
				
				result.friends.users.Sort((GameUser x, GameUser y) => 
				{
					return string.Compare(x.NameToDisplay(), y.NameToDisplay());
				});
			
				foreach(FacebookFriend friend in facebookFriends) {
					// Friends start out marked as playing in FriendsCompletionHandler; this loop
					// keeps that type only for those with a matching game account and sets the
					// rest to non-playing.
					GameUser correspondingGameUser = result.friends.users.Find(x => x.facebookId == friend.facebookId);
					if(correspondingGameUser != null) {
						playingFriendsUserIds.Add(correspondingGameUser.id);
						friend.userId = correspondingGameUser.id;
						friend.friendType = FacebookFriend.FriendType.PlayingFriend;
						friend.wins = correspondingGameUser.challengesWon;
					} else {
						friend.friendType = FacebookFriend.FriendType.NonPlayingFriend;
					}
				}
			} else {
				in_delegate(in_requestId, false, RequestErrorDetails.FacebookError_Unknown);
				yield break;
			}
		}
		
		// read settings
		if(!result.settings.success) {
			result.settings.errorDetails = GetServerErrorDetails(result.settings.error);
			in_delegate(in_requestId, false, result.settings.errorDetails);
			yield break;
			}
		// Server settings are stored in the shared section before the score and currency steps, so
		// the config getters read the new values from here on.
		foreach(KeyValuePair<string, int> setting in result.settings.settings) {
			Minority.SerializeToFile.PlayerPrefs.SetInt(setting.Key, setting.Value, "PlayerPrefs");
			}
		
		// Clears the dirty flag on every level before the merge below decides which local times to
		// send.
		foreach(LevelData level in LevelsManager.Instance.levels)
			GameManager.Instance.SetBestTimeDirty(level.levelName, false);
		
		// update story scores
		if(result.scores.success) {
			
			// Keeps the first server score seen for each level id and ignores later duplicates.
			Dictionary<int, StoryScoreData> mergedScores = new Dictionary<int, StoryScoreData>();
			foreach(StoryScoreData score in result.scores.storyscores) {
				score.seconds = score.time / 1000f;
				if(!mergedScores.ContainsKey(score.level))
					mergedScores.Add(score.level, score);
				}
			
			// update local scores and mark scores to be sent to server
			List<string> scoreLevelsToBeSentToServer = new List<string>();
			foreach(LevelData level in LevelsManager.Instance.levels) {
				int levelId = level.levelDatabaseId;
				float localBestTime = GameManager.Instance.GetBestTimeForLevel(level.levelName);
				bool userPlayedSavedLevel = localBestTime>0;
				bool scoreForLevelExists = mergedScores.ContainsKey(levelId);

				// The server time wins when the level was never played locally or the server is
				// faster. For example, server 41.2 s against local 43.0 s sets the local best to
				// 41.2 and clears the local best data.
				if (scoreForLevelExists) {
					if (!userPlayedSavedLevel || mergedScores[levelId].seconds < localBestTime) {
						GameManager.Instance.SetBestTimeForLevel(level.levelName, mergedScores[levelId].seconds);
						GameManager.Instance.ClearBestDataForLevel(level.levelName);
					}
				}
							
				if(userPlayedSavedLevel) {
						// A local time is sent when the server has none or the local time is
						// faster, for example local 39.5 s against server 41.2 s. Equal times are
						// neither adopted nor sent.
						if(!scoreForLevelExists || localBestTime < mergedScores[levelId].seconds) {	// condition for sending score to server
							scoreLevelsToBeSentToServer.Add(level.levelName);
							}
					}
				}

			// send scores to be validated
			int totalOfflineScores = scoreLevelsToBeSentToServer.Count;
			if(totalOfflineScores > 0) {
				// loop to sync offline scores - generalized to multiple offline scores
				for(int i = 0; i < totalOfflineScores; ++i) {	
					// waitingPopup must exist here; TryHandleServerSynchronization opens it before
					// starting this coroutine. The localized text receives the 1-based position
					// and the total, such as 2 and 3.
					string localizedWaitingText = Localization.instance.Get("Popup_SendingOfflineScore");
					localizedWaitingText = string.Format(localizedWaitingText, (i+1).ToString(), totalOfflineScores.ToString());
					waitingPopup.SetBodyText(localizedWaitingText);
					
					StoryScoreRequest bestResult = new StoryScoreRequest();
					yield return StartCoroutine(GameManager.Instance.SendDirtyScoreToServer(scoreLevelsToBeSentToServer[i], (x) => {
						bestResult = x;
						}));	
						
					// Scores are sent one at a time, and the first failure stops the rest and the
					// sync.
					if(!bestResult.success) {
						in_delegate(in_requestId, false, bestResult.errorDetails);
						yield break;	
						}
					}
				waitingPopup.SetBodyText(Localization.instance.Get("Popup_Connecting"));
			}
			} else {
			result.scores.errorDetails = GetServerErrorDetails(result.scores.error);
			in_delegate(in_requestId, false, result.scores.errorDetails);
			yield break;
			}


        // update currency
        if (result.currency.success)
        {
			// The server has now counted the offline extra spending. Clearing it before
			// ApplyServerCurrencyResult means the save made there writes the cleared value as
			// well.
			extraCoinsSpent = 0;
            ApplyServerCurrencyResult(result.currency);
            // The only place the session goes online, after every earlier step succeeded.
            GoOnline();
			in_delegate(in_requestId, true, RequestErrorDetails.NoError);
        }
        else
        {
			// A failed currency step leaves the session offline, even though scores and settings
			// were already applied.
			result.currency.errorDetails = GetServerErrorDetails(result.currency.error);
			in_delegate(in_requestId, false, result.currency.errorDetails);
		}
		
		// We save late, to make sure we don't have holes
		Minority.SerializeToFile.PlayerPrefs.Save();
	}

	/// <summary>
	/// Builds the bulk sync form. Friends are requested only when there are ids, which are sent as
	/// a JSON array such as ["a","b"]. The reference time is sent as text.
	/// </summary>
	private IEnumerator ServerSynchronization(int in_userId, bool in_syncStore, List<string> in_friends, int in_currency, int in_extraCoinsSpent, int in_cumulativeCurrency, float in_referenceTime, System.Action<ServerSynchronizationRequest> in_delegate)
	{
		WWWForm form = new WWWForm();
		form.AddField("userId", in_userId);
		form.AddField("syncStore", in_syncStore ? 1 : 0);
		if(in_friends.Count > 0) {
			form.AddField("syncFriends", 1);
			string jsonIds = JsonMapper.ToJson(in_friends);
			form.AddField("facebookIds", jsonIds);
			} else {
			form.AddField("syncFriends", 0);
			}
		form.AddField("currency", in_currency);
		form.AddField("extraCurrencySpent", in_extraCoinsSpent);
		form.AddField("cumulativeCurrency", in_cumulativeCurrency);
		form.AddField("refTime", in_referenceTime.ToString());
		yield return StartCoroutine(DoServerPostRequest<ServerSynchronizationRequest>("/server/synchronization/", form, in_delegate));
	}
	
	/// <summary>
	/// Facebook callback for getFriends. friendsReceived is set first so the waiting loop ends even
	/// on error. Each entry's id, names and first and last name are read from the "data" array, and
	/// the friends are sorted by full name. New friends start marked as playing with user id 0 and
	/// 0 wins until the sync matches them.
	/// </summary>
	private void FriendsCompletionHandler(string error, object result)
	{
		friendsReceived = true;
		if(error != null) {
			friendsError = true;
			Debug.LogError(error);
			return;
			}
		friendsError = false;

		Hashtable resultHash = result as Hashtable;
		ArrayList friends = resultHash["data"] as ArrayList;
		for(int i = 0; i < friends.Count; i++) {
			Hashtable friendHash = friends[i] as Hashtable;
			string facebookId = friendHash["id"] as string;
			string fullName = friendHash["name"].ToString();
			string firstName = friendHash["first_name"].ToString();
			string lastName = friendHash["last_name"].ToString();
			
			facebookIds.Add(facebookId);
			facebookFriends.Add(new FacebookFriend(0, facebookId, fullName, firstName, lastName, FacebookFriend.FriendType.PlayingFriend, 0));
			}
		
		facebookFriends.Sort((x, y) => string.Compare(x.name, y.name));
	}
	
	/// <summary>
	/// Spends coins through the server when online and from local balances when offline, reporting
	/// the outcome to in_delegate. Online, a refused spend opens the store; on errors, noFail
	/// callers are still told it succeeded, except when the challenge is closed or deleted.
	/// Offline, the spend goes ahead if noFail is set or enough coins are available.
	/// </summary>
	public IEnumerator SpendCoins(int in_coinAmount, bool in_noFail, string in_reason, System.Action<bool> in_delegate = null, System.Action in_retryDelegate = null)
	{
		if(in_delegate == null)
			in_delegate = delegate(bool in_success) {};
		if(IsOnline()) {
			SpendCurrencyRequest result = new SpendCurrencyRequest();
			yield return StartCoroutine(SpendCurrency(CurrentUser.id, in_coinAmount, in_noFail, (x) => 
			{
				result = x;
			}));
			
			// check result
			if(result.success) {
				ApplyServerCurrencyResult(result);
				// The server decides through currencySpent. A false value is reported as failure,
				// tracked with the reason, and followed by the store popup.
				in_delegate(result.currencySpent);

                if (!result.currencySpent)
                {
                    GameManager.Instance.TrackNoMoreCoinsPopup(in_coinAmount, in_reason);
                    PopupManager.instance.InsertStorePopup();
                }
			} else {
				// an error occured, show error popup
				// except if the challenge already closed, just fail silently
				if(result.errorDetails == RequestErrorDetails.ServerError_ChallengeClosedOrDeleted) {
					in_delegate(false);
					GameManager.Instance.HandleServerError(result.errorDetails, null, null, true);
					} else {
	                // not enough funds?
	                if (in_noFail) {
	                    in_delegate(true);
						} else {
	                    in_delegate(false);

	                    GameManager.Instance.HandleServerError(result.errorDetails, in_retryDelegate, null, true);
						}
					}
				}

			} else { // offline mode
			// do not increase availability timer, because is dependent on last online timer
			if (in_noFail || in_coinAmount <= availableCoins) {
				// Starts the refill timer when this spend drops a full balance below the cap; for
				// example, with 100 of 100 coins, spending 5 sets timeToNextCoin to
				// SecondsPerCoin.
				if (availableCoins >= MaximumCoins && availableCoins - in_coinAmount < MaximumCoins) {
					timeToNextCoin = SecondsPerCoin;
				}

            // first subtract extra coins, then remaining coins
            int extraCoinsToSpend = Mathf.Min(extraCoins, in_coinAmount);
            if (extraCoinsToSpend > 0)
            {
                extraCoinsSpent += extraCoinsToSpend;
                extraCoins -= extraCoinsToSpend;
                in_coinAmount -= extraCoinsToSpend;
            }
            if (in_coinAmount > 0) // if extraCoinsToSpend < in_coinAmount
            {
                remainingCoins = Mathf.Max(0, remainingCoins - in_coinAmount);
            }
				
				in_delegate(true);
				} else {
				PopupManager.instance.InsertOkPopup (Localization.instance.Get("Popup_OfflineNoCoins"), Localization.instance.Get("Popup_OfflineNoCoinsTitle"), null);
				in_delegate (false); 
				}
			}
	}

    /// <summary>
    /// Credits a store item's coin value through the server. Offline it reports failure at once
    /// without a request.
    /// </summary>
    public IEnumerator GiveCoins(StoreItemData in_storeItem, System.Action<bool, StoreItemData> in_delegate)
	{
		if(IsOnline()) {
			CurrencyRequest result = new CurrencyRequest();
			yield return StartCoroutine(GiveCurrency(CurrentUser.id, in_storeItem.consumableValue,(x) => 
			{
				result = x;
			}));
			
			// check result
			if(result.success) {
				ApplyServerCurrencyResult(result);
				in_delegate(true, in_storeItem);					
				}
				else {
				// an error occured, show error popup
				in_delegate(false, in_storeItem);
				}
			}
		else {
			in_delegate(false, in_storeItem);
			}
		}
	
	/// <summary>
	/// On failure an error popup offers RequestRefreshCurrency as its retry, but only when no
	/// error-priority popup is already shown, so repeated failures do not stack popups.
	/// </summary>
	public void CurrencyRefreshed(CurrencyRequest in_result)
	{
		if(in_result.success) {
			ApplyServerCurrencyResult(in_result);
			}
		else {
			if(!PopupManager.instance.PopupWithPriorityExists(Popup.PopupPriorities.Error)) {
                // an error occured, show error popup
                GameManager.Instance.HandleServerError(in_result.errorDetails, RequestRefreshCurrency, null, true);
				}
			}
	}

	/// <summary>
	/// Sets a refresh 60 seconds away, even if the current timer was longer.
	/// </summary>
	public void PlanShortRefreshCurrency()
	{
		timeToRefreshCurrency = shortRefreshCurrencyDelay;
	}
	
	/// <summary>
	/// Does nothing while an error popup is up. Otherwise it moves the next refresh: an expired
	/// timer gets 300 s, one under 60 s is raised to 60 s, and one at 60 s or more stays. For
	/// example, -0.2 becomes 300, 20 becomes 60 and 120 stays 120. The request itself is sent only
	/// when online.
	/// </summary>
	public void RequestRefreshCurrency()
	{
		if(PopupManager.instance.PopupWithPriorityExists(Popup.PopupPriorities.Error)) {
			return;
			}
		
		if(timeToRefreshCurrency <= 0) {
			timeToRefreshCurrency = longRefreshCurrencyDelay;
			}
		else if(timeToRefreshCurrency < shortRefreshCurrencyDelay) {
			timeToRefreshCurrency = shortRefreshCurrencyDelay;
			}
		
		if(IsOnline())
			StartCoroutine(RefreshCurrency(CurrentUser.id, CurrencyRefreshed));
	}

	/// <summary>
	/// Advances the real-time delta, then, while online, counts down both timers. It asks for a
	/// refresh right away when the free-coin timer has run out with coins missing, and otherwise
	/// when the periodic timer has expired.
	/// </summary>
	public void UpdateCurrency()
	{
		UpdateRealTimeDelta();
		if(IsOnline()) {
            // Update Timer for coin refresh
            if (timeToRefreshCurrency >= 0)
            {
                // Counts down only while the value is not negative, so an expired timer stops
                // until RequestRefreshCurrency sets it again.
                timeToRefreshCurrency -= realTimeDelta;
            }

            // Update Timer for free coins
            if (availableCoins < MaximumCoins && timeToNextCoin > 0)
            {
                timeToNextCoin -= realTimeDelta;
            }

            // check if we should get an update from server
            if (availableCoins < MaximumCoins && timeToNextCoin <= 0) {
                // we know we may have gotten +1 gratis coins, refresh immediately
                RequestRefreshCurrency();
            } else if (timeToRefreshCurrency <= 0) {
                RequestRefreshCurrency();
                }
			}
	}
	
	/// <summary>
	/// Needs a "unibillInventory" resource; without it the whole GameObject is deactivated and
	/// store setup stops. Handlers are attached before Initialise so no store event is missed.
	/// </summary>
	public void InitializeStore()
	{
		if(Resources.Load ("unibillInventory") == null) {
            Debug.LogError("You must define your purchasable inventory within the inventory editor!");
            gameObject.SetActive(false);
			return;
			}
		
		Unibiller.onBillerReady += OnBillerReady;
		Unibiller.onTransactionsRestored += OnTransactionsRestored;
		Unibiller.onPurchaseCancelled += OnPurchaseCancelled;
		Unibiller.onPurchaseComplete += OnPurchased;
		Unibiller.onReceiveReceipt += OnReceiveReceipt;
		Unibiller.onPurchaseFailed += OnPurchaseFailed;
		
		Unibiller.Initialise();
	}
	
	/// <summary>
	/// Only the first ready event counts. Store items are fetched at once when online; otherwise
	/// they arrive with the next synchronization, since the sync request asks for the store once it
	/// is initialized.
	/// </summary>
	private void OnBillerReady(UnibillState in_billerState)
	{
		if(!storeWasInitialized) {
			storeState = in_billerState;
			storeWasInitialized = true;
			if (IsOnline()) {
				StartCoroutine(SynchronizeStoreItems(OnStoreItemsFetched));
				}
			}
	}

	/// <summary>
	/// Keeps the receipt in fields before validation so a retry from an error popup can resend it.
	/// It notes whether a purchase popup was open to tell purchases started in this session apart
	/// from other receipts.
	/// </summary>
	private void OnReceiveReceipt(string in_productId, int in_receiptLength, string in_receiptData, string in_receiptSignature = "")
	{
		currentTransactionProduct = in_productId;
        currentReceiptData = in_receiptData;
        currentReceiptSignature = in_receiptSignature;
        currentTransactionFromPurchase = (purchaseWaitingPopup != null);
        ValidateReceipt();
	}

    /// <summary>
    /// Opens the waiting popup again on a retry of a purchase started in this session, then sends
    /// the receipt to the iOS or Android check by platform.
    /// </summary>
    private void ValidateReceipt ()
    {
		if (currentTransactionFromPurchase && purchaseWaitingPopup == null) {
			purchaseWaitingPopup = PopupManager.instance.InsertWaitingPopup(string.Empty);
			}

        // target SERVER
        if (Application.platform == RuntimePlatform.IPhonePlayer)
            StartCoroutine(SubmitReceipt(currentUser.id, currentTransactionProduct, currentReceiptData, OnReceiptValidated));
        else if (Application.platform == RuntimePlatform.Android)
            StartCoroutine(ValidateGoogleData(currentUser.id, currentReceiptData, currentReceiptSignature, OnReceiptValidated));
    }

    /// <summary>
    /// A fresh success or an already-verified receipt finishes the transaction. Only a fresh
    /// success triggers OnCoinsGiven, and both ask for a currency refresh to load the new balance.
    /// Verification errors also finish the transaction, since retrying cannot help. Other errors
    /// leave it open and offer a retry only for purchases started in this session. The purchase
    /// popup is removed in every case.
    /// </summary>
    private void OnReceiptValidated(VerifyReceiptRequest in_request)
    {
        if (in_request.success || in_request.errorDetails == RequestErrorDetails.ServerError_ReceiptAlreadyVerified)
        {
			if(!string.IsNullOrEmpty(currentTransactionProduct)) {
				StoreItemData storeItem = storeItemDefinitions.Find(p => p.guid == currentTransactionProduct);
                if(storeItem != null) {
					if(in_request.errorDetails != RequestErrorDetails.ServerError_ReceiptAlreadyVerified) {
						OnCoinsGiven(true, storeItem);
						}
					// if already verified, the coins were granted before; just refresh the currency
					RequestRefreshCurrency();
					}
					
				// Finished as soon as validation succeeded, even if no store definition matches
				// the product id.
				Unibiller.FinishTransaction(currentTransactionProduct);
				currentTransactionProduct = string.Empty;
				}
			}
        else if (in_request.errorDetails == RequestErrorDetails.ServerError_ReceiptVerificationError || in_request.errorDetails == RequestErrorDetails.ServerError_UnknownGooglePayload)
        {
            // Some other error - Finish the Transaction anyway.
            Debug.LogWarning("Unrecoverable receipt validation error. Finishing the transaction.");
			Unibiller.FinishTransaction(currentTransactionProduct);
            currentTransactionProduct = string.Empty;
        } else if (currentTransactionFromPurchase) {
            // Some other error - user is back in app, let them retry manually or restart the app.
            Debug.LogWarning("Receipt validation failed with an unknown error : " + in_request.error);
            GameManager.Instance.HandleServerError(in_request.errorDetails, ValidateReceipt, null, true);
		}

        RemovePurchaseWaitingPopup();
    }

	private void OnTransactionsRestored(bool in_success)
	{
	}
	
	/// <summary>
	/// A failed purchase is handled like a cancel: the purchase popup is removed and nothing else
	/// happens.
	/// </summary>
	private void OnPurchaseFailed(PurchasableItem in_item)
	{
		OnPurchaseCancelled(in_item);
	}
	
	private void OnPurchaseCancelled(PurchasableItem in_item)
	{
		RemovePurchaseWaitingPopup();
	}

    private void OnPurchased(PurchasableItem in_item)
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android) {
            // We validate purchases on all platforms through OnReceiveReceipt for higher security
            // and wait with popup till then to not confuse user
        return;
        }
		
        // On platforms other than iPhone and Android, purchases are credited directly through
        // GiveCoins without receipt validation.
        StoreItemData storeItem = storeItemDefinitions.Find(p => p.guid == in_item.Id);
		StartCoroutine(Instance.GiveCoins(storeItem, OnCoinsGiven));
	}
	
	/// <summary>
	/// Opens the purchase popup first, so a receipt arriving later counts as a purchase from this
	/// session, then fetches a payload before the purchase itself starts.
	/// </summary>
	public void RequestPurchase(PurchasableItem in_storeItem)
	{
		purchaseWaitingPopup = PopupManager.instance.InsertWaitingPopup(string.Empty);
		itemCachedPendingPayloadRequest = in_storeItem;
		GetGooglePayload();
	}

    /// <summary>
    /// Holds the item during the asynchronous payload request, so a retry through GetGooglePayload
    /// buys the same item.
    /// </summary>
    PurchasableItem itemCachedPendingPayloadRequest;
    private void GetGooglePayload()
    {
        StartCoroutine(Instance.GetGooglePayload(currentUser.id, OnPayloadRequestReceived));
    }

    private void RemovePurchaseWaitingPopup() {
		if(purchaseWaitingPopup != null) {
			purchaseWaitingPopup.KillPopup();
			purchaseWaitingPopup = null;
			}
		}
	
	/// <summary>
	/// On success the purchase starts with the server's payload. On failure the popup is removed
	/// and the error popup offers GetGooglePayload as a retry, keeping the cached item.
	/// </summary>
	private void OnPayloadRequestReceived(GooglePayloadRequest in_payloadRequest)
    {
        if (in_payloadRequest.success)
        {
            Debug.Log("Received DeveloperPayload of \"" + in_payloadRequest.payload + '"');
            Unibiller.initiatePurchase(itemCachedPendingPayloadRequest, in_payloadRequest.payload);
        }
        else
        {
        // Describes the payload for the log as "null", "empty" or its text.
        string payloadError = in_payloadRequest.payload == null ? "null" :
                              (in_payloadRequest.payload.Length == 0 ? "empty" :
                               in_payloadRequest.payload);
            Debug.Log("OnPayloadRequestReceived received an error! It got " + payloadError);
            RemovePurchaseWaitingPopup();
            GameManager.Instance.HandleServerError(in_payloadRequest.errorDetails, GetGooglePayload, null, true);
        }
    }
	
	/// <summary>
	/// Shows the "got coins" popup only for purchases made with the popup open, plays the coin
	/// sound when the sound engine is ready, and with a store item records the event on both
	/// platforms and in analytics.
	/// </summary>
	private void OnCoinsGiven(bool in_success, StoreItemData in_storeItem)
	{
		if(purchaseWaitingPopup != null) {
			RemovePurchaseWaitingPopup();
			PopupManager.instance.InsertOkPopup(Localization.instance.Get("Label_GotCoins"), null, null);
			}
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent (AK.EVENTS.UI_COINS_RECEIVED, GameManager.Instance.vehicle.gameObject);
			}
		if(in_storeItem != null) { 
			// called when transaction completed
			Minority.iOS.UserDidSignificantEvent();
			Minority.Android.UserDidSignificantEvent();
			GameManager.Instance.TrackStoreTransaction(in_storeItem);
			GameManager.Instance.UpdateMixpanelPeopleProperties();
			}
		}
	
	/// <summary>
	/// 0 for zero or negative turns; otherwise base plus turns times the per-turn amount. For
	/// example, base 10, 2 per turn and 3 turns give 16, and with the defaults every reward is 0.
	/// </summary>
	public int GetRewardForLoser(int in_turnCounter)
	{
		if(in_turnCounter > 0)
			return BaseRewardForLoser + (in_turnCounter * BaseLoserRewardPerTurn);
		else
			return 0;
	}
	
	public int GetRewardForWinner(int in_turnCounter)
	{
		if(in_turnCounter > 0)
			return BaseRewardForWinner + (in_turnCounter * BaseWinnerRewardPerTurn);
		else
			return 0;
	}
	
	public void RemoveWaitingPopup()
	{
		if(waitingPopup != null) {
			waitingPopup.KillPopup();
			waitingPopup = null;
			}
		}

	/// <summary>
	/// Start of login. It clears the device registration error, then either shows the connecting
	/// popup and runs the handshake or fails at once with a no-connection error.
	/// </summary>
	public void TryOnlineConnection()
	{
		GameManager.Instance.deviceRegistrationError = false;
		if (HasInternetConnection()) {
			string text = Localization.instance.Get("Popup_Connecting");
			waitingPopup = PopupManager.instance.InsertWaitingPopup(text);
			
			StartCoroutine(Instance.DoServerHandshake(ServerHandshakeDone));
			} else {
			OnLoginFailed(true, RequestErrorDetails.WebError_NoConnection);
			}
	}

	/// <summary>
	/// After a successful handshake the path depends on the saved identity. With none, a new player
	/// who has not finished the first level becomes a guest without being asked, and others choose
	/// Facebook or guest. A saved guest logs back in by id, and a saved Facebook user goes through
	/// Facebook login. A failed handshake offers TryOnlineConnection as a retry.
	/// </summary>
	private void ServerHandshakeDone(bool in_result)
	{
		RemoveWaitingPopup();
		
		if(in_result) {
			if(Instance.SavedPlayerId < 0) {
				if (!LevelsManager.Instance.FirstLevelCompleted())
					HandleNewGuest();
				else
					PopupManager.instance.InsertYesNoPopup(Localization.instance.Get("Popup_GuestOrFacebook"), null, Localization.instance.Get("Button_LoginToFacebook"), Localization.instance.Get("Button_PlayAsGuest"), HandleFacebookLogin, HandleNewGuest, -1);
				}
			else {
				if(Instance.SavedAsGuest) {
					string text = Localization.instance.Get("Popup_Connecting"); // "Connecting...";
					waitingPopup = PopupManager.instance.InsertWaitingPopup(text);

					// try to log back in
					StartCoroutine(Instance.GetUserByUserId(Instance.SavedPlayerId, OnGetUserByUserId));
					}
				else {
					HandleFacebookLogin();
					}
				}
			}
		else {
			GameManager.Instance.HandleServerError(RequestErrorDetails.ServerError_Unknown, TryOnlineConnection, null, true);
			}
	}
	
	/// <summary>
	/// Recovers an earlier guest from the iOS key when present and otherwise from SavedGuestId, and
	/// creates a new guest when neither is found. If the key exists but does not parse, for example
	/// when it is empty, a new guest is created without trying SavedGuestId.
	/// </summary>
	private void HandleNewGuest()
	{
		string text = Localization.instance.Get("Popup_Connecting");
		waitingPopup = PopupManager.instance.InsertWaitingPopup(text);
		int previousGuestUserId = -1;
		bool userFound = false;

		// try to retrieve the guest id from the keychain, otherwise from the saved preferences
		if(iOS.HasGuestServiceKey()) {
			string guestUserKeychain = iOS.GetGuestServiceKey();
			if(guestUserKeychain.Length > 0 && int.TryParse(guestUserKeychain, out previousGuestUserId))
				userFound = true;
			}
		else if(SavedGuestId != -1) {
			previousGuestUserId = SavedGuestId;
			userFound = true;
			}

		if(userFound) {
			// try to log back in with our previous guest user id
			StartCoroutine(Instance.GetUserByUserId(previousGuestUserId, OnGetUserByUserId));
			} else {
			// create a new guest user
			StartCoroutine(CreateGuestUser(OnUserCreated));
			}
		}
	
	/// <summary>
	/// Opens the connecting popup if needed and starts a sync under a new request id, so results
	/// from earlier attempts are ignored.
	/// </summary>
	public void TryHandleServerSynchronization()
	{
		if(waitingPopup == null) {
			string text = Localization.instance.Get("Popup_Connecting");
			waitingPopup = PopupManager.instance.InsertWaitingPopup(text);
			}
		
		// save the request id, so it fails silently if the user reconnects again
		connectionRequestId += 1;
		StartCoroutine(HandleServerSynchronization(connectionRequestId, ServerSynchronized));
	}

	/// <summary>
	/// A successful guest deletion goes on to synchronization; a failure closes the popup and
	/// offers a new login as the retry.
	/// </summary>
	private void OnGuestUserDeleted(SimpleRequest in_result)
	{
		if(in_result.success) {
			TryHandleServerSynchronization();
			}
		else {
			RemoveWaitingPopup();
			GameManager.Instance.HandleServerError(in_result.errorDetails, TryOnlineConnection, null, true);
			}
		}
	
	/// <summary>
	/// A returned guest is adopted and synced. An account that is no longer a guest, or a guest
	/// that no longer exists, has its saved guest data cleared and a new guest is created. Other
	/// errors end the login.
	/// </summary>
	private void OnGetUserByUserId(UserRequest in_result) 
	{
		if(in_result.success) {
			if(in_result.user.profile.isGuest) {
				Instance.CurrentUser = in_result.user;
				TryHandleServerSynchronization();
				}
			else {
				// the saved id is not a guest anymore, create a new guest
				SavedGuestId = -1;
				iOS.DeleteGuestServiceKey ();
				StartCoroutine(CreateGuestUser(OnUserCreated));
				}
			}
		else {
			if(in_result.errorDetails == RequestErrorDetails.ServerError_DoesNotExist) {
				// the saved guest user does not exist anymore
				SavedGuestId = -1;
				iOS.DeleteGuestServiceKey();
				Instance.CurrentUser = null;
				StartCoroutine(CreateGuestUser(OnUserCreated));
				}
			else {
				OnLoginFailed(true, in_result.errorDetails);
				}
			}
	}
	
	/// <summary>
	/// Shared callback for creating and converting users: success adopts the user and syncs,
	/// failure ends the login with an error popup.
	/// </summary>
	private void OnUserCreated(UserRequest in_result)
	{
		if(in_result.success) {
			Instance.CurrentUser = in_result.user;
			TryHandleServerSynchronization();
			}
		else {
			OnLoginFailed(true, in_result.errorDetails);
			}
	}
	
	private void ShowFacebookDisabledError() {
		PopupManager.instance.InsertErrorPopup(Localization.instance.Get("Popup_FacebookDisabled_Message"), Localization.instance.Get("Popup_FacebookDisabled_Title"), null);
		}

    /// <summary>
    /// Reads the Facebook "me" profile and goes offline before doing anything else. On a graph
    /// error it shows the Facebook-disabled popup when the network is up, or a no-connection error
    /// otherwise. On success it builds facebookUser, filling in an email and a gender when the
    /// profile lacks them, and looks the user up on the server with the Facebook id as username.
    /// </summary>
    private void CheckFacebookUser()
    {
        Facebook.instance.graphRequest("me", HTTPVerb.GET, (error, obj) =>
            {
				facebookUser = null;
				
				GoOffline ();
				
				if(error != null) {
					
					if (HasInternetConnection()) {
						OnLoginFailed(false, RequestErrorDetails.FacebookError_Unknown);
						ShowFacebookDisabledError();
						} else {
						OnLoginFailed(true, RequestErrorDetails.WebError_NoConnection);
						}
					return;
					}
                
				if (obj == null)
                    return;

                Hashtable result = obj as Hashtable;

                facebookUser = new FacebookUser();
                facebookUser.id = result["id"].ToString();
                facebookUser.name = result["name"].ToString();
                facebookUser.firstName = result["first_name"].ToString();
                facebookUser.lastName = result["last_name"].ToString();
                if (result.ContainsKey("email") == true)
                    facebookUser.email = result["email"].ToString();
                else
                    facebookUser.email = "invalid@facebook.com";

                if (result.ContainsKey("gender") == true)
                    facebookUser.gender = result["gender"].ToString();
                else
                    facebookUser.gender = "undefined";

                StartCoroutine(GetUserByFacebookId(facebookUser.id, facebookUser.firstName, facebookUser.lastName, facebookUser.id, facebookUser.email, OnGetUserByFacebookId));
            });
    }

	/// <summary>
	/// Acts only on logins this class started. A valid session moves on to the user check when a
	/// handshake has finished, and an invalid one ends the login with the Facebook-disabled popup.
	/// </summary>
	private void SessionOpenedEvent()
	{
		if(!waitingForFacebookLogin)
			return;
		
		waitingForFacebookLogin = false;
		
		if(MinorityFacebook.isSessionValid()) {
			// This means login happened, but the server Handshake might still be in progress
			if(!doingHandshake && handshakeDone) {
				CheckFacebookUser();
				}
			} else {
			OnLoginFailed(false, RequestErrorDetails.FacebookError_Unknown);
			ShowFacebookDisabledError();
			}
	}

    /// <summary>
    /// An existing account replaces a signed-in guest only after the player confirms the switch;
    /// otherwise it is adopted directly. A missing account is created, converting the current guest
    /// when there is one, with the Facebook id as username.
    /// </summary>
    private void OnGetUserByFacebookId(UserRequest in_result)
    {
        if(in_result.success) {
			if (CurrentUser != null && CurrentUser.profile.isGuest) {
				// switching will update userId - hence, refresh waitingPopup
				RemoveWaitingPopup();
				pendingUser = in_result.user;
				PopupManager.instance.InsertYesNoPopup(Localization.instance.Get("Popup_ExistingFacebookAccount"), Localization.instance.Get("Popup_Warning"), Localization.instance.Get("Label_Yes"), Localization.instance.Get("Popup_Cancel"), SwitchToFacebookUser, CancelFacebookUser, -1);
				} else {
				CurrentUser = in_result.user;
				TryHandleServerSynchronization();
				}
			}
		else {
			if(in_result.errorDetails == RequestErrorDetails.ServerError_DoesNotExist) {
				// need to create the user
				if (CurrentUser != null && CurrentUser.profile.isGuest)
					StartCoroutine(Instance.ConvertGuest(CurrentUser.id, facebookUser.id, facebookUser.firstName, facebookUser.lastName, facebookUser.id, facebookUser.email, OnUserCreated));
				else
					StartCoroutine(Instance.CreateUser(facebookUser.id, facebookUser.firstName, facebookUser.lastName, facebookUser.id, facebookUser.email, OnUserCreated));

				}
			else {
				OnLoginFailed(true, in_result.errorDetails);
				}
			}
		}
	
	/// <summary>
	/// Adopts the confirmed account and syncs, which also swaps the currency section to that user.
	/// </summary>
	private void SwitchToFacebookUser()
	{
		CurrentUser = pendingUser;
		TryHandleServerSynchronization();
		}
	
	/// <summary>
	/// Drops the pending account and keeps the current guest; no sync or popup follows.
	/// </summary>
	private void CancelFacebookUser()
	{
		facebookUser = null;
		pendingUser = null;
		}

	/// <summary>
	/// Closes the connecting popup, then either shows an error popup without a retry or just goes
	/// offline. It logs out of Facebook if a session is open, so the next attempt starts with a
	/// fresh login, and refreshes the menu.
	/// </summary>
	private void OnLoginFailed(bool in_showError, RequestErrorDetails in_errorDetails)
	{
		RemoveWaitingPopup();
		if(in_showError)
			GameManager.Instance.HandleServerError(in_errorDetails, null, null, false);
		else
			GoOffline();
		
		if(MinorityFacebook.isSessionValid()) {
			MinorityFacebook.logout();
			}
		
		MainMenuManager.instance.RefreshCurrentPanel();
		}
	
	
	/// <summary>
	/// Handles only logins this class started. Missing network takes priority over the Facebook
	/// error text when choosing the error shown.
	/// </summary>
	private void LoginFailedEvent(string error)
	{
		if(!waitingForFacebookLogin)
			return;
		waitingForFacebookLogin = false;
		
		Debug.Log("LoginFailedEvent with error : " + error);

		RequestErrorDetails errorDetails = GetFacebookErrorDetails(error);
		if (!HasInternetConnection()) {
			OnLoginFailed(true, RequestErrorDetails.WebError_NoConnection);
			} else {
			OnLoginFailed(true, errorDetails);
			}
		}

	/// <summary>
	/// Only the latest attempt, matching connectionRequestId, closes the popup and refreshes the
	/// menu. For example, attempt 2 finishing after attempt 3 started is ignored. A failure offers
	/// TryHandleServerSynchronization as its retry.
	/// </summary>
	private void ServerSynchronized(int in_requestId, bool in_success, RequestErrorDetails in_errorDetails)
	{
		if(in_requestId == connectionRequestId) {
			// synchronization finished
			RemoveWaitingPopup();
			MainMenuManager.instance.RefreshCurrentPanel();
			if(!in_success) {
				// failed to synchronize info
				GameManager.Instance.HandleServerError(in_errorDetails, TryHandleServerSynchronization, null, true);
				}
			}
		}
	
	/// <summary>
	/// Reuses an open popup or creates one, then either starts the SDK login or, when a session is
	/// already valid, goes straight to the profile check.
	/// </summary>
	public void HandleFacebookLogin()
	{
		if(waitingPopup == null) {
			string text = Localization.instance.Get("Popup_Connecting");
			waitingPopup = PopupManager.instance.InsertWaitingPopup(text);
			}
		
		if(!MinorityFacebook.isSessionValid()) {
			// This flag must be set BEFORE login
			waitingForFacebookLogin = true;
			MinorityFacebook.login();
			} else {
			// This flag must be set AFTER login
			waitingForFacebookLogin = false;
			CheckFacebookUser();
			}
		}
	
	private void OnGetUserByUsername(UserRequest in_result)
	{
		if(in_result.success) {
			if (CurrentUser != null && CurrentUser.profile.isGuest) {
				RemoveWaitingPopup();
				pendingUser = in_result.user;
				PopupManager.instance.InsertYesNoPopup(Localization.instance.Get("Popup_ExistingFacebookAccount"), Localization.instance.Get("Popup_Warning"), Localization.instance.Get("Label_Yes"), Localization.instance.Get("Popup_Cancel"), SwitchToFacebookUser, CancelFacebookUser, -1);
				} else {
				CurrentUser = in_result.user;
				TryHandleServerSynchronization();
				}
			}
		else {
			if(in_result.errorDetails == RequestErrorDetails.ServerError_DoesNotExist) {
				// need to create the user
				if (CurrentUser != null && CurrentUser.profile.isGuest)
					StartCoroutine(Instance.ConvertGuest(CurrentUser.id, string.Empty, string.Empty, string.Empty, DeviceName, DeviceName + "@something.com", OnUserCreated));
				else
					StartCoroutine(Instance.CreateUser(string.Empty, string.Empty, string.Empty, DeviceName, DeviceName + "@something.com", OnUserCreated));
				}
			else {
				OnLoginFailed(true, in_result.errorDetails);
				}
			}
	}
}
