/// <summary>
/// Story leaderboard scope: Friends (0) or Global (1).
/// </summary>
public enum StoryLeaderboardType
{
	Friends,
	Global
}
