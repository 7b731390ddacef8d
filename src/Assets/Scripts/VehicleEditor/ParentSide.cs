/// <summary>
/// Side of a parent: Unknown (the default 0), Left or Right.
/// </summary>
public enum ParentSide
{
    Unknown,
    Left,
    Right
}
