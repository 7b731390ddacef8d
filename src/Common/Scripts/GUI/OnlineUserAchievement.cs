/// <summary>
/// Holds only a nested enum of three challenge achievement kinds, numbered 0 to 2.
/// </summary>
public class OnlineUserAchievement
{
	public enum AchievementType
	{
		Challenge1,
		Challenge2,
		Challenge3
	}
}
