/// <summary>
/// Two Facebook dialog kinds: Invite is 0 and Post is 1.
/// </summary>
public enum FacebookDialogType
{
	Invite,
	Post
}
