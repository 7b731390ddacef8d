/// <summary>
/// Intro camera pause lengths: None (0), Short, Medium or Long.
/// </summary>
public enum IntroCameraPause
{
    None,
    Short,
    Medium,
    Long
}
