public enum GameType
{
	Story,
	Challenge,
	Arcade,
	Campaign,
	Pro
}
