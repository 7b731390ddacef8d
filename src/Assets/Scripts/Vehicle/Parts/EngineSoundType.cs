/// <summary>
/// Engine sound families; GetEngineSoundId sends Urban and any unlisted value to the urban events.
/// </summary>
public enum EngineSoundType
{
	Urban,
	Racer,
	Muscle,
	Tractor
}
