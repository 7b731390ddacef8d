/*
 * Tests single level mechanics by building a small level in code, loading it through a replaced
 * level loader, and launching a built vehicle into it. Each test then drives contacts, leaves and
 * waits through text commands and asserts on the mechanic's state and on the sound events posted.
 * The objects a test builds are captured inside its loader delegate, so they are only set once
 * Launch has loaded the level. Many tests stop or restart the simulation with StartSimulation to
 * check that a mechanic is put back for the next run.
 */
using static TestPlayer;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

// Job 7's level mechanics, each in a level of the test's making (as a level scene holds it), with the host's scene and
// a vehicle launched in it; the host reports the vehicle's contacts. The mechanics written for Box2D run in a Box2D
// level: LevelCollisionSimplifier turns its colliders into bodies, as the game's levels have it.
public class LevelMechanicsTests
{
	/// <summary>
	/// Every test loads under this name; with the replaced loader the name only labels the root
	/// object that the test's delegate fills.
	/// </summary>
	private const string LevelName = "Chapter_01_Level_02";

	// The host's scene, the level loaded, and the vehicle built, played as the editor's Play does and launched (the rope
	// pulled and let go).
	private static TestVehicleInput Launch(bool in_box2D, Action<Transform> in_buildLevel)
	{
		// Each launch starts the program in a new temporary folder named with a GUID, so saved
		// state from one test does not carry into the next; command output is collected in a
		// StringWriter.
		TestServer.Unreachable();
		Commands.realTime = false;
		Commands.output = new StringWriter();
		Program.Start(Path.Combine(Path.GetTempPath(), "mechanics-tests-" + Guid.NewGuid().ToString("N")));
		// The loader is replaced before LoadLevel is started. In a Box2D level the simplifier is
		// already on the root when the delegate adds its objects.
		Player.levelLoader = delegate(string in_name)
		{
			Transform root = new GameObject(in_name).transform;
			if (in_box2D)
			{
				root.gameObject.AddComponent<LevelCollisionSimplifier>();
			}
			in_buildLevel(root);
		};
		TestVehicleInput vehicle = GameManager.Instance.vehicle;
		// The vehicle's physics choice follows the same flag as the simplifier, so a Box2D level
		// is always played with Box2D physics.
		vehicle.useNativeBox2DPhysics = in_box2D;
		// LoadLevel runs as a coroutine on the vehicle, and the wait that follows gives it time
		// before the vehicle is built.
		vehicle.StartCoroutine(LevelsManager.Instance.LoadLevel(LevelName, false, null, false));
		Run("wait 0.1");
		StoryTests.BuildVehicle(vehicle);
		vehicle.StartSimulation(true);
		vehicle.ropeSlider.sliderValue = 0.5f;
		Run("wait 0.1");
		// A launch that did not reach Simulation fails here, before any mechanic is tested.
		Assert.Equal(GameStatus.Simulation, GameManager.Instance.gameStatus);
		return vehicle;
	}

	// A level object far from the vehicle's way, with a trigger (or a solid box) and a mesh.
	private static T Add<T>(Transform in_root, string in_name, Vector3 in_position, bool in_trigger = true) where T : Component
	{
		// The collider sits on the level object and the renderer on a child named Mesh, so
		// GetComponentInChildren finds that renderer, as the ring test does.
		GameObject levelObject = new GameObject(in_name);
		levelObject.transform.parent = in_root;
		levelObject.transform.position = in_position;
		levelObject.AddComponent<BoxCollider>().isTrigger = in_trigger;
		GameObject mesh = new GameObject("Mesh");
		mesh.transform.parent = levelObject.transform;
		// A material is assigned so that tests which swap sharedMaterial have an original to
		// compare against.
		mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse"));
		// T is added last and returned for the caller to configure; passing MeshRenderer or
		// Rigidbody as T gives a plain obstacle or a body with no mechanic.
		return levelObject.AddComponent<T>();
	}

	/// <summary>
	/// Searches AkSoundEngine.postedEvents for an event with this id posted on the component's
	/// GameObject; neither order nor count is checked.
	/// </summary>
	private static bool Posted(uint in_eventId, Component in_on)
	{
		return AkSoundEngine.postedEvents.Exists(x => x.eventId == in_eventId && x.gameObject == in_on.gameObject);
	}

	[Fact]
	public void CollectiblesAreGrabbedAndCounted()
	{
		// These stay null until Launch has run the loader delegate that assigns them.
		Collectible bolt = null;
		Collectible gear = null;
		Launch(false, delegate(Transform in_root)
		{
			bolt = Add<Collectible>(in_root, "Bolt", new Vector3(100f, 0f, 0f));
			bolt.collectibleType = CollectibleType.Accumulatable;
			bolt.pointsValue = 2;
			gear = Add<Collectible>(in_root, "Gear", new Vector3(110f, 0f, 0f));
			gear.collectibleType = CollectibleType.ReachTheEnd;
			gear.difficulty = CollectibleDifficulty.Collectible_Gear_Hard;
		});
		// The two contacts come from different parts, cockpit and wheel, and the asserts expect
		// both to count as the vehicle.
		Run("contact Cockpit_Racer Bolt", "contact Wheel Gear");

		// The bolt's pointsValue of 2 is the expected total after one contact, so this counter
		// adds points rather than pickups. The gear counts once as ReachTheEnd and is stored in
		// allGearsInLevel at the index of its difficulty.
		Assert.Equal(2, GameManager.Instance.collectiblesGrabbedInCurrentLevel);
		Assert.Equal(1, GameManager.Instance.reachTheEndGrabbedInCurrentLevel);
		Assert.True(gear.IsGrabbed());
		Assert.False(bolt.gameObject.activeSelf);
		Assert.Same(gear, GameManager.Instance.allGearsInLevel[(int)CollectibleDifficulty.Collectible_Gear_Hard]);
	}

	[Fact]
	public void ControlOtherTriggerTurnsOffTheOtherTriggersUntilTheNextRun()
	{
		BoxCollider door = null;
		TestVehicleInput vehicle = Launch(false, delegate(Transform in_root)
		{
			// The door is a plain trigger box; its BoxCollider is what the switch turns off and
			// on.
			door = Add<MeshRenderer>(in_root, "Door", new Vector3(120f, 0f, 0f)).GetComponent<BoxCollider>();
			Add<ControlOtherTrigger>(in_root, "Switch", new Vector3(100f, 0f, 0f)).triggersToControl.Add(door.gameObject);
		});
		Run("contact Cockpit_Racer Switch");
		Assert.False(door.enabled);

		// Played again from the editor with the cockpit inside: the door opens as the cockpit leaves.
		vehicle.StartSimulation(true);
		// Restarting the run must restore the collider before any contact happens in the new run.
		Assert.True(door.enabled);
		Run("contact Cockpit_Racer Switch", "leave Cockpit_Racer Switch");
		Assert.True(door.enabled);
		// A new contact after leaving disables it again, so the switch works more than once in a
		// run.
		Run("contact Cockpit_Racer Switch");
		Assert.False(door.enabled);

		vehicle.StartSimulation(false);
		// Stopping with StartSimulation(false) restores it too, not only a restart with true.
		Assert.True(door.enabled);
	}

	[Fact]
	public void ManipulateAndResetObjectPlaysItsTweensAndSoundsAndResetsAtTheLaunch()
	{
		TweenPositionFromTo platform = null;
		WWiseGameplaySoundController piston = null;
		Launch(false, delegate(Transform in_root)
		{
			// The platform is solid and its tween starts at its placed position, so the reset can
			// be compared exactly with that position.
			platform = Add<TweenPositionFromTo>(in_root, "Platform", new Vector3(120f, 0f, 0f), false);
			platform.from = new Vector3(120f, 0f, 0f);
			platform.to = new Vector3(120f, 5f, 0f);
			piston = platform.gameObject.AddComponent<WWiseGameplaySoundController>();
			ManipulateAndResetObject button = Add<ManipulateAndResetObject>(in_root, "Button", new Vector3(100f, 0f, 0f));
			button.objectToManipulate = platform;
			button.soundsToStart.Add(piston);
			// a slot of the list left empty
			button.soundsToStart.Add(null);
		});
		// The 1.5 s wait is expected to cover the whole tween, since the position is then compared
		// with `to` exactly.
		Run("contact Wheel Button", "wait 1.5");

		Assert.Equal(new Vector3(120f, 5f, 0f), platform.transform.position);
		Assert.True(Posted(AK.EVENTS.ACTIVATE_PISTON, piston));

		// Stopping the run must put the platform back at `from` and disable the tween until the
		// button is touched again.
		GameManager.Instance.vehicle.StartSimulation(false);
		Assert.Equal(new Vector3(120f, 0f, 0f), platform.transform.position);
		Assert.False(platform.enabled);
	}

	[Fact]
	public void MagneticForceFieldPushesTheVehicle()
	{
		MagneticForceField field = null;
		TestVehicleInput vehicle = Launch(true, delegate(Transform in_root)
		{
			field = Add<MagneticForceField>(in_root, "MagneticField", new Vector3(100f, 0f, 0f));
		});
		// Once the Box2D level is loaded the field has no Unity collider left, so its contact
		// comes only from the command below.
		Assert.Null(field.GetComponent<Collider>());
		B2DBody cockpitBody = vehicle.GetCockpit().assignedB2DBody;
		// Baseline x velocity, read right after launch; within 0.5 s the field must add more than
		// 1 unit per second on x.
		float speed = cockpitBody.GetLinearVelocity().x;
		Run("contact Cockpit_Racer MagneticField", "wait 0.5");

		// The boost sound is expected on the vehicle's GameObject, not on the field's.
		Assert.True(Posted(AK.EVENTS.BOOST_START, vehicle));
		Assert.True(cockpitBody.GetLinearVelocity().x > speed + 1f);
	}

	[Fact]
	public void LevelPhysicsSpinTurnsAndStartsAgainAtTheLaunch()
	{
		LevelPhysicsSpin windmill = null;
		TestVehicleInput vehicle = Launch(false, delegate(Transform in_root)
		{
			windmill = Add<LevelPhysicsSpin>(in_root, "Windmill", new Vector3(100f, 0f, 0f), false);
			windmill.rotationsPerSecond = new Vector3(0f, 0f, 0.25f);
		});
		Run("wait 0.5");
		// At 0.25 turns per second, or 90° per second, the 0.5 s wait alone gives 45°. The upper
		// end of 90° leaves room for any time already run during Launch.
		Assert.InRange(windmill.transform.eulerAngles.z, 45f, 90f);

		vehicle.StartSimulation(false);
		vehicle.ropeSlider.sliderValue = 0.5f;
		Run("wait 0.02");
		// After the relaunch, 0.02 s at 90° per second is 1.8°, inside 0 to 5, so the angle must
		// have been reset to 0 before turning.
		Assert.InRange(windmill.transform.eulerAngles.z, 0f, 5f);
	}

	[Fact]
	public void TweenPositionFromToBringsItsBodiesInWhenItReachesThePlayingDepth()
	{
		TweenPositionFromTo gate = null;
		Launch(true, delegate(Transform in_root)
		{
			// Its collider is a mesh, whose bodies the tween is told to look for again once they are made.
			gate = new GameObject("Gate").AddComponent<TweenPositionFromTo>();
			gate.transform.parent = in_root;
			// A single triangle spanning z from -1 to 1 gives the mesh collider a shape to become
			// a body.
			Mesh mesh = new Mesh();
			mesh.name = "Gate";
			mesh.vertices = new Vector3[] { new Vector3(0f, 0f, -1f), new Vector3(0f, 2f, -1f), new Vector3(0f, 0f, 1f) };
			mesh.triangles = new int[] { 0, 1, 2 };
			gate.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
			gate.from = new Vector3(120f, 0f, 5f);
			gate.to = new Vector3(120f, 0f, 0f);
			gate.enableBodyBasedOnZ = true;
			Add<ManipulateAndResetObject>(in_root, "Button", new Vector3(100f, 0f, 0f)).objectToManipulate = gate;
		});
		// Before the button is touched the body is expected to be inactive. It must become active
		// once the tween ends at the z of `to`.
		B2DBody gateBody = gate.GetComponent<B2DBody>();
		Assert.False(gateBody.IsActive());

		Run("contact Wheel Button", "wait 1.5");
		Assert.Equal(0f, gate.transform.position.z);
		Assert.True(gateBody.IsActive());
	}

	[Fact]
	public void DropZoneDropsItsObjectsWhereTheVehicleIsPlaced()
	{
		DropZone zone = null;
		GameObject crate = null;
		Launch(true, delegate(Transform in_root)
		{
			zone = new GameObject("DropZone").AddComponent<DropZone>();
			zone.transform.parent = in_root;
			zone.transform.position = new Vector3(0f, 10f, 0f);
			zone.alignToVehicle = true;
			// The crate is placed at (50, 50). After launch it is expected near x 0, with y
			// between 5 and the zone's height of 10, so the zone has moved it.
			crate = Add<Rigidbody>(in_root, "Crate", new Vector3(50f, 50f, 0f), false).gameObject;
			zone.dropObjects = new List<GameObject> { crate };
		});
		B2DBody crateBody = crate.GetComponent<B2DBody>();
		// A Rigidbody on a level object is expected to become a dynamic Box2D body.
		Assert.Equal(NativeBox2D.BodyType.DYNAMIC_BODY, crateBody.type);
		Assert.True(crateBody.IsActive());
		Assert.InRange(crate.transform.position.x, -0.1f, 0.1f);
		Assert.InRange(crate.transform.position.y, 5f, 10f);
	}

	[Fact]
	public void RelocateCenterOfMassMovesItsBodysCenterWhenTheVehicleIsPlaced()
	{
		RelocateCenterOfMass seesaw = null;
		Launch(true, delegate(Transform in_root)
		{
			seesaw = Add<RelocateCenterOfMass>(in_root, "Seesaw", new Vector3(100f, 0f, 0f), false);
			seesaw.offsetFromPivot = new Vector3(0f, -1f, 0f);
		});
		// Checked right after launch with no contacts: placing the vehicle is enough to copy the
		// offset into the body's override.
		B2DBody seesawBody = seesaw.GetComponent<B2DBody>();
		Assert.True(seesawBody.overrideCenterOfMass);
		Assert.Equal(new Vector3(0f, -1f, 0f), seesawBody.centerOfMassOverride);
	}

	// A trigger that hides a wall and shows a bridge, each put back as it was when the run stops.
	private static TestHideTrigger HideWallShowBridge(Transform in_root)
	{
		TestHideTrigger hideTrigger = Add<TestHideTrigger>(in_root, "HideTrigger", new Vector3(100f, 0f, 0f));
		GameObject wall = Add<TestInitialState>(in_root, "Wall", new Vector3(110f, 0f, 0f), false).gameObject;
		TestInitialState bridge = Add<TestInitialState>(in_root, "Bridge", new Vector3(120f, 0f, 0f), false);
		// The recorded initial state and the actual state are both inactive, so restoring the
		// initial state keeps the bridge hidden.
		bridge.initialActive = false;
		bridge.gameObject.SetActive(false);
		hideTrigger.objectsToHide.Add(wall);
		hideTrigger.objectsToShow.Add(bridge.gameObject);
		// The sound controller sits on the trigger itself, so Posted checks the trigger's
		// GameObject.
		hideTrigger.soundsToStart.Add(hideTrigger.gameObject.AddComponent<WWiseGameplaySoundController>());
		hideTrigger.soundsToStart[0].sound = WWiseGameplaySoundController.GameplaySounds.PushButton;
		return hideTrigger;
	}

	[Fact]
	public void TestHideTriggerHidesAndShowsObjectsAndStartsItsSounds()
	{
		TestHideTrigger hideTrigger = null;
		Launch(false, delegate(Transform in_root) { hideTrigger = HideWallShowBridge(in_root); });
		Run("contact Cockpit_Racer HideTrigger");

		Assert.False(hideTrigger.objectsToHide[0].activeSelf);
		Assert.True(hideTrigger.objectsToShow[0].activeSelf);
		Assert.True(Posted(AK.EVENTS.PLAY_PUSH_BUTTON_SWITCH, hideTrigger));
	}

	[Fact]
	public void TestInitialStatePutsObjectsBackWhenTheRunStops()
	{
		TestHideTrigger hideTrigger = null;
		TestVehicleInput vehicle = Launch(false, delegate(Transform in_root) { hideTrigger = HideWallShowBridge(in_root); });
		Run("contact Cockpit_Racer HideTrigger");
		// Moving the hidden wall checks that its position is restored to where Add placed it, not
		// only its active state.
		hideTrigger.objectsToHide[0].transform.position = Vector3.zero;
		vehicle.StartSimulation(false);

		Assert.True(hideTrigger.objectsToHide[0].activeSelf);
		Assert.Equal(new Vector3(110f, 0f, 0f), hideTrigger.objectsToHide[0].transform.position);
		Assert.False(hideTrigger.objectsToShow[0].activeSelf);
	}

	[Fact]
	public void RingTunnelColourandSoundLightsUpUntilTheNextRun()
	{
		RingTunnelColourandSound ring = null;
		TestVehicleInput vehicle = Launch(false, delegate(Transform in_root)
		{
			ring = Add<RingTunnelColourandSound>(in_root, "Ring", new Vector3(100f, 0f, 0f));
			ring.collectedMaterial = new Material(Shader.Find("Diffuse"));
			// The sound's parent is the ring itself, so RING_TOUCHED is looked for on the ring's
			// GameObject.
			ring.parentForSound = ring.gameObject;
		});
		MeshRenderer mesh = ring.GetComponentInChildren<MeshRenderer>();
		// The original is the material Add gave the Mesh child, which must come back once the run
		// stops.
		Material original = mesh.sharedMaterial;
		Run("contact Wheel Ring");

		Assert.Same(ring.collectedMaterial, mesh.sharedMaterial);
		Assert.True(Posted(AK.EVENTS.RING_TOUCHED, ring));
		vehicle.StartSimulation(false);
		Assert.Same(original, mesh.sharedMaterial);
	}

	[Fact]
	public void SoundFXPlaysItsSoundWhenTheVehicleTouchesIt()
	{
		Launch(false, delegate(Transform in_root)
		{
			AudioClip clip = new AudioClip();
			// A 2 s length is meant to keep the clip playing when isPlaying is checked right after
			// the contact.
			clip.length = 2f;
			Add<SoundFX>(in_root, "Horn", new Vector3(100f, 0f, 0f)).soundFX = clip;
		});
		Run("contact Cockpit_Racer Horn");

		// The sound is expected on the main camera's AudioSource, not on the horn.
		Assert.True(Camera.main.GetComponent<AudioSource>().isPlaying);
	}

	[Fact]
	public void BalanceSoundControllerSoundsItsImpactOnceTheVehicleHasTouchedIt()
	{
		BalanceSoundController balance = null;
		Launch(true, delegate(Transform in_root)
		{
			Add<MeshRenderer>(in_root, "Ground", new Vector3(100f, -2f, 0f), false);
			balance = Add<BalanceSoundController>(in_root, "Balance", new Vector3(100f, 0f, 0f), false);
			balance.gameObject.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
		});
		// A ground contact before the vehicle has touched the balance must stay silent, so the
		// order of the next two contacts matters.
		Run("contact Balance Ground");
		Assert.False(Posted(AK.EVENTS.BALANCE_IMPACT, balance));

		Run("contact Cockpit_Racer Balance", "contact Balance Ground");
		Assert.True(Posted(AK.EVENTS.BALANCE_IMPACT, balance));
	}

	[Fact]
	public void LevelCollisionSimplifierMakesTheLevelsBodiesThatTheVehicleReaches()
	{
		Launch(true, delegate(Transform in_root)
		{
			Add<MeshRenderer>(in_root, "LevelEnd", new Vector3(100f, 0f, 0f)).tag = "Objective";
		});
		GameObject levelEnd = GameObject.Find("LevelEnd");
		Assert.Null(levelEnd.GetComponent<Collider>());
		// With the collider gone, the level object is reached only through its body, whose
		// associatedPassenger must be that object for the Objective tag to end the level.
		Assert.Same(levelEnd, levelEnd.GetComponent<B2DBody>().associatedPassenger);
		Run("contact Wheel LevelEnd");

		Assert.Equal(GameStatus.Win, GameManager.Instance.gameStatus);
	}
}
