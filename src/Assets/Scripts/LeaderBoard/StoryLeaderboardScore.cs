/*
 * Holds the UI references of one story leaderboard row; UnloadAssets passes unloading on to the
 * row's picture loader.
 */
using UnityEngine;

public class StoryLeaderboardScore : MonoBehaviour
{
	public UILabel playerName;
    public UILabel playerTime;
    public UIButtonMessage button;

	[HideInInspector]
	public StoryScoreData scoreData;

    public NotifyOnExitBounds boundsNotifier;
    public LoadFacebookPicture facebookPicture;
    public UISprite userScoreHighlight;

    public void UnloadAssets()
    {
        facebookPicture.UnloadAssets();
    }
    
}
