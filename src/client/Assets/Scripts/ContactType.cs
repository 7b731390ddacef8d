/// <summary>
/// Two contact kinds, with Grinding as 0 and Squealing as 1.
/// </summary>
public enum ContactType
{
    Grinding,
    Squealing
}
