/// <summary>
/// Wheel power choices numbered 0 to 2, with Invalid set to -1.
/// </summary>
public enum WheelPower
{
	Invalid = -1,
	Clockwise,
	CounterClockwise,
	FreeMovement
}
