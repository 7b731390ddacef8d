/// <summary>
/// Easing curve shapes: In, Out, or InOut, numbered 0 to 2.
/// </summary>
public enum EaseCurve
{
	In,
	Out,
	InOut
}
