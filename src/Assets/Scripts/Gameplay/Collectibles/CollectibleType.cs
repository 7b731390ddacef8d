/// <summary>
/// Three collectible kinds, numbered 0 to 2 in the order they are declared.
/// </summary>
public enum CollectibleType
{
    Accumulatable,
    ReachTheEnd,
    PartUnlock
}
