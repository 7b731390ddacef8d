/// <summary>
/// Lists six animation states for a vehicle part, from Idle (the default, 0) to Fail.
/// </summary>
public enum PartAnimationState
{
	Idle,
	Editor,
	Propulsion,
	Driving,
	Win,
	Fail
}
