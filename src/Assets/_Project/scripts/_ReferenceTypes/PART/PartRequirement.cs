/// <summary>
/// Whether a part is not required, required, or required only once.
/// </summary>
public enum PartRequirement
{
	NotRequired,
	Required,
	RequiredOnce
}
