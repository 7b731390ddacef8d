/*
 * Builds a small game scene by hand and checks two things: how the vehicle registers parts and
 * derives its figures from them, and how a powered run ends once its energy is spent. Managers and
 * parts are created between Player.BeginLoad and Player.EndLoad. Each part then calls
 * UpdateCarParent, and a Player.Frame follows, before the vehicle is asked anything. PlacedVehicle
 * goes further: it loads the level, attaches the parts to the cockpit and starts the simulation.
 * After that, PullRope and Player.Run advance frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

// Jobs 5 and 7: the vehicle's part registry and figures over real parts, and a run that fails when its energy is out.
public class TestVehicleInputTests
{
	private const string LevelName = "TestLevel";

	// The managers are awake but not started: they hold data and answer, without connecting anywhere.
	private static TestVehicleInput NewScene()
	{
		Player.Reset();
		// Each scene gets its own new temp folder as the persistent data path, and saved prefs are
		// deleted, so no progress saved by another test can be read here.
		string folder = Path.Combine(Path.GetTempPath(), "vehicle-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		Application.persistentDataPath = folder;
		Minority.SerializeToFile.PlayerPrefs.DeleteAll();

		// The popup object is kept inactive and registered under its prefab path for whatever
		// loads that path during a run.
		GameObject successPopup = new GameObject("PopupSuccess");
		successPopup.SetActive(false);
		successPopup.AddComponent<SuccessPopup>();
		Player.RegisterResource("Prefabs/UI/PopupSuccess", successPopup);

		// Loading a level only creates an empty GameObject with the level's name.
		Player.levelLoader = delegate(string in_name)
		{
			new GameObject(in_name);
		};

		Player.BeginLoad();
		new GameObject("GameManager").AddComponent<GameManager>().enabled = false;
		new GameObject("GameServer").AddComponent<GameServer>().enabled = false;
		new GameObject("PopupManager").AddComponent<PopupManager>().enabled = false;

		// Chapter 0 holds a single level, LevelName with database id 1; this is the level
		// PlacedVehicle loads and whose best time the failing run checks.
		LevelsManager levels = new GameObject("LevelsManager").AddComponent<LevelsManager>();
		ChapterData chapter = new ChapterData();
		chapter.chapterName = "Chapter_01";
		LevelData levelData = new LevelData();
		levelData.levelName = LevelName;
		levelData.levelDatabaseId = 1;
		chapter.levels.Add(levelData);
		levels.chapters.Add(chapter);

		GameObject carBody = new GameObject("CarBody");
		TestVehicleInput vehicle = carBody.AddComponent<TestVehicleInput>();
		carBody.AddComponent<ReplayManager>();
		// AddPart looks up partTypesPerName by these names to parent each part, so every name it
		// is called with must be listed here.
		foreach (string typeName in new string[] { "Chassis", "Connectors", "Hinge", "Wheels", "Engines", "Energy", "Cockpits" })
		{
			VehiclePartType partType = new VehiclePartType();
			partType.name = typeName;
			vehicle.partTypes.Add(partType);
		}
		vehicle.ropeSlider = new GameObject("RopeSlider").AddComponent<UISlider>();
		Player.EndLoad();
		Player.Frame();
		return vehicle;
	}

	private static T AddPart<T>(TestVehicleInput in_vehicle, string in_typeName, Vector3 in_position, float in_mass) where T : BaseVehiclePart
	{
		GameObject partObject = new GameObject(typeof(T).Name);
		partObject.transform.parent = in_vehicle.partTypesPerName[in_typeName].parent.transform;
		partObject.transform.position = in_position;
		// Wheels get a capsule collider of radius 0.5; every other part gets a box collider.
		if (typeof(T) == typeof(Wheel))
		{
			partObject.AddComponent<CapsuleCollider>().radius = 0.5f;
		}
		else
		{
			partObject.AddComponent<BoxCollider>();
		}
		T part = partObject.AddComponent<T>();
		// With a Fixed mass type, the mass test sums massOrDensity directly, so the values passed
		// here are the expected masses.
		part.massType = BaseVehiclePart.ValueType.Fixed;
		part.massOrDensity = in_mass;
		return part;
	}

	// As Unity's serializer would have them: the engine's lists and effect groups exist.
	private static Engine AddEngine(TestVehicleInput in_vehicle, float in_maxForce, float in_consumptionPerSecond)
	{
		Engine engine = AddPart<Engine>(in_vehicle, "Engines", new Vector3(0f, 0.5f, 0f), 2f);
		engine.maxForce = in_maxForce;
		engine.maxSpeed = 10f;
		engine.consumptionPerSecond = in_consumptionPerSecond;
		engine.rampUpDuration = 0f;
		engine.affectedWheels = new List<Wheel>();
		engine.enginePropulsionVFX = new VFXAttachmentGroup();
		engine.engineRunningVFX = new VFXAttachmentGroup();
		engine.engineStartVFX = new VFXAttachmentGroup();
		engine.engineOutOfGasVFX = new VFXAttachmentGroup();
		return engine;
	}

	private static SimpleVehiclePart AddCockpit(TestVehicleInput in_vehicle)
	{
		SimpleVehiclePart cockpit = AddPart<SimpleVehiclePart>(in_vehicle, "Cockpits", Vector3.zero, 1f);
		cockpit.categoryName = "Cockpits";
		return cockpit;
	}

	private static EnergySource AddTank(TestVehicleInput in_vehicle, float in_energy)
	{
		EnergySource tank = AddPart<EnergySource>(in_vehicle, "Energy", new Vector3(-0.5f, 0.5f, 0f), 1f);
		tank.initialEnergy = in_energy;
		return tank;
	}

	private static Wheel AddWheel(TestVehicleInput in_vehicle, WheelPower in_power)
	{
		Wheel wheel = AddPart<Wheel>(in_vehicle, "Wheels", new Vector3(0.5f, -0.5f, 0f), 0.5f);
		wheel.wheelPower = in_power;
		return wheel;
	}

	// A cockpit carrying an engine and a tank, on a driven wheel; the level is loaded and the vehicle placed in it.
	private static TestVehicleInput PlacedVehicle(float in_energy)
	{
		// The order matters: the level is loaded and a frame runs before LevelLoaded; then parts
		// are added, registered and connected, and another frame passes before StartSimulation.
		TestVehicleInput vehicle = NewScene();
		vehicle.LoadLevel(LevelName);
		Player.Frame();
		vehicle.LevelLoaded();

		Player.BeginLoad();
		SimpleVehiclePart cockpit = AddCockpit(vehicle);
		Engine engine = AddEngine(vehicle, 20f, 1f);
		EnergySource tank = AddTank(vehicle, in_energy);
		Wheel wheel = AddWheel(vehicle, WheelPower.Clockwise);
		Player.EndLoad();
		foreach (BaseVehiclePart part in new BaseVehiclePart[] { cockpit, engine, tank, wheel })
		{
			part.UpdateCarParent();
			if (part != cockpit)
			{
				// Each part other than the cockpit is joined to the cockpit at its own x and y
				// position.
				part.ConnectToParent(cockpit, 0, 0f, new Vector2(part.transform.position.x, part.transform.position.y));
			}
		}
		Player.Frame();

		vehicle.StartSimulation(true);
		return vehicle;
	}

	private static void PullRope(TestVehicleInput in_vehicle, float in_ratio)
	{
		in_vehicle.ropeSlider.sliderValue = in_ratio;
		Player.Frame();
	}

	[Fact]
	public void PartsAreRegisteredByTypeAndGiveTheVehicleItsFigures()
	{
		TestVehicleInput vehicle = NewScene();

		Player.BeginLoad();
		SimpleVehiclePart cockpit = AddCockpit(vehicle);
		Engine strongEngine = AddEngine(vehicle, 100f, 1f);
		Engine weakEngine = AddEngine(vehicle, 50f, 0.5f);
		EnergySource smallTank = AddTank(vehicle, 2f);
		EnergySource largeTank = AddTank(vehicle, 3f);
		Wheel wheel = AddWheel(vehicle, WheelPower.Clockwise);
		ChassisPart chassis = AddPart<ChassisPart>(vehicle, "Chassis", Vector3.zero, 1.5f);
		chassis.frameCap1 = new GameObject("Cap1").transform;
		chassis.frameCap2 = new GameObject("Cap2").transform;
		chassis.frameCenter = new GameObject("Center").transform;
		Player.EndLoad();
		BaseVehiclePart[] allParts = { cockpit, strongEngine, weakEngine, smallTank, largeTank, wheel, chassis };
		foreach (BaseVehiclePart part in allParts)
		{
			part.UpdateCarParent();
		}
		Player.Frame();

		// Seven parts: a cockpit, two engines, two tanks, a wheel and a chassis. The Connector
		// list exists even though it is empty.
		Assert.Equal(7, vehicle.allParts.Count);
		Assert.Equal(2, vehicle.parts[typeof(Engine)].Count);
		Assert.Equal(2, vehicle.parts[typeof(EnergySource)].Count);
		Assert.Single(vehicle.parts[typeof(Wheel)]);
		Assert.Single(vehicle.parts[typeof(ChassisPart)]);
		Assert.Empty(vehicle.parts[typeof(Connector)]);
		Assert.Same(weakEngine, vehicle.FindPartWithId(weakEngine.partId));
		Assert.Same(cockpit, vehicle.GetCockpit());
		Assert.True(vehicle.HasCockpit());
		Assert.True(vehicle.HasPoweredWheel());

		// Masses 1 + 2 + 2 + 1 + 1 + 0.5 + 1.5 give 9. Power is 100 + 50 = 150, and energy is 2 +
		// 3 = 5 from the two tanks, with none spent before a run.
		Assert.Equal(1f + 2f + 2f + 1f + 1f + 0.5f + 1.5f, vehicle.GetTotalVehicleMass(), 3);
		Assert.Equal(150f, vehicle.GetTotalVehiclePower(), 3);
		Assert.Equal(5f, vehicle.GetStartingEnergy(), 3);
		Assert.Equal(5f, vehicle.GetRemainingEnergy(), 3);

		// Once the weak engine is destroyed and a frame passes, it leaves the registry: 6 parts
		// and a power of 100. The wheel set to FreeMovement leaves the vehicle with no powered
		// wheel.
		weakEngine.DestroyPart();
		wheel.wheelPower = WheelPower.FreeMovement;
		Player.Frame();

		Assert.Equal(6, vehicle.allParts.Count);
		Assert.Single(vehicle.parts[typeof(Engine)]);
		Assert.Null(vehicle.FindPartWithId(weakEngine.partId));
		Assert.Equal(100f, vehicle.GetTotalVehiclePower(), 3);
		Assert.False(vehicle.HasPoweredWheel());
		Assert.Same(vehicle.partTypesPerName["Engines"].parent.transform, strongEngine.transform.parent);
	}

	[Fact]
	public void RunningOutOfEnergyAndStoppingFails()
	{
		Vector3 gravity = Physics.gravity;
		// Without gravity, only the engine moves the vehicle. Gravity is a global setting, so the
		// finally block restores it for other tests.
		Physics.gravity = Vector3.zero;
		try
		{
			// The tank holds only 0.25 energy against a consumption of 1 per second; the test
			// expects it spent within the 0.5 seconds of running, while the game is still in
			// Simulation.
			TestVehicleInput vehicle = PlacedVehicle(0.25f);
			PullRope(vehicle, 0.5f);
			Player.Run(0.5f);

			Assert.False(vehicle.HasRemainingEnergy());
			Assert.Equal(GameStatus.Simulation, GameManager.Instance.gameStatus);

			// The vehicle comes to rest, as the physics would have it without a driven wheel.
			foreach (RigidbodyInfo info in vehicle.rigidbodies)
			{
				info.rigidbody.velocity = Vector3.zero;
			}
			// With velocities zeroed and energy gone, 1.5 more seconds are expected to end the run
			// as Fail. failedBecauseTooLong being false shows the run did not fail on time, and no
			// best time is kept for the level.
			Player.Run(1.5f);

			Assert.Equal(GameStatus.Fail, GameManager.Instance.gameStatus);
			Assert.False(vehicle.failedBecauseTooLong);
			Assert.False(GameManager.Instance.HasBestTimeForLevel(LevelName));
		}
		finally
		{
			Physics.gravity = gravity;
		}
	}
}
