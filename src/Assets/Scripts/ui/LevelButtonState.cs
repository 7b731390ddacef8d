/// <summary>
/// Level button states, from Locked through CanBeUnlocked to Unlocked, numbered 0 to 2.
/// </summary>
public enum LevelButtonState
{
	Locked,
	CanBeUnlocked,
	Unlocked
}
