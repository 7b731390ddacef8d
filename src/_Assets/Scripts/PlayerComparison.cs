/// <summary>
/// Five player comparison outcomes, numbered 0 to 4 in declaration order.
/// </summary>
public enum PlayerComparison
{
	Winner,
	Loser,
	Tied,
	Equal,
	MissingScore
}
