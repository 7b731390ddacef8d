public enum GameType
{
	Story,
	Challenge,
	Arcade,
	// older names of story mode, still compared with by the success popup and the editor
	Campaign = Story,
	Pro = Story
}
