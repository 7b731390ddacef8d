/// <summary>
/// Engine rope effect choices; None, with the value 0, is the only one.
/// </summary>
public enum EngineRopeEffect
{
	None
}
