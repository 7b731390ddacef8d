namespace Minority
{
	//--------------------------------------------------------------------------------
	// a value that moves towards a target over time (see InterpolatedValues.cs)
	public interface InterpolatedValue<T>
	{
		/// <summary>
		/// Reads the value; only Update moves it toward the target.
		/// </summary>
		T GetValue();

		// returns true if the target changed
		bool SetTarget(T in_target, float in_interpolationDuration);

		// update each frame, returns the current value
		T Update(float in_deltaTime, bool in_instantaneous);
	}
}
