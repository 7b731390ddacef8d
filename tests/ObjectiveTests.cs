using System;
using System.IO;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

// Job 11: a challenge objective scores each player's run and GameManager.ComparePlayer names the winner.
public class ObjectiveTests
{
	/// <summary>
	/// Each test starts with one objective of the given type, at index 0 of currentObjectives.
	/// </summary>
	private static ObjectiveManager FreshObjective(ObjectiveTypes in_type)
	{
		Player.Reset();
		string folder = Path.Combine(Path.GetTempPath(), "objective-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		Application.persistentDataPath = folder;

		ObjectiveManager manager = ObjectiveManager.Instance;
		manager.handleObjectives = true;
		manager.RemoveAllObjectives();
		manager.AddObjective(manager.CreateObjective(in_type));
		return manager;
	}

	// The GameManager is only asked to compare: kept inactive, it does not start up.
	private static GameManager Referee()
	{
		GameObject holder = new GameObject("GameManager");
		holder.SetActive(false);
		return holder.AddComponent<GameManager>();
	}

	private static OnlineChallengeResult Result(float in_score, float in_time)
	{
		OnlineChallengeResult result = new OnlineChallengeResult();
		result.score = in_score;
		result.time = in_time;
		return result;
	}

	[Fact]
	public void LargestKindIsWonByTheHigherFinishedValue()
	{
		ObjectiveManager manager = FreshObjective(ObjectiveTypes.MostFlips);
		GameManager referee = Referee();

		// the local player's run counts its flips; only the finished run's count is kept
		manager.SubmitObjectiveValue(ObjectiveTypes.MostFlips, 0, 1);
		manager.SubmitObjectiveValue(ObjectiveTypes.MostFlips, 0, 3);
		// Player 0's value is finalized after both submits, and 3 is expected as the best.
		manager.currentObjectives[0].FinalizeValue(0);
		// the opponent's result comes from the server
		manager.ForceObjectiveValueFromFloat(ObjectiveTypes.MostFlips, 1, 2f);

		Assert.Equal(3f, manager.currentObjectives[0].GetBestValueAsFloat(0));
		// ComparePlayer takes the player's index, that player's result, then the opponent's. For
		// the largest kind a score of 3 beats 2, even with the slower time, 20 against 10.
		Assert.Equal(PlayerComparison.Winner, referee.ComparePlayer(0, Result(3f, 20f), Result(2f, 10f)));
		Assert.Equal(PlayerComparison.Loser, referee.ComparePlayer(1, Result(2f, 10f), Result(3f, 20f)));
		// With no opponent result there is no winner, only MissingScore.
		Assert.Equal(PlayerComparison.MissingScore, referee.ComparePlayer(0, Result(3f, 20f), null));
	}

	[Fact]
	public void SmallestKindIsWonByTheLowerValueAndATieByTheFasterRun()
	{
		ObjectiveManager manager = FreshObjective(ObjectiveTypes.LeastAirTime);
		GameManager referee = Referee();

		// the opponent's result is in first: a player with no value yet is not the winner
		manager.ForceObjectiveValueFromFloat(ObjectiveTypes.LeastAirTime, 1, 0.75f);
		Assert.False(manager.currentObjectives[0].IsWinner(0));
		// air time adds up during the run
		manager.SubmitObjectiveValue(ObjectiveTypes.LeastAirTime, 0, 0.5f);
		manager.SubmitObjectiveValue(ObjectiveTypes.LeastAirTime, 0, 1.25f);
		manager.currentObjectives[0].FinalizeValue(0);

		// Submitted values are the running total, so 1.25 is kept, not 0.5 + 1.25 = 1.75.
		Assert.Equal(1.25f, manager.currentObjectives[0].GetBestValueAsFloat(0));
		Assert.Equal(PlayerComparison.Loser, referee.ComparePlayer(0, Result(1.25f, 9f), Result(0.75f, 12f)));
		Assert.Equal(PlayerComparison.Winner, referee.ComparePlayer(1, Result(0.75f, 12f), Result(1.25f, 9f)));

		manager.RemoveAllObjectives();
		manager.AddObjective(manager.CreateObjective(ObjectiveTypes.LeastNumberOfWheels));
		manager.ForceObjectiveValueFromFloat(ObjectiveTypes.LeastNumberOfWheels, 1, 4f);
		Assert.False(manager.currentObjectives[0].IsWinner(0));
		manager.SubmitObjectiveValue(ObjectiveTypes.LeastNumberOfWheels, 0, 4);

		bool tied = false;
		// Equal scores of 4 are decided by time, 9 against 12, and the ref flag reports that there
		// was a tie.
		Assert.Equal(PlayerComparison.Winner, referee.ComparePlayer(0, Result(4f, 9f), Result(4f, 12f), ref tied));
		Assert.True(tied);
	}
}
