/*
 * Plain data classes for values exchanged with the game server. Some are stored records such as
 * users, challenges, turn results, stats and store items; the rest are request wrappers that add a
 * success flag and error details through SimpleRequest. Several requests nest others, so
 * ServerSynchronizationRequest carries store, friends, settings, scores, currency and stats in one
 * object. The only behavior lies in GameUser's name helpers and profile-backed id properties, and
 * in GameServerData's shallow Clone.
 */
using System;
using System.Collections.Generic;


public class StoryScoreData
{
    public int id;
    public int level;
    public int user;
    public int time;
    public float seconds;
    public bool hasReplay;
    public GameUser gameUser;
}

public class OnlineChallengeData
{
    //Default value is -1 to show non-init values
    public int      id=-1;
    /// <summary>
    /// Every int field from id to winner starts at -1 under the same rule, so a 0 read back is a
    /// real value and not an unfilled field.
    /// </summary>
    public int      level=-1;
    public int      objective=-1;
    public int      user1=-1;
    public int      user2=-1;
    public int      user1Turn=-1;
    public int      user2Turn=-1;
    public int      currentUser=-1;
    public int      retryCounter=-1;
    public int      turnCounter=-1;
    public int      seed=-1;
    public int      winner = -1;
    
    /// <summary>
    /// The bool and date fields have no sentinel: they start as false and DateTime.MinValue.
    /// </summary>
    public bool     accepted;
    public bool     user1Closed;
    public bool     user2Closed;
    public bool     user1Deleted;
    public bool     user2Deleted;
    public bool     automatic;
    public DateTime dateStarted;
    public DateTime dateEnded;
    
}

/// <summary>
/// ObjectiveManager treats a time above 0 as a valid result and forces score into the challenge's
/// objective as a float.
/// </summary>
public class OnlineChallengeResult
{
    public int      id;
    public float    score;
    public float    time;
    public bool     objectiveCleared;
    public bool     hasReplay;
}

public class DeviceToken
{
    public int id;
    public int user;
    public string name;
    public string token;
}

public class GameUserProfile
{
    public int      id;
    public int      user;
    public bool     isGuest;
    /// <summary>
    /// Starting both ids as empty strings means GameUser's id properties return empty strings for a
    /// freshly built profile.
    /// </summary>
    public string   facebookId = string.Empty;
    public string   twitterId = string.Empty;
}

public class GameUser
{
    public int  id;
    public int  challengesWon;

    public string   first_name = string.Empty;
    public string   last_name = string.Empty;
    public string   email = string.Empty;
    public string   username = string.Empty;
    /// <summary>
    /// DateTime.Now is evaluated when each instance is constructed, so a locally built user carries
    /// its creation time.
    /// </summary>
    public DateTime date_joined = DateTime.Now;
    // foreignKey
    public GameUserProfile profile = new GameUserProfile();

    #region Helper Functions
    /// <summary>
    /// Example: a first_name of Ann with an empty last_name gives Ann after Trim, and if both are
    /// empty, username is used. The chosen name is then passed to Minority.Util.TruncateName with
    /// 15.
    /// </summary>
    public string NameToDisplay()
    {
        string s = (first_name + " " + last_name).Trim();
        if (s.Length == 0) s = username;
        return Minority.Util.TruncateName(s, true, 15);
    }

    /// <summary>
    /// Same name choice as NameToDisplay, without truncation.
    /// </summary>
    public string FullNameToDisplay()
    {
        string s = (first_name + " " + last_name).Trim();
        if (s.Length == 0) s = username;
        return s;
    }
#endregion

    /// <summary>
    /// Both read through profile, which is created with the user, and return an empty string if
    /// profile has been set to null.
    /// </summary>
    public string facebookId { get { return profile != null ? profile.facebookId : string.Empty; } }
    public string twitterId { get { return profile != null ? profile.twitterId : string.Empty; } }
}

public class ChallengeStats
{
    public int id;
    public int user;

    public int   created;
    public int   received;
    public int   won;
    public int   lost;
    public int   completed;
    public int   cancelled;
}

public class UserStats
{
    public int id;
    public int user;

    public float money_spent;
    public int store_tx;
    public int coins_bought;
    public int rewarded_ads;
    public int coins_rewarded;
    public int recordings;
    public int sms;
    public int email;
    public int fb_inv;
    public int fb_posts;
    public int paid_replays;
    public float highest_tx;
    public float lowest_tx;
    public int connections;
    public int connections_today;
    public DateTime last_connection = DateTime.Now;
}



public class UserStatsRequest : SimpleRequest
{
    public int activeChallenges;
    public int challengesReady;
    /// <summary>
    /// Nested objects are created up front, so a freshly built request exposes non-null stats and
    /// challenges.
    /// </summary>
    public UserStats stats = new UserStats();
    public ChallengeStats challenges = new ChallengeStats();
}

public class LevelObjectiveData
{
    public int id;
    public string title = string.Empty;
    public string subtitle = string.Empty;
    public string description = string.Empty;
    /// <summary>
    /// Typed as object, so the shape of this payload is left to whatever reads it.
    /// </summary>
    public object data;
}

/// <summary>
/// The attribute lets Unity serialize instances of this class, such as in serialized fields of
/// components.
/// </summary>
[System.Serializable]
public class StoreItemData
{
    public int id;
    public int type;
    public int consumableValue = 0;

    public int          discount = 0;
    public bool         showInGame = false;
    public float        costInCAD;
    public int          preRebateValue = 0;
    public int          rebatePercentage = 0;
    public string       guid = string.Empty;
}


#region Request Objects
/// <summary>
/// Base class for every request type below; it defaults to an empty error string and
/// RequestErrorDetails.NoError.
/// </summary>
public class SimpleRequest
{
    public bool success;
    public string error = string.Empty;
    public RequestErrorDetails errorDetails = RequestErrorDetails.NoError;
}

public class StatRequest : SimpleRequest
{
    public int value;
}


public class GooglePayloadRequest : SimpleRequest
{
    public string payload = string.Empty;
}

public class CurrencyRequest : SimpleRequest
{
    public int serverCurrency;
    public int extraCurrency;
    public int cumulativeCurrency;
    public float serverCurrencyRefTime;
    public float timeToNextCurrency;
}

/// <summary>
/// Adds currencySpent to every CurrencyRequest field, so a spend response also carries the currency
/// counters and timings.
/// </summary>
public class SpendCurrencyRequest : CurrencyRequest
{
    public bool currencySpent;
}

public class VerifyReceiptRequest : SimpleRequest
{
    public int coinsReceived;
}

public class UserIdsRequest : SimpleRequest
{
    public List<int> userIds = new List<int>();
    public List<int> excludeIds = new List<int>();
}

/// <summary>
/// Adds users and challengesWon to the id lists of UserIdsRequest; no link between the two lists is
/// enforced here.
/// </summary>
public class UsersRequest : UserIdsRequest
{
    public List<GameUser> users = new List<GameUser>();
    public List<int> challengesWon = new List<int>();
}

public class ChallengeRequest : SimpleRequest
{
    public OnlineChallengeData challenge;
    public float duration_hours;
}

public class StoryChallengeRequest : SimpleRequest
{
    public List<int> userIds = new List<int>();
}

/// <summary>
/// Inherits the challenge and duration_hours fields and adds won and completed as plain ints.
/// </summary>
public class CloseChallengeRequest : ChallengeRequest
{
    public int won;
    public int completed;
}

public class CarRequest : SimpleRequest
{
    public string carData = string.Empty;
}

public class ReplayRequest : SimpleRequest
{
    public string replayData = string.Empty;
}

public class ChallengesRequest : SimpleRequest
{
    public List<OnlineChallengeData> challenges = new List<OnlineChallengeData>();
    public List<int> challengeIds = new List<int>();
}

public class ChallengeResultRequest : SimpleRequest
{
    public OnlineChallengeResult turn;
}

public class UserRequest : SimpleRequest
{
    public GameUser user;
}

public class ChallengeCountRequest : SimpleRequest
{
    public Dictionary<string, int> results = new Dictionary<string, int>();
}

public class LevelsCompletedRequest : SimpleRequest
{
    public List<int> levelsCompleted = new List<int>();
}

public class StoryScoreRequest : SimpleRequest
{
    public StoryScoreData storyscore;
    public int previousTime;
}

public class StoryScoresRequest : SimpleRequest
{
    /// <summary>
    /// Unlike most collections in these classes, this list starts null, as does the settings
    /// dictionary in ParametersRequest.
    /// </summary>
    public List<StoryScoreData> storyscores;
}

public class ParametersRequest : SimpleRequest
{
    public Dictionary<string, int> settings;
}

public class DeviceTokensRequest : SimpleRequest
{
    public Dictionary<string, List<DeviceToken>> results = new Dictionary<string,List<DeviceToken>>();
}

public class PushedDeviceTokenRequest : SimpleRequest
{
    public bool tokenExisted;
    public bool tokenChangedUsers;
    public DeviceToken tokens;
}

public class LevelRequest : SimpleRequest
{
    public LevelObjectiveData level = new LevelObjectiveData();
}

public class LevelsRequest : SimpleRequest
{
    public List<LevelObjectiveData> levels = new List<LevelObjectiveData>();
}
 
public class ObjectiveRequest : SimpleRequest
{
    public LevelObjectiveData objective = new LevelObjectiveData();
}

public class ObjectivesRequest : SimpleRequest
{
    public List<LevelObjectiveData> objectives = new List<LevelObjectiveData>();
}

public class StoreItemsRequest : SimpleRequest
{
    public List<StoreItemData> items = new List<StoreItemData>();
}

public class StoreItemRequest : SimpleRequest
{
    public StoreItemData item = new StoreItemData();
}

/// <summary>
/// Each part is created up front, so every section exists on a freshly built object.
/// </summary>
public class ServerSynchronizationRequest : SimpleRequest
{
    public StoreItemsRequest store = new StoreItemsRequest();
    public UsersRequest friends = new UsersRequest();
    public ParametersRequest settings = new ParametersRequest();
    public StoryScoresRequest scores = new StoryScoresRequest();
    public CurrencyRequest currency = new CurrencyRequest();
    public UserStatsRequest stats = new UserStatsRequest();
}

#endregion //Request Objects

#region Admin API
public class GameServerData : ICloneable
{
    public int          id;
    public string       name = string.Empty;
    public string       token = string.Empty;
    public string       url = string.Empty;
    public bool         testAds = true;
    public string       prefix = string.Empty;
    public string       mixpanelToken = string.Empty;

    public GameServerData() { }

    /// <summary>
    /// Sets the four named fields; id stays 0 and testAds keeps its default of true.
    /// </summary>
    public GameServerData(string in_name, string in_token, string in_url, string in_prefix)
    {
        name = in_name;
        token = in_token;
        url = in_url;
        prefix = in_prefix;
    }

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every field is an int, bool or string, and strings are
    /// immutable, so the copy shares no mutable state with the object it came from.
    /// </summary>
    public object Clone()
    {
        return this.MemberwiseClone();
    }
}

public class GameServerRequest : SimpleRequest
{
    public GameServerData gameServer;
}

#endregion //Admin API
