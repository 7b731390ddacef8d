/// <summary>
/// Wraps one challenge's server record together with the two players' user objects and results, and
/// answers questions relative to the signed-in user. Most accessors compare data.user1 with
/// GameServer.Instance.CurrentUser.id. A match makes the local player user 1 (index 0); anything
/// else makes the local player user 2 (index 1), so a signed-in user who is in neither slot is
/// treated as user 2. Level and objective lookups turn the record's database ids into names and
/// types through LevelsManager. Per-user closed and deleted flags drive the activity and closing
/// checks.
/// </summary>
public class OnlineChallenge
{
    public OnlineChallengeData data;
    public GameUser gameUser1;
    public GameUser gameUser2;
    public OnlineChallengeResult resultUser1;
    public OnlineChallengeResult resultUser2;
    public bool isRematch;

    public bool IsLocalTurn()
    {
        return data.currentUser == GameServer.Instance.CurrentUser.id;
    }
    
    public bool IsLevelSelected()
    {
        return (data.seed != 0);
    }

    /// <summary>
    /// Uses the same seed test as IsLevelSelected, so a seed of 0 means neither the level nor the
    /// objective counts as selected.
    /// </summary>
    public bool IsObjectiveSelected()
    {
        return (data.seed != 0);
    }

    public string OpponentName()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? gameUser2.NameToDisplay() : gameUser1.NameToDisplay();
    }

    public string FullOpponentName()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? gameUser2.FullNameToDisplay() : gameUser1.FullNameToDisplay();
    }

    /// <summary>
    /// Example: with user1 = 12, user2 = 34 and the signed-in id 34, the check fails and
    /// data.user2, 34, is returned.
    /// </summary>
    public int GetLocalUserId()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? data.user1 : data.user2;
    }

    public int GetOpponentUserId()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? data.user2 : data.user1;
    }

    // Only for display purposes
    // No id is available
    public GameUser GetLocalGameUser()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? gameUser1 : gameUser2;
    }

    public GameUser GetOpponentGameUser()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? gameUser2 : gameUser1;
    }

    public int GetLocalPlayerIndex()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? 0 : 1;
    }

    public int GetOpponentPlayerIndex()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? 1 : 0;
    }

    public int GetCurrentPlayerIndex()
    {
        // Unlike the local and opponent indices, this index is absolute: 0 when the turn is
        // user1's, otherwise 1, whoever is signed in.
        return (data.currentUser == data.user1) ? 0 : 1;
    }

    public string LevelName()
    {
        return LevelsManager.Instance.GetLevelNameFromDatabaseId(data.level);
    }
    
    public string LocalizedLevelName()
    {
        return LevelsManager.Instance.LocalizedLevelName(LevelName());
    }

    public string LocalizedLevelName(string in_language)
    {
        return LevelsManager.Instance.LocalizedLevelName(LevelName(), in_language);
    }
    
    public OnlineChallengeResult LocalResult()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? resultUser1 : resultUser2;
    }

    public OnlineChallengeResult OpponentResult()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? resultUser2 : resultUser1;
    }

    public void SetLocalResult(OnlineChallengeResult in_result)
    {
        // Writes into the slot that LocalResult reads back for the signed-in user.
        if (data.user1 == GameServer.Instance.CurrentUser.id)
        {
            resultUser1 = in_result;
        }
        else
        {
            resultUser2 = in_result;
        }
    }

    public ObjectiveTypes ObjectiveType()
    {
        return LevelsManager.Instance.GetObjectiveTypeFromDatabaseId(data.objective);
    }

    public bool IsActive()
    {
        // Active only while neither player has closed or deleted the challenge.
        return (!data.user1Closed && !data.user2Closed && !data.user1Deleted && !data.user2Deleted);
    }

    public bool IsClosedLocally()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? data.user1Closed : data.user2Closed; 
    }

    public bool IsClosed()
    {
        // True if either side has closed it, regardless of which side is local.
        return data.user1Closed || data.user2Closed;
    }

    public bool IsClosedRemotely()
    {
        return (data.user1 == GameServer.Instance.CurrentUser.id) ? data.user2Closed : data.user1Closed;
    }
}
