/*
 * Runs a level session from the vehicle's object. It keeps a registry of the vehicle's parts by
 * type, loads a level additively and tells the level's scripts about each phase, and moves
 * GameManager's status through Intro, LevelView, Editor, Start, Simulation and Win or Fail. For a
 * run, StartSimulation saves the vehicle, groups rigidly attached parts into bodies and holds them
 * still. Letting go of the rope slider launches the vehicle, and FixedUpdate then spends energy,
 * pushes the vehicle, feeds challenge objectives and checks for failure until a touch on the
 * "Objective" object or a failure ends the run. Results go to GameManager and, when online, to
 * GameServer before the result panels show. Replays rebuild the same bodies and hand them to
 * ReplayManager, under Unity physics or Box2D alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Minority;

// The in-level controller on "CarBody": the vehicle's parts and bodies, the loaded level and the game's flow through it.
public class TestVehicleInput : MonoBehaviour
{
	/// <summary>
	/// Two player slots, numbered 0 and 1.
	/// </summary>
	public enum Players
	{
		Player1,
		Player2
	}

	/// <summary>
	/// Engine sound moments; PickEngineSound turns each one into one event of a sound family, and
	/// any value past OutOfGas into the shut-down event.
	/// </summary>
	public enum EngineSoundEvents
	{
		Start,
		Throttle,
		Idle,
		OutOfGas,
		ShutDown
	}

	// Grinding state of one vehicle body (a part other than a wheel rubbing the level), recorded in replays.
	public class GrindingData
	{
		/// <summary>
		/// Set by SetBodyContact while the body has at least one level contact; SetGrinding clears
		/// it on every body when grinding stops.
		/// </summary>
		public bool emitterActive;
		/// <summary>
		/// Last position of a part of this body that was seen touching the level, written by
		/// SetBodyContact and CollisionStay.
		/// </summary>
		public Vector3 lastInterpolatedPosition;
		/// <summary>
		/// Refreshed from the body's rotation on each fixed step while the emitter is active.
		/// </summary>
		public Quaternion lastInterpolatedRotation = Quaternion.identity;
	}

	/// <summary>
	/// A part is the cockpit when its category name equals this exactly.
	/// </summary>
	private const string CockpitCategoryName = "Cockpits";
	/// <summary>
	/// Tag of the level object whose touch ends a run in success, under Unity contacts, triggers
	/// and Box2D contacts alike.
	/// </summary>
	private const string ObjectiveTag = "Objective";
	/// <summary>
	/// FindInLevel looks for objects of these two names to get the level's world limits.
	/// </summary>
	private const string TopLeftWorldLimitName = "TopLeftWorldLimit";
	private const string BottomRightWorldLimitName = "BottomRightWorldLimit";
	/// <summary>
	/// Average body speed below which, with no energy left, the stopped timer runs.
	/// </summary>
	private const float StoppedSpeed = 0.2f;

	public static bool showCollisionHelperDebugLines = false;

	// Vehicle
	public List<VehiclePartType> partTypes = new List<VehiclePartType>();
	/// <summary>
	/// Filled by Awake from partTypes and keyed by name; DestroyPhysics looks up a part's category
	/// here to put the part back under its type's object.
	/// </summary>
	[HideInInspector]
	public Dictionary<string, VehiclePartType> partTypesPerName = new Dictionary<string, VehiclePartType>();
	/// <summary>
	/// Each registered part once, in registration order; DestroyAllParts empties it from the end.
	/// </summary>
	[HideInInspector]
	public List<BaseVehiclePart> allParts = new List<BaseVehiclePart>();
	/// <summary>
	/// Parts per partType. The seven core types start with empty lists, so lookups of those types
	/// find a list even before any part registers.
	/// </summary>
	[HideInInspector]
	public Dictionary<Type, List<BaseVehiclePart>> parts = NewPartRegistry();
	/// <summary>
	/// One entry per physics body: the vehicle's bodies come first (index 0 is the cockpit's group
	/// when there is a cockpit), then the level's moving bodies.
	/// </summary>
	[HideInInspector]
	public List<RigidbodyInfo> rigidbodies = new List<RigidbodyInfo>();
	/// <summary>
	/// Only the vehicle's bodies have an entry here, so entry i belongs to rigidbodies[i].
	/// </summary>
	[HideInInspector]
	public List<GrindingData> grindingData = new List<GrindingData>();
	/// <summary>
	/// Mean speed of the vehicle's bodies, refreshed on each fixed step of a live run and set to 0
	/// when a run stops.
	/// </summary>
	[HideInInspector]
	public float averageVelocityMagnitude;
	/// <summary>
	/// Whether any wheel was grounded at the last check; UpdateWheelGrounded acts only when this
	/// changes.
	/// </summary>
	[HideInInspector]
	public bool wasWheelGrounded;
	// Unity physics by default: contacts then reach the vehicle through its parts' colliders (ForwardCollisionsToVehicle).
	public bool useNativeBox2DPhysics = false;
	/// <summary>
	/// Set once CreateWorld has hooked up a B2DWorld, so the world is set up only once.
	/// </summary>
	[HideInInspector]
	public bool nativeBox2DPhysicsInitialized = false;
	public bool useDebugVisuals = false;

	// Scene objects
	public VehicleEditor editor;
	/// <summary>
	/// Taken from this object in Awake when it is not set.
	/// </summary>
	public ReplayManager replayManager;
	/// <summary>
	/// Found in the scene in Start when it is not set; every camera call checks it for null.
	/// </summary>
	public TestCameraFollower cameraFollower;
	/// <summary>
	/// Its value becomes the launch ratio when it is let go; it is reset to 0 at each start and at
	/// each launch.
	/// </summary>
	public UISlider ropeSlider;
	public GameObject screenShotCamera;
	/// <summary>
	/// When empty, wheel squealing is skipped, both in runs and in replays.
	/// </summary>
	public GameObject emitterPrefabSquealing;
	/// <summary>
	/// Made as plain root objects in Awake when they are not set, as is the one below.
	/// </summary>
	public GameObject topLeftDragScreenLimit;
	public GameObject bottomRightDragScreenLimit;
	/// <summary>
	/// Found by name in the level by LevelLoaded and cleared again by UnloadLevel, as is the one
	/// below.
	/// </summary>
	[HideInInspector]
	public GameObject topLeftWorldLimit;
	[HideInInspector]
	public GameObject bottomRightWorldLimit;

	// Level
	[HideInInspector]
	public string levelName = string.Empty;
	[HideInInspector]
	public LevelData levelData;
	/// <summary>
	/// -1 while no level is loaded; it names the level in server score and replay requests.
	/// </summary>
	[HideInInspector]
	public int levelDatabaseIndex = -1;
	/// <summary>
	/// Every LevelScript under the level's roots, including inactive ones, in the order found; each
	/// one's index here becomes its uniqueIndex.
	/// </summary>
	[HideInInspector]
	public List<LevelScript> levelScripts = new List<LevelScript>();
	/// <summary>
	/// The first DropZone among the level scripts, or null.
	/// </summary>
	[HideInInspector]
	public DropZone levelDropZone;
	/// <summary>
	/// Triggers the vehicle is inside; each appears once, however many contacts it has with them.
	/// </summary>
	[HideInInspector]
	public List<CameraTrigger> currentCameraTriggers = new List<CameraTrigger>();
	[HideInInspector]
	public bool editorLevelTutorialDone = false;

	// Runs and results
	[HideInInspector]
	public float LaunchRatio;
	/// <summary>
	/// Time.time at the launch; the run's length and its timeout are measured from it.
	/// </summary>
	[HideInInspector]
	public float startTime;
	/// <summary>
	/// Run length rounded to the objectives' decimal places, or the replay's stored time while a
	/// replay plays.
	/// </summary>
	[HideInInspector]
	public float finishTime;
	/// <summary>
	/// -1 when there is no best: the story best time, or the challenge's local result time.
	/// </summary>
	[HideInInspector]
	public float bestTime = -1.0f;
	/// <summary>
	/// Best time before this run; 0 or less means there was none.
	/// </summary>
	[HideInInspector]
	public float previousBestTime = -1.0f;
	[HideInInspector]
	public bool newBest = false;
	/// <summary>
	/// Set by EndSimulation; true only when the run failed on maximumSimulationDuration.
	/// </summary>
	[HideInInspector]
	public bool failedBecauseTooLong = false;
	/// <summary>
	/// Null until a score request answers; an empty list when the server has no result yet.
	/// </summary>
	[HideInInspector]
	public List<StoryScoreData> storyScores;
	[HideInInspector]
	public OnlineChallengeResult lastResult;
	/// <summary>
	/// Set while the end-of-run popup exists; CanRetry refuses while it is set.
	/// </summary>
	[HideInInspector]
	public SuccessPopup successPopup;
	/// <summary>
	/// Set only by RequestStoryReplay's argument; every other entry point clears it.
	/// </summary>
	[HideInInspector]
	public bool requestReplayReturnToMenu = false;

	/// <summary>
	/// Seconds from the launch after which the run fails as too long.
	/// </summary>
	[SerializeField]
	private float maximumSimulationDuration = 60.0f;
	/// <summary>
	/// Speed added along +x to each vehicle body at a full pull of the rope (ratio 1).
	/// </summary>
	[SerializeField]
	private float maximumLaunchSpeed = 20.0f;
	/// <summary>
	/// Seconds after the launch during which powered engines show Propulsion rather than Running.
	/// </summary>
	[SerializeField]
	private float launchPropulsionDuration = 0.5f;
	/// <summary>
	/// Seconds the vehicle must stay stopped with no energy left before the run fails.
	/// </summary>
	[SerializeField]
	private float stoppedDurationForFailure = 1.0f;

	/// <summary>
	/// Top objects that appeared with the last level load; UnloadLevel destroys them.
	/// </summary>
	private List<GameObject> levelRoots = new List<GameObject>();
	/// <summary>
	/// Snapshot of the top objects taken just before the additive load, compared in LevelLoaded.
	/// </summary>
	private HashSet<GameObject> rootsBeforeLoad = new HashSet<GameObject>();
	private LevelCameraConfigurations cameraConfigurations;
	private CameraPath introPath;
	private GameObject introCameraTarget;
	/// <summary>
	/// Number of contacts inside each camera trigger; the trigger's context stays with the camera
	/// while the count is above 0.
	/// </summary>
	private Dictionary<CameraTrigger, int> cameraTriggerCounts = new Dictionary<CameraTrigger, int>();

	/// <summary>
	/// True from the end of BuildPhysics until StopSimulation; without it, FixedUpdate drives
	/// nothing.
	/// </summary>
	private bool simulationBuilt = false;
	/// <summary>
	/// Makes DestroyPhysics do nothing when nothing has been built since the last teardown.
	/// </summary>
	private bool physicsBuilt = false;
	/// <summary>
	/// Index, into rigidbodies, of the vehicle body each part was put in.
	/// </summary>
	private Dictionary<BaseVehiclePart, int> partBodyIndices = new Dictionary<BaseVehiclePart, int>();
	/// <summary>
	/// Level contacts per vehicle body, never below 0.
	/// </summary>
	private List<int> bodyContactCounts = new List<int>();
	/// <summary>
	/// Level contacts of non-wheel parts over the whole vehicle; above 0 means grinding.
	/// </summary>
	private int partContactCount = 0;
	private bool grinding = false;
	/// <summary>
	/// Magnetic fields the vehicle is in; the boost sound starts at 1 and stops at 0.
	/// </summary>
	private int magneticFieldCount = 0;
	/// <summary>
	/// The vehicle as it stood at the start of the run, before its parts were moved into body
	/// objects.
	/// </summary>
	private VehicleData launchVehicleData;
	/// <summary>
	/// The vehicle a replay rebuilds: the launch vehicle after a live run, or the one read with a
	/// downloaded replay.
	/// </summary>
	private VehicleData replayVehicleData;

	/// <summary>
	/// Energy spent in this run, capped at the starting energy.
	/// </summary>
	private float energyUsed = 0.0f;
	/// <summary>
	/// Makes the out-of-gas sound play once per run.
	/// </summary>
	private bool outOfEnergyNotified = false;
	/// <summary>
	/// Time.time at the launch; the Propulsion window counts from it.
	/// </summary>
	private float launchTime;
	/// <summary>
	/// Seconds of the current stretch stopped with no energy; any moving step resets it.
	/// </summary>
	private float stoppedTime;
	/// <summary>
	/// Highest average body speed seen in this run.
	/// </summary>
	private float topSpeed;
	/// <summary>
	/// Seconds with no grounded wheel and no part touching the level.
	/// </summary>
	private float airTime;
	/// <summary>
	/// Launches since the level load or the last editor visit; passed to the pull and editor
	/// tracking.
	/// </summary>
	private int ropePullCount = 0;

	/// <summary>
	/// True while a result is being sent or scores fetched; CanRetry refuses meanwhile.
	/// </summary>
	private bool resultPending = false;
	/// <summary>
	/// Set when the end popup closed while results were still pending, so OnResultsReady opens the
	/// results then.
	/// </summary>
	private bool showResultsWhenReady = false;
	private bool improvedScore = false;
	private bool justBeatOpponent = false;
	private bool sentResultThisTurn = false;
	/// <summary>
	/// Incremented before each score request, so each request gets a new id.
	/// </summary>
	private int scoreRequestId = 0;
	private Popup waitingPopup;

	/// <summary>
	/// Music event last posted; RequestMenuMusic compares with it to avoid posting again.
	/// </summary>
	private uint currentMusicEvent = 0;
	private bool menuMusicPlaying = false;

	/// <summary>
	/// Starts the registry with empty lists for the core part types, so code that indexes parts by
	/// those types does not miss a key.
	/// </summary>
	private static Dictionary<Type, List<BaseVehiclePart>> NewPartRegistry()
	{
		Dictionary<Type, List<BaseVehiclePart>> registry = new Dictionary<Type, List<BaseVehiclePart>>();
		registry[typeof(ChassisPart)] = new List<BaseVehiclePart>();
		registry[typeof(Connector)] = new List<BaseVehiclePart>();
		registry[typeof(RotatingJointConnector)] = new List<BaseVehiclePart>();
		registry[typeof(Wheel)] = new List<BaseVehiclePart>();
		registry[typeof(Engine)] = new List<BaseVehiclePart>();
		registry[typeof(EnergySource)] = new List<BaseVehiclePart>();
		registry[typeof(SimpleVehiclePart)] = new List<BaseVehiclePart>();
		return registry;
	}

	/// <summary>
	/// Makes this component GameManager's vehicle before its own Start runs.
	/// </summary>
	void Awake()
	{
		GameManager.Instance.vehicle = this;

		if (replayManager == null)
		{
			replayManager = GetComponent<ReplayManager>();
		}

		// Each part type keeps its parts under a child object named after it, as VehicleData reads and writes them.
		partTypesPerName.Clear();
		foreach (VehiclePartType partType in partTypes)
		{
			if (partType.parent == null)
			{
				// A child already bearing the type's name is reused, so a scene that has it gets
				// no second object.
				Transform existing = transform.Find(partType.name);
				if (existing != null)
				{
					partType.parent = existing.gameObject;
				}
				else
				{
					partType.parent = new GameObject(partType.name);
					partType.parent.transform.parent = transform;
					partType.parent.transform.localPosition = Vector3.zero;
				}
			}
			// A later part type of the same name replaces the earlier one in this lookup.
			partTypesPerName[partType.name] = partType;
		}

		if (topLeftDragScreenLimit == null)
		{
			topLeftDragScreenLimit = new GameObject("TopLeftDragScreenLimit");
		}
		if (bottomRightDragScreenLimit == null)
		{
			bottomRightDragScreenLimit = new GameObject("BottomRightDragScreenLimit");
		}
	}

	/// <summary>
	/// Finds the editor and camera follower when the scene did not give them, then applies the
	/// saved volumes.
	/// </summary>
	void Start()
	{
		if (editor == null)
		{
			editor = FindObjectOfType(typeof(VehicleEditor)) as VehicleEditor;
		}
		if (cameraFollower == null)
		{
			cameraFollower = FindObjectOfType(typeof(TestCameraFollower)) as TestCameraFollower;
		}

		ApplySoundSettings();
	}

	#region Part registry

	/// <summary>
	/// Adds a part at most once to allParts and once to its type's list; a type with no list yet
	/// gets a new one.
	/// </summary>
	public void RegisterPart(BaseVehiclePart in_part)
	{
		if (!allParts.Contains(in_part))
		{
			allParts.Add(in_part);
		}

		List<BaseVehiclePart> typeParts;
		if (!parts.TryGetValue(in_part.partType, out typeParts))
		{
			typeParts = new List<BaseVehiclePart>();
			parts[in_part.partType] = typeParts;
		}
		if (!typeParts.Contains(in_part))
		{
			typeParts.Add(in_part);
		}
	}

	/// <summary>
	/// Removing a part that is not registered changes nothing; the type's list stays even when it
	/// empties.
	/// </summary>
	public void UnregisterPart(BaseVehiclePart in_part)
	{
		allParts.Remove(in_part);

		List<BaseVehiclePart> typeParts;
		if (in_part.partType != null && parts.TryGetValue(in_part.partType, out typeParts))
		{
			typeParts.Remove(in_part);
		}
	}

	public BaseVehiclePart FindPartWithId(int in_id)
	{
		// First part, in registration order, that still exists and has that id; null when there is
		// none.
		return allParts.Find(x => x != null && x.partId == in_id);
	}

	/// <summary>
	/// First SimpleVehiclePart, in registration order, that is not destroyed and is in the cockpit
	/// category.
	/// </summary>
	public SimpleVehiclePart GetCockpit()
	{
		foreach (BaseVehiclePart part in parts[typeof(SimpleVehiclePart)])
		{
			if (part != null && !part.partWasDestroyed && part.GetCategoryName() == CockpitCategoryName)
			{
				return (SimpleVehiclePart)part;
			}
		}
		return null;
	}

	public bool HasCockpit()
	{
		return GetCockpit() != null;
	}

	public void RemoveCockpit()
	{
		SimpleVehiclePart cockpit = GetCockpit();
		// Repeats until GetCockpit finds none, so every cockpit goes; each destroyed cockpit has
		// to stop being found, through partWasDestroyed, for the loop to end.
		while (cockpit != null)
		{
			cockpit.DestroyPart();
			cockpit = GetCockpit();
		}
	}

	/// <summary>
	/// True when any wheel turns either way; any other wheelPower value counts as unpowered.
	/// </summary>
	public bool HasPoweredWheel()
	{
		foreach (Wheel wheel in parts[typeof(Wheel)])
		{
			if (wheel.wheelPower == WheelPower.Clockwise || wheel.wheelPower == WheelPower.CounterClockwise)
			{
				return true;
			}
		}
		return false;
	}

	// Separate bodies: parts that no chain of connections (parents and children) links together.
	public bool HasSeparateBodies()
	{
		// No parts counts as not separate.
		if (allParts.Count == 0)
		{
			return false;
		}

		// Links go both ways, so an attachment listed by only one of two parts still joins them;
		// attached parts outside allParts are ignored.
		Dictionary<BaseVehiclePart, List<BaseVehiclePart>> links = new Dictionary<BaseVehiclePart, List<BaseVehiclePart>>();
		foreach (BaseVehiclePart part in allParts)
		{
			links[part] = new List<BaseVehiclePart>();
		}
		foreach (BaseVehiclePart part in allParts)
		{
			foreach (BaseVehiclePart attached in part.GetAllAttachedParts())
			{
				if (attached != null && links.ContainsKey(attached))
				{
					links[part].Add(attached);
					links[attached].Add(part);
				}
			}
		}

		// A walk from the first part that reaches fewer than all parts means two or more groups;
		// for example, parts A-B plus C give a group of 2 against 3.
		return CollectGroup(allParts[0], links).Count != allParts.Count;
	}

	public float GetTotalVehicleMass()
	{
		float mass = 0.0f;
		foreach (BaseVehiclePart part in allParts)
		{
			mass += part.mass;
		}
		return mass;
	}

	/// <summary>
	/// Sum of the engines' maxForce values.
	/// </summary>
	public float GetTotalVehiclePower()
	{
		float power = 0.0f;
		foreach (Engine engine in parts[typeof(Engine)])
		{
			power += engine.maxForce;
		}
		return power;
	}

	/// <summary>
	/// Sum of the energy sources' initial energy; GetRemainingEnergy subtracts energyUsed from it.
	/// </summary>
	public float GetStartingEnergy()
	{
		float energy = 0.0f;
		foreach (EnergySource energySource in parts[typeof(EnergySource)])
		{
			energy += energySource.initialEnergy;
		}
		return energy;
	}

	public float GetRemainingEnergy()
	{
		// Never below 0: 100 at the start with 120 used gives 0.
		return Mathf.Max(0.0f, GetStartingEnergy() - energyUsed);
	}

	public bool HasRemainingEnergy()
	{
		return GetRemainingEnergy() > 0.0f;
	}

	/// <summary>
	/// Starts from the first enabled collider rather than from the vehicle's own position, so that
	/// point is not enclosed; with no such collider, the part positions are used instead.
	/// </summary>
	public Bounds GetVehicleBounds()
	{
		Bounds bounds = new Bounds(transform.position, Vector3.zero);
		bool found = false;
		foreach (BaseVehiclePart part in allParts)
		{
			foreach (Collider partCollider in part.myColliders)
			{
				if (partCollider == null || !partCollider.enabled)
				{
					continue;
				}
				if (found)
				{
					bounds.Encapsulate(partCollider.bounds);
				}
				else
				{
					bounds = partCollider.bounds;
					found = true;
				}
			}
		}
		return found ? bounds : GetPartPositionsBounds();
	}

	/// <summary>
	/// The same rule as GetVehicleBounds, with the parts' renderers; parts with no renderer list
	/// are skipped.
	/// </summary>
	public Bounds GetVehicleBoundsFromRenderers()
	{
		Bounds bounds = new Bounds(transform.position, Vector3.zero);
		bool found = false;
		foreach (BaseVehiclePart part in allParts)
		{
			if (part.myRenderers == null)
			{
				continue;
			}
			foreach (Renderer partRenderer in part.myRenderers)
			{
				if (partRenderer == null)
				{
					continue;
				}
				if (found)
				{
					bounds.Encapsulate(partRenderer.bounds);
				}
				else
				{
					bounds = partRenderer.bounds;
					found = true;
				}
			}
		}
		return found ? bounds : GetPartPositionsBounds();
	}

	/// <summary>
	/// Only points are enclosed, so a single part gives a box of zero size at its position.
	/// </summary>
	private Bounds GetPartPositionsBounds()
	{
		if (allParts.Count == 0)
		{
			return new Bounds(transform.position, Vector3.zero);
		}
		Bounds bounds = new Bounds(allParts[0].transform.position, Vector3.zero);
		foreach (BaseVehiclePart part in allParts)
		{
			bounds.Encapsulate(part.transform.position);
		}
		return bounds;
	}

	/// <summary>
	/// Clears used energy, sets the cockpit animation for the current status (Editor in the editor,
	/// else Idle) and retargets the camera.
	/// </summary>
	public void VehicleLoaded()
	{
		energyUsed = 0.0f;
		SetCockpitAnimationState(GameManager.Instance.gameStatus == GameStatus.Editor ? PartAnimationState.Editor : PartAnimationState.Idle);
		SetCameraTarget();
	}

	private void DestroyAllParts()
	{
		// Takes parts from the end; null entries are dropped, and live parts leave the list
		// through UnregisterPart, which ends the loop.
		while (allParts.Count > 0)
		{
			BaseVehiclePart part = allParts[allParts.Count - 1];
			if (part == null)
			{
				allParts.RemoveAt(allParts.Count - 1);
				continue;
			}
			// no update until it is destroyed at the end of the frame: its connections are gone
			part.enabled = false;
			part.DestroyPart();
			UnregisterPart(part);
		}
	}

	// The editor's load destroys the parts it replaces: they no longer update until they are gone at the end of the frame.
	private void LoadSavedVehicle()
	{
		// A copy taken before the load, because the load changes allParts and destroys the parts
		// it replaces.
		List<BaseVehiclePart> previousParts = new List<BaseVehiclePart>(allParts);
		editor.LoadVehicleForLevel();
		foreach (BaseVehiclePart part in previousParts)
		{
			if (part != null && part.partWasDestroyed)
			{
				part.enabled = false;
			}
		}
	}

	private void LoadVehicleFromData(VehicleData in_data)
	{
		// The old parts go first, the data makes the new ones, and parenting is restored over a
		// copy of the list once every part exists.
		DestroyAllParts();
		in_data.LoadValues(this);
		foreach (BaseVehiclePart part in allParts.ToArray())
		{
			part.ReestablishParenting();
		}
		VehicleLoaded();
	}

	#endregion

	#region Level

	public void LoadLevel(string in_levelName)
	{
		// The previous level, its run and its parts are cleared first; then the results are reset
		// from the new level's best.
		UnloadLevel();

		levelName = in_levelName;
		levelData = LevelsManager.Instance.GetLevelData(in_levelName);
		levelDatabaseIndex = LevelsManager.Instance.GetLevelDatabaseId(in_levelName);
		editorLevelTutorialDone = false;
		ropePullCount = 0;
		requestReplayReturnToMenu = false;
		sentResultThisTurn = false;
		ResetResults();

		// The level's objects are the top objects that appear with the load.
		rootsBeforeLoad = new HashSet<GameObject>(GetRootObjects());
		// The additive load completes later; LevelLoaded must run after it, and any root that
		// appears in between also counts as part of the level.
		Application.LoadLevelAdditive(in_levelName);
	}

	public void LevelLoaded()
	{
		levelRoots.Clear();
		// FindObjectsOfType returns only active objects, so an inactive root is in neither
		// snapshot and is not counted as level.
		foreach (GameObject root in GetRootObjects())
		{
			// The vehicle's own object is excluded even when it is new.
			if (root != gameObject && !rootsBeforeLoad.Contains(root))
			{
				levelRoots.Add(root);
			}
		}
		rootsBeforeLoad.Clear();

		levelScripts.Clear();
		levelDropZone = null;
		cameraConfigurations = null;
		foreach (GameObject root in levelRoots)
		{
			levelScripts.AddRange(root.GetComponentsInChildren<LevelScript>(true));
			// The first camera configurations found across the level's roots win; later ones are
			// ignored.
			if (cameraConfigurations == null)
			{
				LevelCameraConfigurations[] configurations = root.GetComponentsInChildren<LevelCameraConfigurations>(true);
				if (configurations.Length > 0)
				{
					cameraConfigurations = configurations[0];
				}
			}
		}
		// uniqueIndex follows the order found, and the first DropZone in that order becomes
		// levelDropZone.
		for (int i = 0; i < levelScripts.Count; i++)
		{
			levelScripts[i].uniqueIndex = i;
			if (levelDropZone == null && levelScripts[i] is DropZone)
			{
				levelDropZone = (DropZone)levelScripts[i];
			}
		}

		// The level's camera context is added here and removed again in UnloadLevel.
		if (cameraConfigurations != null && cameraConfigurations.context != null && cameraFollower != null)
		{
			cameraFollower.AddContext(cameraConfigurations.context);
		}

		// The level marks its camera limits with objects of these names.
		topLeftWorldLimit = FindInLevel(TopLeftWorldLimitName);
		bottomRightWorldLimit = FindInLevel(BottomRightWorldLimitName);

		GameManager.Instance.LevelLoaded();
		if (editor != null)
		{
			editor.LevelLoaded();
		}

		// Loading ends in LevelView, after GameManager and the editor have heard of the level.
		SetGameStatus(GameStatus.LevelView);
	}

	public void UnloadLevel()
	{
		// The intro and run stop first; then the level scripts hear OnWillDestroyLevel while their
		// objects still exist, before Destroy removes the roots at the end of the frame.
		EndIntro();
		StopSimulation();

		foreach (LevelScript script in levelScripts)
		{
			if (script != null)
			{
				script.OnWillDestroyLevel();
			}
		}
		foreach (GameObject root in levelRoots)
		{
			if (root != null)
			{
				Destroy(root);
			}
		}
		levelRoots.Clear();
		levelScripts.Clear();
		levelDropZone = null;
		topLeftWorldLimit = null;
		bottomRightWorldLimit = null;

		// Removes the camera context that LevelLoaded added, before the configurations are
		// forgotten.
		if (cameraConfigurations != null && cameraConfigurations.context != null && cameraFollower != null)
		{
			cameraFollower.RemoveContext(cameraConfigurations.context);
		}
		cameraConfigurations = null;

		// The parts go with the level; GameManager's collectible lists and gear slots are then
		// emptied, with three empty gear entries.
		DestroyAllParts();

		GameManager gameManager = GameManager.Instance;
		gameManager.allCollectiblesInLevel.Clear();
		gameManager.accumulatableCollectiblesInLevel.Clear();
		gameManager.allGearsInLevel = new Collectible[3];

		levelName = string.Empty;
		levelData = null;
		levelDatabaseIndex = -1;
	}

	/// <summary>
	/// Does nothing under Unity physics or once a world is set up; contacts from the world reach
	/// HandleBeginContact.
	/// </summary>
	public void CreateWorld()
	{
		if (!useNativeBox2DPhysics || nativeBox2DPhysicsInitialized)
		{
			return;
		}

		B2DWorld world = GetComponent<B2DWorld>();
		if (world == null)
		{
			world = gameObject.AddComponent<B2DWorld>();
		}
		world.beginContact = HandleBeginContact;
		GameManager.Instance.b2dWorld = world;
		nativeBox2DPhysicsInitialized = true;
	}

	/// <summary>
	/// Scans every active Transform and keeps those without a parent.
	/// </summary>
	private List<GameObject> GetRootObjects()
	{
		List<GameObject> roots = new List<GameObject>();
		foreach (UnityEngine.Object found in FindObjectsOfType(typeof(Transform)))
		{
			Transform foundTransform = (Transform)found;
			if (foundTransform.parent == null)
			{
				roots.Add(foundTransform.gameObject);
			}
		}
		return roots;
	}

	/// <summary>
	/// Roots are matched by name first, then searched deep; the first match in levelRoots order
	/// wins, and destroyed roots are skipped.
	/// </summary>
	private GameObject FindInLevel(string in_name)
	{
		foreach (GameObject root in levelRoots)
		{
			if (root == null)
			{
				continue;
			}
			if (root.name == in_name)
			{
				return root;
			}
			Transform found = Util.FindChildRecursive(root.transform, in_name);
			if (found != null)
			{
				return found.gameObject;
			}
		}
		return null;
	}

	#endregion

	#region Game flow

	// The only writer of GameManager.gameStatus.
	public void SetGameStatus(GameStatus in_status)
	{
		GameManager.Instance.gameStatus = in_status;
	}

	/// <summary>
	/// Any running intro ends first. The camera follows the path only when asked to, the level has
	/// a path and a camera exists; otherwise the intro ends at once.
	/// </summary>
	public void ShowIntro(bool in_playPath)
	{
		EndIntro();
		SetGameStatus(GameStatus.Intro);
		foreach (LevelScript script in levelScripts)
		{
			script.OnIntroStart();
		}

		introPath = cameraConfigurations != null ? cameraConfigurations.GetIntroCameraPath() : null;
		if (in_playPath && introPath != null && introPath.HasPath() && cameraFollower != null)
		{
			// The intro target object is made once and reused; the camera follows it along the
			// path.
			if (introCameraTarget == null)
			{
				introCameraTarget = new GameObject("IntroCameraTarget");
			}
			introPath.InitializeSpline();
			introPath.StartFollowPath(cameraFollower);
			introCameraTarget.transform.position = introPath.currentPosition;
			cameraFollower.target = introCameraTarget;
		}
		else
		{
			// The status was just set to Intro, so OnIntroDone goes ahead and moves on to
			// LevelView.
			OnIntroDone();
		}
	}

	public void OnIntroDone()
	{
		// Acts only in Intro: a second call, or one made after the status moved on, does nothing.
		if (GameManager.Instance.gameStatus != GameStatus.Intro)
		{
			return;
		}

		EndIntro();
		foreach (LevelScript script in levelScripts)
		{
			script.OnIntroDone();
		}
		SetGameStatus(GameStatus.LevelView);
	}

	/// <summary>
	/// introPath is cleared before SetCameraTarget, which returns early while an intro path is set.
	/// </summary>
	private void EndIntro()
	{
		if (introPath != null)
		{
			if (introPath.IsActive())
			{
				introPath.EndFollowPath();
			}
			introPath = null;
			SetCameraTarget();
		}
	}

	private void UpdateIntro()
	{
		if (introPath == null)
		{
			return;
		}

		// Moves the path on by the frame time; when it stops being active, the intro ends and the
		// camera goes back to the vehicle.
		introPath.UpdateFollowPath(Time.deltaTime);
		introCameraTarget.transform.position = introPath.currentPosition;
		if (!introPath.IsActive())
		{
			OnIntroDone();
		}
	}

	public void RequestShowEditor(bool in_trackButton)
	{
		if (in_trackButton)
		{
			// Tracking gets the number of launches since the last editor visit before it is reset
			// to 0.
			GameManager.Instance.TrackEditorButton(levelName, ropePullCount);
		}
		ropePullCount = 0;
		requestReplayReturnToMenu = false;

		EndIntro();
		StopSimulation();
		// The status is Editor before the editor starts, so the later SetCameraTarget points the
		// camera at this object.
		SetGameStatus(GameStatus.Editor);
		RequestChapterMusic(MusicCue.EditorEnter);
		editor.InitEditor();
		SetCockpitAnimationState(PartAnimationState.Editor);
		SetCameraTarget();
	}

	public void RequestEditor()
	{
		RequestShowEditor(true);
	}

	/// <summary>
	/// Only the status and cockpit animation change; the level and vehicle are left as they are.
	/// </summary>
	public void RequestLevelView()
	{
		SetGameStatus(GameStatus.LevelView);
		SetCockpitAnimationState(PartAnimationState.Idle);
	}

	// From the editor the vehicle is the one just built; otherwise the player's saved vehicle for the level is loaded first.
	public void StartSimulation(bool in_fromEditor)
	{
		EndIntro();
		// Tears down the previous run's bodies and replay state before the vehicle is loaded
		// again.
		StopSimulation();
		if (!in_fromEditor)
		{
			LoadSavedVehicle();
		}

		// Saved before BuildPhysics moves the parts into body objects; EndSimulation keeps it for
		// the replay and for the story best data.
		launchVehicleData = new VehicleData();
		launchVehicleData.SaveValues(this);

		energyUsed = 0.0f;
		outOfEnergyNotified = false;
		stoppedTime = 0.0f;
		topSpeed = 0.0f;
		airTime = 0.0f;
		finishTime = 0.0f;
		failedBecauseTooLong = false;
		newBest = false;
		LaunchRatio = 0.0f;

		// Collectibles always reset; challenge objectives are switched on and reset only in
		// challenge games.
		GameManager.Instance.ResetCollectibles();
		if (GameManager.Instance.gameType == GameType.Challenge)
		{
			ObjectiveManager.Instance.handleObjectives = true;
			ObjectiveManager.Instance.ResetCurrentValues();
			foreach (BaseObjective objective in ObjectiveManager.Instance.currentObjectives)
			{
				objective.RemoveUpdatedMark();
			}
		}

		// Level scripts hear OnSimulationStart before the bodies exist, and OnVehiclePlaced and
		// OnVehicleStabilized after.
		foreach (LevelScript script in levelScripts)
		{
			script.OnSimulationStart(this);
		}

		BuildPhysics();

		foreach (LevelScript script in levelScripts)
		{
			script.OnVehiclePlaced();
		}
		// The vehicle is held still where it is placed until the launch, so it is stable as soon as it is placed.
		foreach (LevelScript script in levelScripts)
		{
			script.OnVehicleStabilized();
		}

		if (ropeSlider != null)
		{
			ropeSlider.sliderValue = 0.0f;
		}

		// In Start status, Update polls the rope; the engines idle until the launch.
		SetGameStatus(GameStatus.Start);
		foreach (Engine engine in parts[typeof(Engine)])
		{
			engine.SetEngineState(EngineState.Idle);
		}
		CallEngineSoundEvent(EngineSoundEvents.Idle, false);
		SetCockpitAnimationState(PartAnimationState.Idle);
		SetCameraTarget();
	}

	// The rope is pulled with the slider and the vehicle leaves when it is let go.
	private void UpdateRope()
	{
		if (ropeSlider == null)
		{
			return;
		}

		// A held mouse button 0 or any touch counts as still pulling; the first Update with
		// neither and a value above 0 launches, so a slider at 0.6 then released gives
		// Launch(0.6).
		bool ropeHeld = Input.GetMouseButton(0) || Input.touchCount > 0;
		if (!ropeHeld && ropeSlider.sliderValue > 0.0f)
		{
			Launch(ropeSlider.sliderValue);
		}
	}

	private void Launch(float in_ratio)
	{
		// The slider returns to 0 at once, so UpdateRope cannot launch twice.
		LaunchRatio = in_ratio;
		ropeSlider.sliderValue = 0.0f;
		ropePullCount++;
		if (GameManager.Instance.storyLevelStats != null)
		{
			GameManager.Instance.storyLevelStats.totalTries++;
		}
		// Opens the determinism log for this level with the ratio, counting frames from 0.
		DeterminismLogger.Open(levelName);
		DeterminismLogger.SetLaunchRatio(LaunchRatio);
		DeterminismLogger.frameIndexSinceLaunch = 0;

		// Bodies are released before speed is added, because held Unity bodies are kinematic with
		// zero speed and held Box2D bodies are static.
		SetVehicleBodiesHeld(false);
		foreach (RigidbodyInfo info in rigidbodies)
		{
			if (!info.levelBody)
			{
				// Only vehicle bodies get the push along +x: ratio 0.5 with maximumLaunchSpeed 20
				// adds 10 to the current velocity.
				SetBodyVelocity(info, GetBodyVelocity(info) + Vector3.right * (LaunchRatio * maximumLaunchSpeed));
			}
		}
		// Updated without a replay event, since the replay is only started further down.
		UpdateWheelGrounded(false);

		// The same steps as ReplayManager.ShowReplay, which plays them again at the start of a replay.
		foreach (Engine engine in parts[typeof(Engine)])
		{
			engine.SetEngineState(EngineState.Propulsion);
		}
		CallEngineSoundEvent(EngineSoundEvents.Start, false);
		CallEngineSoundEvent(EngineSoundEvents.Throttle, false);
		PlayLaunchEffects();
		SetCockpitAnimationState(PartAnimationState.Driving);

		// startTime and launchTime are the same instant; the timeout uses the first and the
		// Propulsion window the second.
		startTime = Time.time;
		launchTime = Time.time;
		replayManager.InitializeReplay();
		// The status becomes Simulation only after the replay is started, so FixedUpdate and
		// contacts act only from here on.
		SetGameStatus(GameStatus.Simulation);

		foreach (LevelScript script in levelScripts)
		{
			script.OnVehicleLaunch();
		}

		GameManager.Instance.TrackPullRope(this);
	}

	public void PlayLaunchEffects()
	{
		// Posts the chapter's physics-start cue as a vehicle sound, without recording it.
		PostVehicleSound(GetChapterMusicEvent(MusicCue.PhysicsStart), false);
	}

	public bool CanRetry()
	{
		// No retry during the intro, while the end popup exists, or while results are pending; in
		// a challenge, only on the local player's turn.
		if (GameManager.Instance.gameStatus == GameStatus.Intro || successPopup != null || resultPending)
		{
			return false;
		}
		if (GameManager.Instance.gameType == GameType.Challenge && GameManager.Instance.currentChallenge != null)
		{
			return GameManager.Instance.currentChallenge.IsLocalTurn();
		}
		return true;
	}

	// A retry costs GameServer.CostForTry coins.
	public void RequestRetry()
	{
		if (!CanRetry())
		{
			return;
		}

		// A cost of 0 or less retries at once; otherwise the spend runs as a coroutine and
		// OnRetryCoinsSpent gets its outcome.
		int cost = GameServer.Instance.CostForTry();
		if (cost > 0)
		{
			string reason = GameManager.Instance.gameType == GameType.Challenge ? "challenge_retry" : "story_retry";
			StartCoroutine(GameServer.Instance.SpendCoins(cost, false, reason, OnRetryCoinsSpent, RequestRetry));
		}
		else
		{
			DoRetry();
		}
	}

	private void OnRetryCoinsSpent(bool in_success)
	{
		// A failed spend leaves everything as it is.
		if (!in_success)
		{
			return;
		}

		ShowInterfacePanel();
		MainMenuManager.instance.interfacePanel.PlayCoinAnim();

		OnlineChallenge challenge = GameManager.Instance.currentChallenge;
		if (GameManager.Instance.gameType == GameType.Challenge && challenge != null)
		{
			// The retry counter is raised locally and sent; the answer is not used.
			challenge.data.retryCounter++;
			StartCoroutine(GameServer.Instance.SetChallengeRetryCounter(challenge.data.id, challenge.data.retryCounter, delegate(SimpleRequest x) {}));
		}

		DoRetry();
	}

	private void DoRetry()
	{
		// Every retry reloads the saved vehicle through StartSimulation(false) and plays the retry
		// music cue.
		requestReplayReturnToMenu = false;
		ShowInterfacePanel();
		RequestChapterMusic(MusicCue.Retry);
		StartSimulation(false);
	}

	public void OnSuccess()
	{
		EndSimulation(true, false);
	}

	public void OnFailure(bool in_tooLong)
	{
		EndSimulation(false, in_tooLong);
	}

	private void EndSimulation(bool in_success, bool in_tooLong)
	{
		// Only a run in Simulation ends, so success and failure in the same step count once: the
		// first call wins.
		if (GameManager.Instance.gameStatus != GameStatus.Simulation)
		{
			return;
		}

		bool showingReplay = replayManager.showingReplay;
		// A replay reports its stored time; a live run reports the elapsed time rounded to the
		// objectives' decimal places.
		finishTime = showingReplay ? replayManager.replayData.finishTime : MathUtil.Round(Time.time - startTime, ObjectiveManager.FloatDecimalPlaces);
		failedBecauseTooLong = in_tooLong;
		SetGameStatus(in_success ? GameStatus.Win : GameStatus.Fail);
		replayManager.OnSimulationEnd(in_success);
		// Engines, sounds and the grinding effect stop and the log closes before any result is
		// worked out.
		EndRun(in_success ? PartAnimationState.Win : PartAnimationState.Fail, in_success ? AK.EVENTS.SUCCESS : AK.EVENTS.FAIL);

		if (!showingReplay)
		{
			// Results are saved only for live runs, never for replays; the replay of this run uses
			// the vehicle as launched.
			replayVehicleData = launchVehicleData;
			if (GameManager.Instance.gameType == GameType.Challenge)
			{
				OnChallengeRunEnded(in_success);
			}
			else
			{
				OnStoryRunEnded(in_success);
			}
		}

		// The popup shows for replays and live runs alike.
		ShowEndPopup();
	}

	/// <summary>
	/// Idles every engine, plays the shut-down sound and the win or fail animation and sound, stops
	/// grinding and closes the determinism log.
	/// </summary>
	private void EndRun(PartAnimationState in_animationState, uint in_soundId)
	{
		foreach (Engine engine in parts[typeof(Engine)])
		{
			engine.SetEngineState(EngineState.Idle);
		}
		CallEngineSoundEvent(EngineSoundEvents.ShutDown, false);
		SetCockpitAnimationState(in_animationState);
		PostVehicleSound(in_soundId, false);
		SetGrinding(false);
		DeterminismLogger.Close();
	}

	private void OnStoryRunEnded(bool in_success)
	{
		GameManager gameManager = GameManager.Instance;
		// -1 when the level has no best time yet.
		previousBestTime = gameManager.HasBestTimeForLevel(levelName) ? gameManager.GetBestTimeForLevel(levelName) : -1.0f;
		newBest = false;

		if (in_success)
		{
			// Read before any unlock, so that a challenge unlock caused by this success can be
			// told to the end panel.
			bool challengesWereUnlocked = gameManager.IsChallengeModeUnlocked();

			// No earlier best (0 or less) or a faster time: 12.5 before and 11.9 now gives a new
			// best with its vehicle and replay.
			newBest = previousBestTime <= 0.0f || finishTime < previousBestTime;
			if (newBest)
			{
				gameManager.SetBestTimeForLevel(levelName, finishTime);
				gameManager.SetBestTimeDirty(levelName, true);
				// The replay is stored cut down to GameServer.MaxReplayFramesForDatabase frames.
				gameManager.SetBestDataForLevel(levelName, launchVehicleData.ToBase64String(), replayManager.replayData.ToBase64String(GameServer.MaxReplayFramesForDatabase));
			}
			bestTime = gameManager.GetBestTimeForLevel(levelName);

			// Goes over a copy, since collectibles handle the success while the list may change.
			foreach (Collectible collectible in gameManager.allCollectiblesInLevel.ToArray())
			{
				collectible.OnLevelSuccess(levelName);
			}
			LevelsManager.Instance.UnlockNextLevel();

			if (!challengesWereUnlocked && gameManager.IsChallengeModeUnlocked())
			{
				MainMenuManager.instance.endOfLevelStoryPanel.justUnlockedChallenges = true;
			}
		}

		// Stats count every run: successes with their best time, or failures.
		GameManager.StoryLevelStats stats = gameManager.storyLevelStats;
		if (stats != null)
		{
			if (in_success)
			{
				stats.totalSuccess++;
				if (newBest)
				{
					stats.hasNewBestTime = 1;
					stats.isFirstBestTime = previousBestTime <= 0.0f ? 1 : 0;
				}
				stats.bestTime = bestTime;
			}
			else
			{
				stats.totalFailures++;
			}
		}
		// Results are sent in a coroutine; tracking is sent right away.
		StartCoroutine(SendStoryResults());
		gameManager.TrackStoryLevelResults();
	}

	private IEnumerator SendStoryResults()
	{
		GameServer server = GameServer.Instance;
		// Offline or signed out: results are ready at once, with no server call.
		if (!server.IsOnline() || server.CurrentUser == null)
		{
			OnResultsReady();
			yield break;
		}

		// A dirty best time is sent before the scores are fetched, so the scores can include it.
		resultPending = true;
		if (GameManager.Instance.IsBestTimeDirty(levelName))
		{
			yield return StartCoroutine(GameManager.Instance.SendDirtyScoreToServer(levelName, null));
		}

		StoryScoresRequest scores = null;
		// Each request gets a new id; the answer is caught by the delegate and handled after the
		// coroutine ends.
		yield return StartCoroutine(server.GetStoryScoresForLevel(++scoreRequestId, server.GetDefaultLeaderboardType(), levelDatabaseIndex,
			delegate(int in_requestId, StoryScoresRequest in_result) { scores = in_result; }));

		// On failure storyScores keeps its value; the server's "no result yet" error gives an
		// empty list instead.
		if (scores != null && scores.success)
		{
			storyScores = scores.storyscores;
		}
		else if (scores != null && scores.errorDetails == RequestErrorDetails.ServerError_NoStoryResultYet)
		{
			storyScores = new List<StoryScoreData>();
		}
		if (storyScores != null)
		{
			GameManager.Instance.OnStoryLevelCompletedWithScores();
		}

		OnResultsReady();
	}

	private void OnChallengeRunEnded(bool in_success)
	{
		OnlineChallenge challenge = GameManager.Instance.currentChallenge;
		ObjectiveManager objectiveManager = ObjectiveManager.Instance;
		// Only the first objective is judged; a failed run or no objective leaves every result
		// flag false.
		BaseObjective objective = objectiveManager.currentObjectives.Count > 0 ? objectiveManager.currentObjectives[0] : null;
		int localPlayerIndex = challenge.GetLocalPlayerIndex();

		improvedScore = false;
		justBeatOpponent = false;
		lastResult = null;

		if (in_success && objective != null)
		{
			OnlineChallengeResult previous = challenge.LocalResult();
			// Whether the local player was already winning before this run counts.
			bool wasWinning = GameManager.Instance.ComparePlayer(localPlayerIndex, previous, challenge.OpponentResult()) == PlayerComparison.Winner;

			// The run's final values go in before FinalizeValue, so the objective is finalized
			// with this run's numbers.
			SubmitObjectiveValues(localPlayerIndex, true);
			objective.FinalizeValue(localPlayerIndex);

			// the same score in less time is a better result too: the time breaks ties
			improvedScore = objective.WasUpdated() || (previous != null && objective.GetCurrentValueAsFloat() == objective.GetBestValueAsFloat(localPlayerIndex) && finishTime < previous.time);

			// lastResult is this run's own score; the best below uses the objective's best value.
			lastResult = new OnlineChallengeResult();
			lastResult.score = objective.GetCurrentValueAsFloat();
			lastResult.time = finishTime;
			lastResult.objectiveCleared = true;
			lastResult.hasReplay = true;

			if (improvedScore)
			{
				OnlineChallengeResult best = new OnlineChallengeResult();
				best.score = objective.GetBestValueAsFloat(localPlayerIndex);
				best.time = finishTime;
				best.objectiveCleared = true;
				best.hasReplay = true;
				challenge.SetLocalResult(best);
				bestTime = finishTime;

				string replayString = replayManager.replayData.ToBase64String(GameServer.MaxReplayFramesForDatabase);
				// Only an improved result is sent, with its launch vehicle and a replay cut to the
				// database frame limit.
				StartCoroutine(SendChallengeResult(challenge, localPlayerIndex, best, launchVehicleData, replayString));
			}
			// True only when this run turned a non-winning position into a win against the
			// opponent.
			justBeatOpponent = !wasWinning && GameManager.Instance.ComparePlayer(localPlayerIndex, challenge.LocalResult(), challenge.OpponentResult()) == PlayerComparison.Winner;
		}

		// The round results panel gets the flags now; ShowResultsPanel sets them again when it
		// opens it.
		ChallengeRoundResult roundResults = MainMenuManager.instance.roundResultsPanel;
		roundResults.wasInGame = true;
		roundResults.fromReplay = false;
		roundResults.improvedScore = improvedScore;
		roundResults.justBeatOpponent = justBeatOpponent;
	}

	private IEnumerator SendChallengeResult(OnlineChallenge in_challenge, int in_playerIndex, OnlineChallengeResult in_result, VehicleData in_vehicleData, string in_replayString)
	{
		// Offline: results are ready at once and nothing is sent.
		if (!GameServer.Instance.IsOnline())
		{
			OnResultsReady();
			yield break;
		}

		resultPending = true;
		ChallengeRequest request = null;
		yield return StartCoroutine(GameServer.Instance.SendChallengeResult(in_challenge.data.id, in_challenge.data.turnCounter, in_playerIndex,
			in_result, in_vehicleData, in_replayString, delegate(ChallengeRequest x) { request = x; }));

		if (request != null && request.success)
		{
			// A successful send lets EndChallengeTurn end the turn later, and the server's copy of
			// the challenge replaces the local one.
			sentResultThisTurn = true;
			if (request.challenge != null)
			{
				in_challenge.data = request.challenge;
			}
		}
		else if (request != null)
		{
			// Server errors go to GameManager; a null answer is only followed by OnResultsReady.
			GameManager.Instance.HandleServerError(request.errorDetails, null, null, false);
		}

		OnResultsReady();
	}

	private void OnResultsReady()
	{
		// Clears the pending flag; in a challenge the popup's waiting text goes, and results the
		// player already asked for open now.
		resultPending = false;
		if (successPopup != null && GameManager.Instance.gameType == GameType.Challenge)
		{
			successPopup.waitingPopupString = string.Empty;
		}
		if (showResultsWhenReady)
		{
			showResultsWhenReady = false;
			RemoveWaitingPopup();
			ShowResultsPanel();
		}
	}

	// Story results always come back here when the popup closes (its own way leads to the challenge results).
	private void ShowEndPopup()
	{
		// The cast gives null when the inserted popup is not a SuccessPopup, and then no popup
		// state is set.
		successPopup = PopupManager.instance.InsertSuccessPopup() as SuccessPopup;
		if (successPopup == null)
		{
			return;
		}

		successPopup.justBeatOpponent = justBeatOpponent;
		// The waiting text shows after live story runs, and after challenge runs only while
		// results are pending.
		if (!replayManager.showingReplay && (GameManager.Instance.gameType != GameType.Challenge || resultPending))
		{
			successPopup.waitingPopupString = Localization.instance.Get("Popup_Updating");
		}
	}

	public void OnSuccessClosedWithPendingWaitMessage(string in_message)
	{
		// With results still pending, a waiting popup shows and OnResultsReady opens the results
		// later; otherwise they open now.
		if (resultPending)
		{
			RemoveWaitingPopup();
			waitingPopup = PopupManager.instance.InsertWaitingPopup(in_message);
			showResultsWhenReady = true;
		}
		else
		{
			ShowResultsPanel();
		}
	}

	private void ShowResultsPanel()
	{
		if (GameManager.Instance.gameType == GameType.Challenge)
		{
			// A challenge shows its round results with this run's flags; a story level shows its
			// end panel.
			ChallengeRoundResult roundResults = MainMenuManager.instance.roundResultsPanel;
			roundResults.wasInGame = true;
			roundResults.fromReplay = false;
			roundResults.improvedScore = improvedScore;
			roundResults.justBeatOpponent = justBeatOpponent;
			MainMenuManager.instance.ShowPanel(roundResults);
		}
		else
		{
			MainMenuManager.instance.ShowEndOfStoryLevelPanel(false);
		}
	}

	public void BackToLevelSelect()
	{
		// Tracked only when a story level is still open; a challenge ends its turn instead of
		// going to level select.
		TrackStoryLevelEnded("Back To Level Select");
		StopSimulation();

		if (GameManager.Instance.gameType == GameType.Challenge)
		{
			EndChallengeTurn();
			return;
		}

		ChapterData chapterData = LevelsManager.Instance.GetChapterData(levelName);
		if (chapterData != null)
		{
			// Level select opens on this level's chapter when the level belongs to one.
			MainMenuManager.instance.levelSelectionPanel.chapterName = chapterData.chapterName;
		}
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.levelSelectionPanel);
	}

	public void RequestBackToMenu()
	{
		// Same tracking and stop as BackToLevelSelect, then the main menu, or the challenge turn's
		// end.
		TrackStoryLevelEnded("Back To Menu");
		StopSimulation();
		if (GameManager.Instance.gameType == GameType.Challenge)
		{
			EndChallengeTurn();
			return;
		}
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
	}

	private void TrackStoryLevelEnded(string in_reason)
	{
		GameManager.StoryLevelStats stats = GameManager.Instance.storyLevelStats;
		// Tracked only for a story level whose stats exist, have started and have not ended.
		if (GameManager.Instance.gameType == GameType.Story && stats != null && stats.started && !stats.ended)
		{
			GameManager.Instance.TrackStoryLevelEnded(in_reason);
		}
	}

	// The local turn ends when the player leaves the challenge after sending a result in it; the lobby comes once the
	// server has ended it, so that its list shows the turn over.
	private void EndChallengeTurn()
	{
		OnlineChallenge challenge = GameManager.Instance.currentChallenge;
		// Without a result sent this turn, a challenge, the local turn or a connection, the menu
		// shows at once.
		if (!sentResultThisTurn || challenge == null || !challenge.IsLocalTurn() || !GameServer.Instance.IsOnline())
		{
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
			return;
		}

		// The flag is cleared before the request, so a second call goes straight to the menu.
		sentResultThisTurn = false;
		StartCoroutine(GameServer.Instance.EndChallengeTurn(challenge.data.id, challenge.data.turnCounter, delegate(ChallengeRequest x)
		{
			// The menu shows whatever the answer; a successful answer also refreshes the challenge
			// data.
			if (x.success && x.challenge != null)
			{
				challenge.data = x.challenge;
			}
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
		}));
	}

	public void RequestChallengeResultsUpdate(Action<bool, RequestErrorDetails> in_delegate)
	{
		OnlineChallenge challenge = GameManager.Instance.currentChallenge;
		// On success, the objectives take the server's values and bestTime takes the returned
		// local time, or -1 when that is 0 or less; the caller's delegate always runs.
		StartCoroutine(GameServer.Instance.PopulateChallengeResults(++scoreRequestId, challenge, delegate(int in_requestId, bool in_success, RequestErrorDetails in_errorDetails)
		{
			if (in_success)
			{
				float localTime = ObjectiveManager.Instance.ResetObjectiveValuesToServerValues(challenge);
				bestTime = localTime > 0.0f ? localTime : -1.0f;
			}
			in_delegate(in_success, in_errorDetails);
		}));
	}

	private void ResetResults()
	{
		// In a challenge, the best is the local result's time; otherwise the stored story best; -1
		// when neither exists.
		GameManager gameManager = GameManager.Instance;
		OnlineChallenge challenge = gameManager.currentChallenge;
		if (gameManager.gameType == GameType.Challenge && challenge != null)
		{
			OnlineChallengeResult localResult = challenge.LocalResult();
			bestTime = localResult != null && localResult.time > 0.0f ? localResult.time : -1.0f;
		}
		else
		{
			bestTime = gameManager.HasBestTimeForLevel(levelName) ? gameManager.GetBestTimeForLevel(levelName) : -1.0f;
		}
		previousBestTime = bestTime;
		newBest = false;
		finishTime = 0.0f;
		storyScores = null;
		lastResult = null;
		replayVehicleData = null;
	}

	private void ShowInterfacePanel()
	{
		// Opens the interface panel only when it is not already the current one.
		if (MainMenuManager.instance.currentPanel != MainMenuManager.instance.interfacePanel)
		{
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.interfacePanel);
		}
	}

	private void RemoveWaitingPopup()
	{
		// Closes the waiting popup, if one is shown, and forgets it.
		if (waitingPopup != null)
		{
			waitingPopup.KillPopup();
			waitingPopup = null;
		}
	}

	#endregion

	#region Replays

	public void RequestShowReplay(bool in_record)
	{
		requestReplayReturnToMenu = false;
		// A replay needs at least two frames; with fewer, the request does nothing.
		if (replayManager.replayData == null || replayManager.replayData.frames.Count < 2)
		{
			return;
		}

		StopSimulation();
		// The vehicle kept with the replay comes first; without one, the saved vehicle is loaded.
		if (replayVehicleData != null)
		{
			LoadVehicleFromData(replayVehicleData);
		}
		else
		{
			LoadSavedVehicle();
		}
		PlayLoadedReplay(in_record);
	}

	public void RequestStoryReplay(int in_userId, bool in_record, bool in_returnToMenu = false)
	{
		requestReplayReturnToMenu = in_returnToMenu;

		GameServer server = GameServer.Instance;
		// The local user is assumed when nobody is signed in, or when the ids match.
		bool isLocalUser = server.CurrentUser == null || server.CurrentUser.id == in_userId;
		if (isLocalUser && GameManager.Instance.HasBestDataForLevel(levelName))
		{
			string vehicleString;
			string replayString;
			GameManager.Instance.GetBestDataForLevel(levelName, out vehicleString, out replayString);
			// The local best is used only when both its vehicle and its replay are stored;
			// otherwise the replay is downloaded.
			if (!string.IsNullOrEmpty(vehicleString) && !string.IsNullOrEmpty(replayString))
			{
				PlayReplay(Convert.FromBase64String(vehicleString), Convert.FromBase64String(replayString), in_record);
				return;
			}
		}

		// Offline with no local copy: a warning is logged and nothing plays.
		if (!server.IsOnline())
		{
			Debug.LogWarning("No replay of user " + in_userId + " for " + levelName + " while offline");
			return;
		}

		RemoveWaitingPopup();
		// The waiting popup stays up until OnReplayDownloaded closes it.
		waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Loading"));
		StartCoroutine(server.GetStoryReplay(levelDatabaseIndex, in_userId, delegate(bool in_success, byte[] in_vehicle, byte[] in_replay, RequestErrorDetails in_errorDetails)
		{
			OnReplayDownloaded(in_success, in_vehicle, in_replay, in_errorDetails, in_record);
		}));
	}

	public void RequestChallengeReplay(int in_playerIndex, bool in_wasInGame, bool in_record)
	{
		requestReplayReturnToMenu = false;
		// Challenge replays are always fetched from the server for the given player.
		replayManager.challengeReplayWasInGame = in_wasInGame;

		RemoveWaitingPopup();
		waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Loading"));
		StartCoroutine(GameServer.Instance.GetChallengeReplay(GameManager.Instance.currentChallenge.data.id, in_playerIndex,
			delegate(bool in_success, byte[] in_vehicle, byte[] in_replay, RequestErrorDetails in_errorDetails)
		{
			OnReplayDownloaded(in_success, in_vehicle, in_replay, in_errorDetails, in_record);
		}));
	}

	private void OnReplayDownloaded(bool in_success, byte[] in_vehicle, byte[] in_replay, RequestErrorDetails in_errorDetails, bool in_record)
	{
		// The waiting popup closes whatever the outcome; failures go to GameManager's error
		// handling.
		RemoveWaitingPopup();
		if (!in_success)
		{
			GameManager.Instance.HandleServerError(in_errorDetails, null, null, false);
			return;
		}
		PlayReplay(in_vehicle, in_replay, in_record);
	}

	private void PlayReplay(byte[] in_vehicle, byte[] in_replay, bool in_record)
	{
		VehicleData vehicleData = new VehicleData();
		// The vehicle is read before anything stops, so unreadable data leaves the current state
		// untouched.
		if (!vehicleData.ReadBytes(in_vehicle))
		{
			Debug.LogWarning("Replay vehicle data could not be read");
			return;
		}

		// StopSimulation resets the replay manager, so the replay is loaded after it.
		StopSimulation();
		if (!replayManager.LoadReplay(in_replay))
		{
			Debug.LogWarning("Replay data could not be read");
			return;
		}

		// Kept so that RequestShowReplay can rebuild this same vehicle.
		replayVehicleData = vehicleData;
		LoadVehicleFromData(vehicleData);
		PlayLoadedReplay(in_record);
	}

	private void PlayLoadedReplay(bool in_record)
	{
		GameManager.Instance.ResetCollectibles();
		BuildPhysics();
		// A body count that differs from the replay's is only warned about; the replay plays
		// anyway.
		if (rigidbodies.Count != replayManager.replayData.rigidBodyCount)
		{
			Debug.LogWarning("The replay holds " + replayManager.replayData.rigidBodyCount + " bodies, the vehicle and level " + rigidbodies.Count);
		}
		// Bodies are released at once, since the replay drives them.
		SetVehicleBodiesHeld(false);
		replayManager.ShowReplay(in_record);
		SetCameraTarget();
		ShowInterfacePanel();
	}

	private void UpdateReplayEffects()
	{
		if (emitterPrefabSquealing == null)
		{
			return;
		}

		List<BaseVehiclePart> wheels = parts[typeof(Wheel)];
		// Wheel i in the registry takes the replay's squealing contact i; when there is none, that
		// wheel's effect goes off.
		for (int i = 0; i < wheels.Count; i++)
		{
			Wheel wheel = (Wheel)wheels[i];
			Vector3 position;
			Quaternion rotation;
			if (replayManager.GetContactPositionRotation(ContactType.Squealing, i, out position, out rotation))
			{
				wheel.SetReplaySquealingActive(position, rotation);
			}
			else
			{
				wheel.SetReplaySquealingInactive();
			}
		}
	}

	#endregion

	#region Simulation

	void Update()
	{
		// Frame work by status: the intro path, the rope, or replay effects during a replayed run.
		GameStatus status = GameManager.Instance.gameStatus;
		if (status == GameStatus.Intro)
		{
			UpdateIntro();
		}
		else if (status == GameStatus.Start)
		{
			UpdateRope();
		}
		else if (status == GameStatus.Simulation && replayManager.showingReplay)
		{
			UpdateReplayEffects();
		}
	}

	void FixedUpdate()
	{
		if (GameManager.Instance.gameStatus != GameStatus.Simulation)
		{
			return;
		}
		// While a replay controls the physics, the replay manager's step replaces the whole live
		// update.
		if (replayManager.ArePhysicsControlledByReplay())
		{
			replayManager.PreBox2dFixedUpdate();
			return;
		}
		// No bodies built, no live update.
		if (!simulationBuilt)
		{
			return;
		}

		// Time.deltaTime inside FixedUpdate is the fixed step.
		float deltaTime = Time.deltaTime;
		DeterminismLogger.frameIndexSinceLaunch++;
		UpdateBodies(deltaTime);
		UpdateEngines(deltaTime);
		if (GameManager.Instance.gameType == GameType.Challenge)
		{
			// Challenge objectives get running values on every step; the final ones come at the
			// run's end.
			SubmitObjectiveValues(GameManager.Instance.GetLocalPlayerIndex(), false);
		}
		CheckForFailure(deltaTime);
	}

	private void UpdateBodies(float in_deltaTime)
	{
		float speeds = 0.0f;
		int count = 0;
		foreach (RigidbodyInfo info in rigidbodies)
		{
			if (info.gameObject == null)
			{
				continue;
			}
			Quaternion rotation = info.gameObject.transform.rotation;
			// DeltaAngle takes the short way round: from z 350 to 10 adds +20, not -340, so full
			// turns add up to 360.
			info.totalRotation += Mathf.DeltaAngle(info.previousRotation.eulerAngles.z, rotation.eulerAngles.z);
			info.previousRotation = rotation;
			// Level bodies are tracked for rotation but are not counted in the vehicle's speed.
			if (!info.levelBody)
			{
				speeds += GetBodyVelocity(info).magnitude;
				count++;
			}
		}
		// The mean over vehicle bodies: bodies at 4 and 6 give 5; with no vehicle body it is 0.
		averageVelocityMagnitude = count > 0 ? speeds / count : 0.0f;
		topSpeed = Mathf.Max(topSpeed, averageVelocityMagnitude);

		// Air time grows only with no grounded wheel and no part touching the level.
		if (!wasWheelGrounded && partContactCount == 0)
		{
			airTime += in_deltaTime;
		}

		for (int i = 0; i < grindingData.Count; i++)
		{
			// grindingData covers the vehicle bodies only, and they come first in rigidbodies, so
			// index i is the same body in both.
			if (grindingData[i].emitterActive && rigidbodies[i].gameObject != null)
			{
				grindingData[i].lastInterpolatedRotation = rigidbodies[i].gameObject.transform.rotation;
			}
		}

		if (AkSoundEngine.IsInitialized())
		{
			// One speed parameter is fed: wheel speed when grounded, air speed otherwise.
			AkSoundEngine.SetRTPCValue(wasWheelGrounded ? AK.GAME_PARAMETERS.WHEEL_VELOCITY : AK.GAME_PARAMETERS.AIR_VELOCITY, averageVelocityMagnitude, gameObject);
		}
	}

	// Each engine draws its consumption from the energy sources and pushes the vehicle through its grounded powered wheels.
	private void UpdateEngines(float in_deltaTime)
	{
		// Read once, at the start of the step: each engine with wheels runs this step if any
		// energy was left at the start.
		bool hasEnergy = HasRemainingEnergy();
		HashSet<Wheel> squealingWheels = new HashSet<Wheel>();
		float load = 0.0f;

		foreach (Engine engine in parts[typeof(Engine)])
		{
			// An engine with no powered wheel spends nothing and keeps its state.
			if (engine.affectedWheels.Count == 0)
			{
				continue;
			}
			if (!hasEnergy)
			{
				engine.SetEngineState(EngineState.OutOfGas);
				continue;
			}

			// Capped at the starting energy, so the remaining energy never drops below 0.
			energyUsed = Mathf.Min(energyUsed + engine.GetEnergyConsumption(1.0f, in_deltaTime), GetStartingEnergy());
			// Propulsion shows during launchPropulsionDuration after the launch, then Running.
			engine.SetEngineState(Time.time - launchTime < launchPropulsionDuration ? EngineState.Propulsion : EngineState.Running);
			load = Mathf.Max(load, engine.rampUpRatio);

			// maxForce 100, rampUpRatio 0.5 and two wheels give 25 per wheel.
			float forcePerWheel = engine.maxForce * engine.rampUpRatio / engine.affectedWheels.Count;
			foreach (Wheel wheel in engine.affectedWheels)
			{
				// Clockwise pushes along +x, CounterClockwise along -x.
				Vector3 direction = wheel.wheelPower == WheelPower.Clockwise ? Vector3.right : -Vector3.right;
				wheel.forceDirection = direction;
				// A wheel in the air keeps its direction but pushes nothing.
				if (!wheel.grounded)
				{
					continue;
				}
				PushVehicle(direction * forcePerWheel, engine.maxSpeed, in_deltaTime);
				// A grounded, pushing wheel squeals while its engine is below full ramp-up.
				if (engine.rampUpRatio < 1.0f)
				{
					squealingWheels.Add(wheel);
				}
			}
		}

		// Energy ran out during this step: the out-of-gas sound plays once and is recorded for
		// replays.
		if (hasEnergy && !HasRemainingEnergy() && !outOfEnergyNotified)
		{
			outOfEnergyNotified = true;
			CallEngineSoundEvent(EngineSoundEvents.OutOfGas, true);
		}

		if (emitterPrefabSquealing != null)
		{
			foreach (Wheel wheel in parts[typeof(Wheel)])
			{
				wheel.SetSquealing(squealingWheels.Contains(wheel));
			}
		}

		if (AkSoundEngine.IsInitialized())
		{
			// Load is the highest ramp-up among running engines, scaled to 0 to 100.
			AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.ENGINE_LOAD, load * 100.0f, gameObject);
		}
	}

	// The drive moves the whole vehicle: its bodies share the push as one mass.
	private void PushVehicle(Vector3 in_force, float in_maxSpeed, float in_deltaTime)
	{
		// The mass has a floor of 0.01, so a massless vehicle does not divide by 0.
		float mass = Mathf.Max(GetTotalVehicleMass(), 0.01f);
		Vector3 direction = in_force.normalized;
		// Force 25 on mass 5 over 0.02 s adds 0.1 to each vehicle body's velocity.
		Vector3 deltaVelocity = in_force / mass * in_deltaTime;
		foreach (RigidbodyInfo info in rigidbodies)
		{
			if (info.levelBody)
			{
				continue;
			}
			Vector3 velocity = GetBodyVelocity(info);
			// A body already moving at maxSpeed or faster along the push gets nothing from this
			// wheel.
			if (Vector3.Dot(velocity, direction) < in_maxSpeed)
			{
				SetBodyVelocity(info, velocity + deltaVelocity);
			}
		}
	}

	// A run fails when it takes too long, or when the energy is out and the vehicle has stopped.
	private void CheckForFailure(float in_deltaTime)
	{
		// Checked first, so a timeout beats the stopped check in the same step.
		if (Time.time - startTime >= maximumSimulationDuration)
		{
			OnFailure(true);
			return;
		}

		// With a 1 s limit and 0.02 s steps, 50 stopped steps in a row fail the run; any moving
		// step starts the count over.
		if (!HasRemainingEnergy() && averageVelocityMagnitude < StoppedSpeed)
		{
			stoppedTime += in_deltaTime;
			if (stoppedTime >= stoppedDurationForFailure)
			{
				OnFailure(false);
			}
		}
		else
		{
			stoppedTime = 0.0f;
		}
	}

	private void SubmitObjectiveValues(int in_playerIndex, bool in_final)
	{
		ObjectiveManager objectiveManager = ObjectiveManager.Instance;
		// Time is running during the run and final at the end.
		float elapsed = in_final ? finishTime : Time.time - startTime;
		// Flips count whole turns of body 0 (the cockpit's group when there is one): 725 degrees
		// either way gives 2.
		int flips = rigidbodies.Count > 0 ? (int)(Mathf.Abs(rigidbodies[0].totalRotation) / 360.0f) : 0;

		objectiveManager.SubmitObjectiveValue(ObjectiveTypes.FastestTime, in_playerIndex, elapsed);
		objectiveManager.SubmitObjectiveValue(ObjectiveTypes.LeastEnergyConsumed, in_playerIndex, energyUsed);
		objectiveManager.SubmitObjectiveValue(ObjectiveTypes.HighestTopSpeed, in_playerIndex, topSpeed);
		objectiveManager.SubmitObjectiveValue(ObjectiveTypes.MostAirTime, in_playerIndex, airTime);
		// Both air-time objectives get the same value; each objective keeps its own best.
		objectiveManager.SubmitObjectiveValue(ObjectiveTypes.LeastAirTime, in_playerIndex, airTime);
		objectiveManager.SubmitObjectiveValue(ObjectiveTypes.MostFlips, in_playerIndex, flips);

		// These keep the player's best as soon as they are given, so they are only given for a finished run.
		if (in_final)
		{
			objectiveManager.SubmitObjectiveValue(ObjectiveTypes.HeaviestVehicle, in_playerIndex, GetTotalVehicleMass());
			objectiveManager.SubmitObjectiveValue(ObjectiveTypes.LightestVehicle, in_playerIndex, GetTotalVehicleMass());
			objectiveManager.SubmitObjectiveValue(ObjectiveTypes.LeastNumberOfWheels, in_playerIndex, parts[typeof(Wheel)].Count);
		}
	}

	private void StopSimulation()
	{
		// Level scripts hear OnSimulationStop, and the shut-down sound plays in Simulation, only
		// when a run was built; the rest resets every time.
		if (simulationBuilt)
		{
			simulationBuilt = false;
			foreach (LevelScript script in levelScripts)
			{
				if (script != null)
				{
					script.OnSimulationStop();
				}
			}
			if (GameManager.Instance.gameStatus == GameStatus.Simulation)
			{
				CallEngineSoundEvent(EngineSoundEvents.ShutDown, false);
			}
		}

		// Bodies go before the replay manager resets; level camera contexts stay, and only the
		// trigger contexts are removed.
		DestroyPhysics();
		replayManager.Reset();

		foreach (CameraTrigger trigger in currentCameraTriggers)
		{
			if (trigger != null && trigger.context != null && cameraFollower != null)
			{
				cameraFollower.RemoveContext(trigger.context);
			}
		}
		currentCameraTriggers.Clear();
		cameraTriggerCounts.Clear();

		// An active boost sound is stopped, without being recorded.
		if (magneticFieldCount > 0)
		{
			magneticFieldCount = 0;
			PostVehicleSound(AK.EVENTS.BOOST_STOP, false);
		}
		// Grinding stops and the contact and speed values go back to their rest values for the
		// next run.
		SetGrinding(false);
		partContactCount = 0;
		wasWheelGrounded = false;
		averageVelocityMagnitude = 0.0f;

		if (GameManager.Instance.gameType == GameType.Challenge)
		{
			ObjectiveManager.Instance.handleObjectives = false;
		}
	}

	// One body for each group of rigidly attached parts; the cockpit's group comes first.
	private void BuildPhysics()
	{
		// Any earlier build is torn down first; physicsBuilt is set at once, so DestroyPhysics
		// undoes this build.
		DestroyPhysics();
		physicsBuilt = true;
		if (useNativeBox2DPhysics)
		{
			CreateWorld();
		}

		// A copy, so the loops below do not depend on allParts changing.
		List<BaseVehiclePart> simulatedParts = new List<BaseVehiclePart>(allParts);
		foreach (BaseVehiclePart part in simulatedParts)
		{
			part.InitializeForSimulation();
			part.ResetForSimulation();
		}

		// Only rigid attachments join parts into one body; links go both ways and ignore
		// unregistered parts.
		Dictionary<BaseVehiclePart, List<BaseVehiclePart>> links = new Dictionary<BaseVehiclePart, List<BaseVehiclePart>>();
		foreach (BaseVehiclePart part in simulatedParts)
		{
			links[part] = new List<BaseVehiclePart>();
		}
		foreach (BaseVehiclePart part in simulatedParts)
		{
			foreach (BaseVehiclePart attached in part.GetRigidAttachments())
			{
				if (attached != null && links.ContainsKey(attached))
				{
					links[part].Add(attached);
					links[attached].Add(part);
				}
			}
		}

		List<List<BaseVehiclePart>> groups = new List<List<BaseVehiclePart>>();
		HashSet<BaseVehiclePart> grouped = new HashSet<BaseVehiclePart>();
		// The cockpit's group is taken first, so it becomes body 0, the one the camera and flip
		// count use.
		SimpleVehiclePart cockpit = GetCockpit();
		if (cockpit != null && links.ContainsKey(cockpit))
		{
			List<BaseVehiclePart> group = CollectGroup(cockpit, links);
			grouped.UnionWith(group);
			groups.Add(group);
		}
		// Every other part joins the first group it links to; a part with no rigid link gets a
		// body of its own.
		foreach (BaseVehiclePart part in simulatedParts)
		{
			if (!grouped.Contains(part))
			{
				List<BaseVehiclePart> group = CollectGroup(part, links);
				grouped.UnionWith(group);
				groups.Add(group);
			}
		}

		for (int i = 0; i < groups.Count; i++)
		{
			CreateBody(groups[i], i);
		}

		foreach (BaseVehiclePart part in simulatedParts)
		{
			// Wheels and hinges join their parent's body: without one there is nothing to join.
			if ((part is Wheel || part is RotatingJointConnector) && !part.HasParent())
			{
				continue;
			}
			// Runs after every body exists, so each part can attach to the bodies it needs.
			part.SetupPhysics();
		}

		List<Wheel> poweredWheels = new List<Wheel>();
		foreach (Wheel wheel in parts[typeof(Wheel)])
		{
			// Wheels start each run with no contacts and not grounded.
			wheel.contacts.Clear();
			wheel.grounded = false;
			if (wheel.wheelPower == WheelPower.Clockwise || wheel.wheelPower == WheelPower.CounterClockwise)
			{
				poweredWheels.Add(wheel);
			}
		}
		// Every engine drives every powered wheel.
		foreach (Engine engine in parts[typeof(Engine)])
		{
			engine.affectedWheels.Clear();
			engine.affectedWheels.AddRange(poweredWheels);
		}

		// Level bodies are added after the vehicle's, keeping vehicle bodies at the front of
		// rigidbodies.
		AddLevelBodies();

		// Under Unity physics, contacts reach this class through forwarders on the parts'
		// colliders; Box2D uses HandleBeginContact.
		if (!useNativeBox2DPhysics)
		{
			foreach (BaseVehiclePart part in simulatedParts)
			{
				AddCollisionForwarders(part);
			}
		}

		// Bodies stay held until the launch; simulationBuilt is set last, once everything exists.
		SetVehicleBodiesHeld(true);
		simulationBuilt = true;
	}

	private List<BaseVehiclePart> CollectGroup(BaseVehiclePart in_start, Dictionary<BaseVehiclePart, List<BaseVehiclePart>> in_links)
	{
		List<BaseVehiclePart> group = new List<BaseVehiclePart>();
		HashSet<BaseVehiclePart> visited = new HashSet<BaseVehiclePart>();
		Queue<BaseVehiclePart> toVisit = new Queue<BaseVehiclePart>();
		toVisit.Enqueue(in_start);
		visited.Add(in_start);
		while (toVisit.Count > 0)
		{
			BaseVehiclePart part = toVisit.Dequeue();
			group.Add(part);
			foreach (BaseVehiclePart linked in in_links[part])
			{
				if (visited.Add(linked))
				{
					toVisit.Enqueue(linked);
				}
			}
		}
		return group;
	}

	private void CreateBody(List<BaseVehiclePart> in_group, int in_index)
	{
		// The body sits at the first part's position with no rotation, on that part's layer.
		GameObject bodyObject = new GameObject("VehicleBody_" + in_index);
		bodyObject.layer = in_group[0].gameObject.layer;
		bodyObject.transform.parent = transform;
		bodyObject.transform.position = in_group[0].transform.position;
		bodyObject.transform.rotation = Quaternion.identity;

		float mass = 0.0f;
		foreach (BaseVehiclePart part in in_group)
		{
			// Setting Transform.parent keeps each part's world position, so the parts stay where
			// they were placed.
			part.transform.parent = bodyObject.transform;
			mass += part.mass;
			partBodyIndices[part] = in_index;
		}

		RigidbodyInfo info = new RigidbodyInfo();
		info.gameObject = bodyObject;
		info.startingPosition = new Vector2(bodyObject.transform.position.x, bodyObject.transform.position.y);
		info.startingAngle = bodyObject.transform.eulerAngles.z;
		info.previousRotation = bodyObject.transform.rotation;
		info.levelBody = false;

		if (useNativeBox2DPhysics)
		{
			B2DBody body = bodyObject.AddComponent<B2DBody>();
			body.type = NativeBox2D.BodyType.DYNAMIC_BODY;
			// The first part marks the body as a vehicle body; HandleBeginContact uses this to
			// tell vehicle from level.
			body.associatedVehiclePart = in_group[0];
			info.b2dBody = body;
			info.initialBodyType = NativeBox2D.BodyType.DYNAMIC_BODY;
			foreach (BaseVehiclePart part in in_group)
			{
				part.assignedB2DBody = body;
				CreateShapes(part);
			}
		}
		else
		{
			Rigidbody body = bodyObject.AddComponent<Rigidbody>();
			// The group's mass with a floor of 0.01, moving only in the XY plane and turning only
			// about Z.
			body.mass = Mathf.Max(mass, 0.01f);
			body.constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY;
			info.rigidbody = body;
			info.initialConstraints = body.constraints;
			info.initialIsKinematic = false;
			foreach (BaseVehiclePart part in in_group)
			{
				// A part's own Rigidbody is removed, so only the group's body moves it.
				Rigidbody ownBody = part.GetComponent<Rigidbody>();
				if (ownBody != null)
				{
					DestroyImmediate(ownBody);
				}
				part.assignedRigidbody = body;
			}
		}

		// These three lists grow together, so a body index is valid in all three.
		rigidbodies.Add(info);
		grindingData.Add(new GrindingData());
		bodyContactCounts.Add(0);
	}

	private void CreateShapes(BaseVehiclePart in_part)
	{
		// Null colliders are skipped; colliders of other kinds get no shape.
		foreach (Collider partCollider in in_part.myColliders)
		{
			if (partCollider == null)
			{
				continue;
			}

			B2DShape shape = null;
			BoxCollider boxCollider = partCollider as BoxCollider;
			SphereCollider sphereCollider = partCollider as SphereCollider;
			CapsuleCollider capsuleCollider = partCollider as CapsuleCollider;
			if (boxCollider != null)
			{
				B2DBoxShape boxShape = partCollider.gameObject.AddComponent<B2DBoxShape>();
				boxShape.center = boxCollider.center;
				// Sizes are halved: a 2 by 1 box gives width 1 and height 0.5.
				boxShape.width = boxCollider.size.x * 0.5f;
				boxShape.height = boxCollider.size.y * 0.5f;
				shape = boxShape;
			}
			else if (sphereCollider != null)
			{
				B2DCircleShape circleShape = partCollider.gameObject.AddComponent<B2DCircleShape>();
				circleShape.center = sphereCollider.center;
				circleShape.radius = sphereCollider.radius;
				shape = circleShape;
			}
			else if (capsuleCollider != null)
			{
				// A capsule becomes a circle of the capsule's radius at its center.
				B2DCircleShape circleShape = partCollider.gameObject.AddComponent<B2DCircleShape>();
				circleShape.center = capsuleCollider.center;
				circleShape.radius = capsuleCollider.radius;
				shape = circleShape;
			}

			if (shape != null)
			{
				// Triggers become sensors; friction comes from the collider's static friction when
				// it has a material.
				shape.sensor = partCollider.isTrigger;
				if (partCollider.sharedMaterial != null)
				{
					shape.friction = partCollider.sharedMaterial.staticFriction;
				}
				in_part.b2dShapes.Add(shape);
			}
		}
	}

	// The level's moving bodies are recorded in replays too.
	private void AddLevelBodies()
	{
		// Only Box2D dynamic bodies, or non-kinematic Unity bodies, on active objects are
		// recorded; the rest stay as they are.
		foreach (GameObject root in levelRoots)
		{
			if (root == null)
			{
				continue;
			}
			if (useNativeBox2DPhysics)
			{
				foreach (B2DBody body in root.GetComponentsInChildren<B2DBody>())
				{
					if (body.type == NativeBox2D.BodyType.DYNAMIC_BODY)
					{
						RigidbodyInfo info = NewLevelBodyInfo(body.gameObject);
						info.b2dBody = body;
						info.initialBodyType = body.type;
						rigidbodies.Add(info);
					}
				}
			}
			else
			{
				foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>())
				{
					if (!body.isKinematic)
					{
						RigidbodyInfo info = NewLevelBodyInfo(body.gameObject);
						info.rigidbody = body;
						info.initialConstraints = body.constraints;
						info.initialIsKinematic = body.isKinematic;
						rigidbodies.Add(info);
					}
				}
			}
		}
	}

	private RigidbodyInfo NewLevelBodyInfo(GameObject in_object)
	{
		RigidbodyInfo info = new RigidbodyInfo();
		info.gameObject = in_object;
		// Marked as a level body: excluded from speed, push, hold and body destruction.
		info.levelBody = true;
		info.startingPosition = new Vector2(in_object.transform.position.x, in_object.transform.position.y);
		info.startingAngle = in_object.transform.eulerAngles.z;
		info.previousRotation = in_object.transform.rotation;
		return info;
	}

	private void AddCollisionForwarders(BaseVehiclePart in_part)
	{
		// One forwarder per distinct collider object, so a part with two colliders on one object
		// forwards each contact once; with no collider, the part's own object gets one.
		HashSet<GameObject> colliderObjects = new HashSet<GameObject>();
		foreach (Collider partCollider in in_part.myColliders)
		{
			if (partCollider != null)
			{
				colliderObjects.Add(partCollider.gameObject);
			}
		}
		if (colliderObjects.Count == 0)
		{
			colliderObjects.Add(in_part.gameObject);
		}
		foreach (GameObject colliderObject in colliderObjects)
		{
			colliderObject.AddComponent<ForwardCollisionsToVehicle>().Initialize(in_part);
		}
	}

	// Held: the vehicle waits at its place, out of the physics' hands, until the launch.
	private void SetVehicleBodiesHeld(bool in_held)
	{
		foreach (RigidbodyInfo info in rigidbodies)
		{
			if (info.levelBody)
			{
				continue;
			}
			if (useNativeBox2DPhysics)
			{
				// Box2D bodies go static while held and back to their first type when released.
				info.b2dBody.SetBodyType(in_held ? NativeBox2D.BodyType.STATIC_BODY : info.initialBodyType);
			}
			else
			{
				// Unity bodies go kinematic while held, keeping kinematic ones kinematic when
				// released; holding zeroes their speed.
				info.rigidbody.isKinematic = in_held || info.initialIsKinematic;
				if (in_held)
				{
					info.rigidbody.velocity = Vector3.zero;
					info.rigidbody.angularVelocity = Vector3.zero;
				}
			}
		}
	}

	private void DestroyPhysics()
	{
		// Nothing built, nothing to do; the flag is cleared before the teardown.
		if (!physicsBuilt)
		{
			return;
		}
		physicsBuilt = false;

		foreach (BaseVehiclePart part in allParts)
		{
			if (part == null)
			{
				continue;
			}

			part.ResetParticleEmitters();
			foreach (B2DShape shape in part.b2dShapes)
			{
				if (shape != null)
				{
					DestroyImmediate(shape);
				}
			}
			part.b2dShapes.Clear();
			part.assignedRigidbody = null;
			part.assignedB2DBody = null;
			foreach (ForwardCollisionsToVehicle forwarder in part.GetComponentsInChildren<ForwardCollisionsToVehicle>(true))
			{
				DestroyImmediate(forwarder);
			}

			Wheel wheel = part as Wheel;
			if (wheel != null)
			{
				wheel.contacts.Clear();
				wheel.grounded = false;
			}

			VehiclePartType partType;
			// Parts go back under their type's object before the body objects are destroyed, so
			// destroying a body does not take its parts with it.
			if (partTypesPerName.TryGetValue(part.GetCategoryName(), out partType) && partType.parent != null)
			{
				part.transform.parent = partType.parent.transform;
			}
		}

		// Only the vehicle's body objects are destroyed; level bodies belong to the level.
		foreach (RigidbodyInfo info in rigidbodies)
		{
			if (!info.levelBody && info.gameObject != null)
			{
				DestroyImmediate(info.gameObject);
			}
		}
		rigidbodies.Clear();
		grindingData.Clear();
		bodyContactCounts.Clear();
		partBodyIndices.Clear();
	}

	private Vector3 GetBodyVelocity(RigidbodyInfo in_info)
	{
		// The velocity comes from, and goes to, whichever physics the vehicle uses; the setter
		// below mirrors this.
		return useNativeBox2DPhysics ? in_info.b2dBody.GetLinearVelocity() : in_info.rigidbody.velocity;
	}

	private void SetBodyVelocity(RigidbodyInfo in_info, Vector3 in_velocity)
	{
		if (useNativeBox2DPhysics)
		{
			in_info.b2dBody.SetLinearVelocity(in_velocity);
		}
		else
		{
			in_info.rigidbody.velocity = in_velocity;
		}
	}

	#endregion

	#region Contacts

	public void CollisionEnter(Rigidbody in_body, Collision in_collision, BaseVehiclePart in_part)
	{
		// Contacts outside a live run, during replays or between the vehicle's own parts are
		// ignored.
		if (!IsLiveContact(in_collision.collider.gameObject))
		{
			return;
		}
		// Success: a vehicle part reaching the level's object tagged "Objective" (LevelCollisionSimplifier makes it the body's passenger).
		if (in_collision.collider.gameObject.CompareTag(ObjectiveTag))
		{
			OnSuccess();
			return;
		}

		// The body's speed, or the average speed when there is no body; it sets the impact
		// parameter.
		float velocity = in_body != null ? in_body.velocity.magnitude : averageVelocityMagnitude;
		Wheel wheel = in_part as Wheel;
		uint soundId;
		if (wheel != null)
		{
			// The wheel's contact is stored at the wheel's center with an upward normal, one entry
			// for each contact entered.
			SimpleContactInfo contact = new SimpleContactInfo();
			contact.point = wheel.transform.position;
			contact.normal = Vector3.up;
			wheel.contacts.Add(contact);
			wheel.grounded = true;
			soundId = AK.EVENTS.IMPACT_WHEEL;
		}
		else
		{
			// Any non-wheel part touching the level counts toward grinding and toward its body's
			// contact count.
			partContactCount++;
			SetBodyContact(in_part, 1);
			soundId = AK.EVENTS.IMPACT_OTHER;
		}
		UpdateWheelGrounded(true);

		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.IMPACT_VELOCITY, velocity, gameObject);
			AkSoundEngine.PostEvent(soundId, gameObject);
		}
		// Every live impact is recorded with its speed and sound for replays.
		replayManager.RegisterEvent(new ReplayEvent_VehicleImpact(velocity, soundId));
	}

	public void CollisionStay(Rigidbody in_body, Collision in_collision, BaseVehiclePart in_part)
	{
		if (!IsLiveContact(in_collision.collider.gameObject))
		{
			return;
		}

		// A wheel still in contact stays grounded; other parts only move their body's grinding
		// position.
		Wheel wheel = in_part as Wheel;
		if (wheel != null)
		{
			wheel.grounded = true;
			UpdateWheelGrounded(true);
		}
		else
		{
			int bodyIndex;
			if (partBodyIndices.TryGetValue(in_part, out bodyIndex))
			{
				grindingData[bodyIndex].lastInterpolatedPosition = in_part.transform.position;
			}
		}
	}

	public void CollisionExit(Rigidbody in_body, Collision in_collision, BaseVehiclePart in_part)
	{
		if (!IsLiveContact(in_collision.collider.gameObject))
		{
			return;
		}

		Wheel wheel = in_part as Wheel;
		if (wheel != null)
		{
			// Removes the latest contact entry; the wheel stays grounded while entries remain.
			if (wheel.contacts.Count > 0)
			{
				wheel.contacts.RemoveAt(wheel.contacts.Count - 1);
			}
			wheel.grounded = wheel.contacts.Count > 0;
		}
		else if (partContactCount > 0)
		{
			partContactCount--;
			SetBodyContact(in_part, -1);
		}
		UpdateWheelGrounded(true);
	}

	public void TriggerEnter(GameObject in_self, GameObject in_other, BaseVehiclePart in_part)
	{
		if (!IsLiveContact(in_other))
		{
			return;
		}
		// A trigger contact only checks for the objective; other triggers do nothing here.
		if (in_other.CompareTag(ObjectiveTag))
		{
			OnSuccess();
		}
	}

	// Box2D's contacts: a level body hears the vehicle through what LevelCollisionSimplifier linked to it, as Unity's
	// triggers would tell them; a balance hears each of its contacts.
	public void HandleBeginContact(B2DBody in_bodyA, B2DBody in_bodyB)
	{
		// Each of the two bodies that carries a balance hears the contact, before any vehicle
		// check.
		foreach (B2DBody body in new B2DBody[] { in_bodyA, in_bodyB })
		{
			if (body.associatedBalance != null)
			{
				((BalanceSoundController)body.associatedBalance).HandleBeginContact(in_bodyA, in_bodyB);
			}
		}

		// The vehicle body is the one with a part; when neither has one, nothing more happens.
		B2DBody vehicleBody = in_bodyA.associatedVehiclePart != null ? in_bodyA : in_bodyB;
		B2DBody levelBody = vehicleBody == in_bodyA ? in_bodyB : in_bodyA;
		if (vehicleBody.associatedVehiclePart == null || !IsLiveContact(levelBody.gameObject))
		{
			return;
		}
		// A level body carrying the objective ends the run; collectibles and level scripts are not
		// told of that contact.
		if (levelBody.associatedPassenger != null && levelBody.associatedPassenger.CompareTag(ObjectiveTag))
		{
			OnSuccess();
			return;
		}
		if (levelBody.associatedCollectible != null)
		{
			((Collectible)levelBody.associatedCollectible).OnTriggerEnter(null);
		}
		if (levelBody.associatedLevelScripts != null)
		{
			// Level scripts linked to the body get the vehicle body's object, as a trigger would.
			foreach (LevelScript script in levelBody.associatedLevelScripts)
			{
				script.TriggerEnter(vehicleBody.gameObject);
			}
		}
	}

	// Contacts count while the run is live, with the level rather than between the vehicle's own parts.
	private bool IsLiveContact(GameObject in_other)
	{
		if (GameManager.Instance.gameStatus != GameStatus.Simulation || replayManager.showingReplay || in_other == null)
		{
			return false;
		}
		// Anything that is not one of the vehicle's registered parts, or under one, counts as
		// level.
		BaseVehiclePart otherPart = Util.GetComponentOrFindInParent<BaseVehiclePart>(in_other.transform);
		return otherPart == null || !allParts.Contains(otherPart);
	}

	private void SetBodyContact(BaseVehiclePart in_part, int in_change)
	{
		int bodyIndex;
		// Parts outside any vehicle body change nothing.
		if (!partBodyIndices.TryGetValue(in_part, out bodyIndex))
		{
			return;
		}

		// The count never drops below 0; the body's emitter is active while the count is above 0.
		bodyContactCounts[bodyIndex] = Mathf.Max(0, bodyContactCounts[bodyIndex] + in_change);
		GrindingData data = grindingData[bodyIndex];
		data.emitterActive = bodyContactCounts[bodyIndex] > 0;
		data.lastInterpolatedPosition = in_part.transform.position;
		data.lastInterpolatedRotation = in_part.transform.rotation;
		// Grinding follows the vehicle-wide count.
		SetGrinding(partContactCount > 0);
	}

	private void SetGrinding(bool in_grinding)
	{
		// The start or stop sound plays only on a change, and is recorded only during Simulation.
		if (grinding != in_grinding)
		{
			grinding = in_grinding;
			PostVehicleSound(grinding ? AK.EVENTS.DRAG_ON_GROUND_START : AK.EVENTS.DRAG_ON_GROUND_STOP, GameManager.Instance.gameStatus == GameStatus.Simulation);
		}
		if (!in_grinding)
		{
			// Not grinding turns every body's emitter off.
			foreach (GrindingData data in grindingData)
			{
				data.emitterActive = false;
			}
		}
	}

	private void UpdateWheelGrounded(bool in_record)
	{
		bool grounded = false;
		foreach (Wheel wheel in parts[typeof(Wheel)])
		{
			if (wheel.grounded)
			{
				grounded = true;
				break;
			}
		}

		// Acts only on a change; the change is recorded only when asked and not during a replay.
		if (grounded != wasWheelGrounded)
		{
			wasWheelGrounded = grounded;
			if (in_record && !replayManager.showingReplay)
			{
				replayManager.RegisterEvent(new ReplayEvent_WheelGroundedChanged(grounded));
			}
		}
	}

	public void OnCameraTriggerEnter(CameraTrigger in_trigger)
	{
		// Only counted during Simulation; the context is added on the first contact only.
		if (GameManager.Instance.gameStatus != GameStatus.Simulation)
		{
			return;
		}

		int count;
		// A missing trigger reads as 0: two colliders entering give 1, then 2, with the context
		// added once.
		cameraTriggerCounts.TryGetValue(in_trigger, out count);
		cameraTriggerCounts[in_trigger] = count + 1;
		if (count == 0)
		{
			currentCameraTriggers.Add(in_trigger);
			if (in_trigger.context != null && cameraFollower != null)
			{
				cameraFollower.AddContext(in_trigger.context);
			}
		}
	}

	public void OnCameraTriggerExit(CameraTrigger in_trigger)
	{
		int count;
		// An exit from a trigger that was never entered does nothing; the context goes only when
		// the last contact leaves.
		if (!cameraTriggerCounts.TryGetValue(in_trigger, out count))
		{
			return;
		}

		if (count > 1)
		{
			cameraTriggerCounts[in_trigger] = count - 1;
			return;
		}

		cameraTriggerCounts.Remove(in_trigger);
		currentCameraTriggers.Remove(in_trigger);
		if (in_trigger.context != null && cameraFollower != null)
		{
			cameraFollower.RemoveContext(in_trigger.context);
		}
	}

	public void OnMagneticFieldEnter()
	{
		// The boost sound starts on the first field and is recorded for replays.
		magneticFieldCount++;
		if (magneticFieldCount == 1)
		{
			PostVehicleSound(AK.EVENTS.BOOST_START, true);
		}
	}

	public void OnMagneticFieldExit()
	{
		// Extra exits are ignored; the stop sound plays when the last field is left.
		if (magneticFieldCount <= 0)
		{
			return;
		}

		magneticFieldCount--;
		if (magneticFieldCount == 0)
		{
			PostVehicleSound(AK.EVENTS.BOOST_STOP, true);
		}
	}

	#endregion

	#region Camera, animation and sound

	private void SetCameraTarget()
	{
		// No camera, or an intro still running, leaves the target as it is.
		if (cameraFollower == null || introPath != null)
		{
			return;
		}

		if (GameManager.Instance.gameStatus == GameStatus.Editor)
		{
			// the editor's view stays put while the parts are moved under the finger
			cameraFollower.target = gameObject;
		}
		else if (rigidbodies.Count > 0 && !rigidbodies[0].levelBody && rigidbodies[0].gameObject != null)
		{
			// Otherwise body 0, the cockpit's group, when it exists and belongs to the vehicle.
			cameraFollower.target = rigidbodies[0].gameObject;
		}
		else
		{
			SimpleVehiclePart cockpit = GetCockpit();
			// With no body, the cockpit, then this object.
			cameraFollower.target = cockpit != null ? cockpit.gameObject : gameObject;
		}
	}

	public void SetCockpitAnimationState(PartAnimationState in_state)
	{
		// Does nothing without a cockpit.
		SimpleVehiclePart cockpit = GetCockpit();
		if (cockpit != null)
		{
			cockpit.SetAnimationState(in_state);
		}
	}

	public void CallEngineSoundEvent(EngineSoundEvents in_event, bool in_record)
	{
		// Recorded first, so the event is kept even when the sound engine is not running.
		if (in_record && !replayManager.showingReplay)
		{
			replayManager.RegisterEvent(new ReplayEvent_EngineSoundEvent(in_event));
		}
		if (!AkSoundEngine.IsInitialized())
		{
			return;
		}

		// One event for each distinct sound family: two Racer engines and one Tractor give two
		// events.
		HashSet<EngineSoundType> soundTypes = new HashSet<EngineSoundType>();
		foreach (Engine engine in parts[typeof(Engine)])
		{
			soundTypes.Add(engine.engineSoundType);
		}
		foreach (EngineSoundType soundType in soundTypes)
		{
			AkSoundEngine.PostEvent(GetEngineSoundId(soundType, in_event), gameObject);
		}
	}

	private uint GetEngineSoundId(EngineSoundType in_type, EngineSoundEvents in_event)
	{
		// Urban, and any value not listed, use the urban events.
		switch (in_type)
		{
			case EngineSoundType.Racer:
				return PickEngineSound(in_event, AK.EVENTS.RACER_START, AK.EVENTS.RACER_THROTTLE, AK.EVENTS.RACER_IDLE, AK.EVENTS.RACER_OUT_OF_GAZ, AK.EVENTS.RACER_SHUT_DOWN);
			case EngineSoundType.Muscle:
				return PickEngineSound(in_event, AK.EVENTS.MUSCLE_START, AK.EVENTS.MUSCLE_THROTTLE, AK.EVENTS.MUSCLE_IDLE, AK.EVENTS.MUSCLE_OUT_OF_GAZ, AK.EVENTS.MUSCLE_SHUT_DOWN);
			case EngineSoundType.Tractor:
				return PickEngineSound(in_event, AK.EVENTS.TRACTOR_START, AK.EVENTS.TRACTOR_THROTTLE, AK.EVENTS.TRACTOR_IDLE, AK.EVENTS.TRACTOR_OUT_OF_GAZ, AK.EVENTS.TRACTOR_SHUT_DOWN);
			default:
				return PickEngineSound(in_event, AK.EVENTS.URBAN_START, AK.EVENTS.URBAN_THROTTLE, AK.EVENTS.URBAN_IDLE, AK.EVENTS.URBAN_OUT_OF_GAZ, AK.EVENTS.URBAN_SHUT_DOWN);
		}
	}

	private uint PickEngineSound(EngineSoundEvents in_event, uint in_start, uint in_throttle, uint in_idle, uint in_outOfGas, uint in_shutDown)
	{
		// Any value past OutOfGas gives the shut-down event.
		switch (in_event)
		{
			case EngineSoundEvents.Start:
				return in_start;
			case EngineSoundEvents.Throttle:
				return in_throttle;
			case EngineSoundEvents.Idle:
				return in_idle;
			case EngineSoundEvents.OutOfGas:
				return in_outOfGas;
			default:
				return in_shutDown;
		}
	}

	private void PostVehicleSound(uint in_soundId, bool in_record)
	{
		// An id of 0 is neither posted nor recorded.
		if (in_soundId == 0)
		{
			return;
		}
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(in_soundId, gameObject);
		}
		if (in_record && !replayManager.showingReplay)
		{
			replayManager.RegisterEvent(new ReplayEvent_VehicleSoundEvent(in_soundId));
		}
	}

	// The volumes OptionsPanel saves, from 0 to 10, as the master volume parameters from 0 to 100.
	public void ApplySoundSettings()
	{
		if (!AkSoundEngine.IsInitialized())
		{
			return;
		}

		// A saved 7 gives 70; with nothing saved, 10 gives 100.
		int musicVolume = Minority.SerializeToFile.PlayerPrefs.GetInt("MusicVolume", 10, "PlayerPrefs");
		int sfxVolume = Minority.SerializeToFile.PlayerPrefs.GetInt("SFXVolume", 10, "PlayerPrefs");
		AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.MASTER_VOLUME_MUSIC, musicVolume * 10.0f);
		AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.MASTER_VOLUME_SFX, sfxVolume * 10.0f);
	}

	// in_keepIfPlaying: nothing is posted when that music already plays; in_restart: the menu music is stopped first.
	public void RequestMenuMusic(uint in_musicEvent, bool in_keepIfPlaying = false, bool in_restart = false)
	{
		// Only when both the flag is set and the same music is already playing does nothing
		// change.
		if (in_keepIfPlaying && menuMusicPlaying && currentMusicEvent == in_musicEvent)
		{
			return;
		}
		if (in_restart && menuMusicPlaying)
		{
			PostMusic(AK.EVENTS.MUSIC_MENU_STOP);
		}

		PostMusic(in_musicEvent);
		// The posted event becomes the current one, and menu music counts as playing.
		currentMusicEvent = in_musicEvent;
		menuMusicPlaying = true;
	}

	public void RequestSimulationMusic()
	{
		// Plays the chapter's simulation-enter cue, stopping menu music first.
		RequestChapterMusic(MusicCue.SimulationEnter);
	}

	/// <summary>
	/// Cues that each chapter's music set answers with its own event.
	/// </summary>
	private enum MusicCue
	{
		EditorEnter,
		SimulationEnter,
		PhysicsStart,
		Retry
	}

	private void RequestChapterMusic(MusicCue in_cue)
	{
		// Menu music stops before the chapter music, so both never play at once.
		if (menuMusicPlaying)
		{
			PostMusic(AK.EVENTS.MUSIC_MENU_STOP);
			menuMusicPlaying = false;
		}

		currentMusicEvent = GetChapterMusicEvent(in_cue);
		PostMusic(currentMusicEvent);
	}

	// The first chapter's music plays for chapters that have none of their own.
	private uint GetChapterMusicEvent(MusicCue in_cue)
	{
		int chapterIndex;
		int levelIndex;
		LevelsManager.Instance.GetLevelIndices(levelName, out chapterIndex, out levelIndex);
		// chapterIndex is zero-based here: only index 1 picks the chapter 2 events.
		bool secondChapter = chapterIndex == 1;

		switch (in_cue)
		{
			case MusicCue.EditorEnter:
				return secondChapter ? AK.EVENTS.MUSIC_CHAPTER_02_EDITOR_ENTER : AK.EVENTS.MUSIC_CHAPTER_01_EDITOR_ENTER;
			case MusicCue.SimulationEnter:
				return secondChapter ? AK.EVENTS.MUSIC_CHAPTER_02_SIMULATION_ENTER : AK.EVENTS.MUSIC_CHAPTER_01_SIMULATION_ENTER;
			case MusicCue.PhysicsStart:
				return secondChapter ? AK.EVENTS.MUSIC_CHAPTER_02_PHYSICS_START : AK.EVENTS.MUSIC_CHAPTER_01_PHYSICS_START;
			default:
				return secondChapter ? AK.EVENTS.MUSIC_CHAPTER_02_RETRY : AK.EVENTS.MUSIC_CHAPTER_01_RETRY;
		}
	}

	private void PostMusic(uint in_musicEvent)
	{
		// Nothing is posted without the sound engine or for an id of 0.
		if (AkSoundEngine.IsInitialized() && in_musicEvent != 0)
		{
			AkSoundEngine.PostEvent(in_musicEvent, gameObject);
		}
	}

	#endregion
}
