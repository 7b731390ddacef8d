/// <summary>
/// Ten game states, numbered in declaration order from Start at 0 to Fail at 9.
/// </summary>
public enum GameStatus
{
	Start,
	Title,
	Intro,
	Menus,
	LevelView,
	Garage,
	Editor,
	Simulation,
	Win,
	Fail
}
