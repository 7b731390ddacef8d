using System;
using System.IO;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

// Jobs 16 and 17 through the host's scene and level: the follow camera, the level intro's camera path, the sound banks.
public class CameraAndSoundTests
{
	private static void StartOffline()
	{
		TestServer.Unreachable();
		Commands.realTime = false;
		Commands.output = new StringWriter();
		// A new GUID folder on each call means no saved player data carries over from another
		// test.
		Program.Start(Path.Combine(Path.GetTempPath(), "camera-tests-" + Guid.NewGuid().ToString("N")));
	}

	// A new player goes offline and is taken into the first level: returns on the frame its intro starts.
	private static void StartIntro()
	{
		StartOffline();
		Assert.True(Program.Execute("wait 5"));
		Assert.True(Program.Execute("tap Button_GoOffline"));
		// The 100-frame cap means a flow that never reaches the intro fails on the assert below
		// instead of looping forever.
		for (int i = 0; i < 100 && GameManager.Instance.gameStatus != GameStatus.Intro; i++)
			Player.Frame();
		Assert.Equal(GameStatus.Intro, GameManager.Instance.gameStatus);
	}

	[Fact]
	public void TheFollowCameraStaysBehindAMovingTargetInTheSimulation()
	{
		StartIntro();
		Program.Execute("wait 6");
		Assert.Equal(GameStatus.LevelView, GameManager.Instance.gameStatus);
		TestCameraFollower follower = GameManager.Instance.vehicle.cameraFollower;
		// The target moves as the vehicle's body would in a run.
		GameObject target = new GameObject("MovingTarget");
		follower.target = target;
		GameManager.Instance.vehicle.SetGameStatus(GameStatus.Simulation);

		// 10 m/s along x for six seconds: the camera blends into the simulation's settings and keeps up, behind and above.
		float cameraX = 0f;
		// 300 steps of 0.2 m put the target at x = 60, and at x = 50 on frame 250.
		for (int frame = 1; frame <= 300; frame++)
		{
			target.transform.position += new Vector3(0.2f, 0f, 0f);
			Player.Frame();
			if (frame == 250)
				cameraX = follower.transform.position.x;
		}

		Vector3 camera = follower.transform.position;
		Assert.Contains("Simulation", follower.contextualSettings.GetContext().conditions);
		// The camera trails the target by no more than 10 m and is never ahead of it.
		Assert.InRange(camera.x, 60f - 10f, 60f);
		// Over the last 50 frames the target moved 10 m, so a camera moving 9.5 to 10.5 m is
		// keeping pace rather than still catching up.
		Assert.InRange(camera.x - cameraX, 9.5f, 10.5f);
		Assert.InRange(camera.y, 4f, 6f);
		Assert.InRange(camera.z, -35.5f, -34f);
	}

	[Fact]
	public void TheIntroFollowsTheLevelsCameraPathWithItsPausesThenEnds()
	{
		StartIntro();
		TestCameraFollower follower = GameManager.Instance.vehicle.cameraFollower;
		CameraPath path = UnityEngine.Object.FindObjectOfType<LevelCameraConfigurations>().GetIntroCameraPath();
		CameraPathPoint middle = path.points[1];
		float length = path.points[2].splineLength;
		Assert.InRange(length, Level.EndDistance, Level.EndDistance + 5f);
		float duration = path.GetDuration();
		// The duration is travel time plus the three fixed waits. For example, a length of 100 at
		// speed 10 gives 10 + 2.35 = 12.35 s, compared to 3 decimals.
		Assert.Equal(length / path.moveSpeed + 0.25f + 0.75f + 1.35f, duration, 3);

		float start = Time.time;
		bool pausedLookingRight = false;
		// The 10-second cap stops the loop if the intro never ends.
		while (GameManager.Instance.gameStatus == GameStatus.Intro && Time.time - start < 10f)
		{
			Player.Frame();
			if (path.currentTime > middle.arriveTime && path.currentTime < middle.leaveTime)
			{
				Assert.True((middle.transform.position - path.currentPosition).magnitude < 0.1f);
				Assert.Contains("LookRight", follower.contextualSettings.GetContext().conditions);
				pausedLookingRight = true;
			}
		}

		Assert.True(pausedLookingRight);
		// The intro ends no sooner than its computed duration and within 0.05 s after it.
		Assert.InRange(Time.time - start, duration, duration + 0.05f);
		Assert.Equal(GameStatus.LevelView, GameManager.Instance.gameStatus);
		Assert.False(path.IsActive());
		Assert.Equal(new string[] { "LevelView" }, follower.contextualSettings.GetContext().conditions);
		Assert.True(follower.target.transform.IsChildOf(GameManager.Instance.vehicle.transform));
	}

	[Fact]
	public void ABankLoadedTwiceAndUnloadedOnceStaysLoaded()
	{
		StartOffline();
		uint bankId;
		Assert.Equal(AKRESULT.AK_Success, MinorityWwise.LoadBank("Piston", -1, out bankId));
		// Loading twice means the first unload below leaves the bank loaded, and only the second
		// removes it.
		Assert.Equal(AKRESULT.AK_Success, MinorityWwise.LoadBank("Piston", -1, out bankId));
		Assert.Contains(AK.BANKS.PISTON, AkSoundEngine.LoadedBankIds());

		MinorityWwise.UnloadBank("Piston", IntPtr.Zero);
		Assert.Contains(AK.BANKS.PISTON, AkSoundEngine.LoadedBankIds());
		MinorityWwise.UnloadBank("Piston", IntPtr.Zero);
		Assert.DoesNotContain(AK.BANKS.PISTON, AkSoundEngine.LoadedBankIds());
	}
}
