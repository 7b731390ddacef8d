/// <summary>
/// Engine states: Idle before launch, Propulsion just after it, then Running, or OutOfGas.
/// </summary>
public enum EngineState
{
	Idle,
	Running,
	Propulsion,
	OutOfGas
}
