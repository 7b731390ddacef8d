/*
 * Runs an in-game vehicle editor: each frame it reads one touch or the left mouse button and turns
 * it into draw, move or erase actions on the parts of the attached vehicle. Input goes from Update
 * to UpdateEditorInput to UpdateTouch, which creates chassis and connectors, grabs and drags
 * parts, or erases them. On release the touch is either kept and saved, or its undo snapshot is
 * dropped. Saving is deferred: SaveCar arms a frame counter that LateUpdate counts down only after
 * no part is settling, and then DoSaveCar writes the car to player prefs and may start the
 * simulation. FixedUpdate counts physics steps and LateUpdate resets that count, so settling only
 * runs in frames that had a physics step.
 */
using UnityEngine;
using System.Collections.Generic;
using Minority;

public class VehicleEditor : MonoBehaviour 
{
	//Modes:
	public enum EditorMode
	{
		/// <summary>
		/// Draw, Move and Erase double as indices into modeTextures, which has three slots.
		/// SetEditorMode indexes that array with the mode, so it must be given one of those three
		/// values and not None.
		/// </summary>
		None = -1,
		Draw = 0,
		Move = 1,
		Erase = 2,
	}
	
	//Snapping:
	public float snapDistance = 0.1f;
	/// <summary>
	/// Margin kept between the vehicle bounds and the editor limits when UpdateTouch clamps a
	/// whole-vehicle move.
	/// </summary>
	public float toleranceForEditorLimitClamping = 0.001f;
	/// <summary>
	/// World-space radius used in three places: attaching to a connector, joint or chassis point in
	/// GetTargetPoint, snapping a drawn line to a chassis end, and picking the nearest part in move
	/// mode.
	/// </summary>
	const float LineAttachDistance = 0.5f;
	/// <summary>
	/// Radius of the sphere swept along the view ray in HandleEraseAt.
	/// </summary>
	const float eraseTolerance = 0.2f;
	const float VerticalOffset = 0f;
	/// <summary>
	/// Tie threshold for move-mode picking: distances within this of the current best count as
	/// equal.
	/// </summary>
	const float SmallDistance = 0.01f;
	/// <summary>
	/// Section name passed to SerializeToFile.PlayerPrefs for every saved-car key. It is loaded
	/// once in Awake.
	/// </summary>
	internal const string VehiclePrefSection = "Vehicles";
	/// <summary>
	/// A move-mode release within this many seconds of the press is treated as a tap and passed to
	/// the part's OnTap.
	/// </summary>
	const float maxTouchDurationForTap = 0.5f;
	
	/// <summary>
	/// Loaded in Start; each connector made by CreateConnectors takes this prefab's name.
	/// </summary>
	public const string ConnectorPrefabPath = "Prefabs/CarParts/Connectors/Connector";
	
	Object connectorPrefab;
	
	/// <summary>
	/// Inner faces of the four editor limit colliders, computed in Start. Any axis whose named
	/// limit object is missing stays at zero.
	/// </summary>
	private Vector2 minEditorLimits = Vector2.zero, maxEditorLimits = Vector2.zero;
	
	/// <summary>
	/// The vehicle whose parts are edited, snapshotted for undo, saved and loaded.
	/// </summary>
	public TestVehicleInput vehicle;
	
	#region Mode-related variables
	
	/// <summary>
	/// Change it through SetEditorMode so that the background texture follows the mode.
	/// </summary>
	[HideInInspector]
	public EditorMode mode = EditorMode.None;
	
	public MeshRenderer editorBackgroundRenderer;
	public Texture drawModeTexture, moveModeTexture, eraseModeTexture;
	/// <summary>
	/// Indexed by the EditorMode values; filled in Awake.
	/// </summary>
	Texture[] modeTextures = new Texture[3];
	
	/// <summary>
	/// Set from the UI by TrySetCurrentPrefab. A drag with nothing grabbed spawns a part of this
	/// prefab once it reaches a point not over the GUI; the names are then cleared.
	/// </summary>
	string touchedPrefab, touchedPrefabParent;
	int touchedVariation;
	float touchStartTime;
	/// <summary>
	/// Set when the tracked touch began over the GUI. While it is set, dragging, moving and erasing
	/// are skipped, and the release path returns early.
	/// </summary>
	bool touchStartedOverGUI;
	Vector3 lastMousePosition;
	Vector2 lastTouchPosition = Vector2.zero;
	
	//Snap mode:
	[HideInInspector]
	public BaseVehiclePart grabbedPart;
	/// <summary>
	/// Compared with the part's position on release to tell whether a move-mode grab actually moved
	/// it.
	/// </summary>
	Vector3 grabbedPartStartingPos = Vector3.zero;
	Bounds allBounds = new Bounds();
	/// <summary>
	/// Captured when a move-mode touch grabs nothing, so that a whole-vehicle drag can be detected
	/// on release.
	/// </summary>
	Bounds vehicleMoveStartingBounds;
	
	//Undo variables:
	bool waitForRelease, validChanges;
	/// <summary>
	/// Number of further physics-bearing frames in which LateUpdate settles every part after a
	/// chassis split.
	/// </summary>
	int framesAfterSplit;
	/// <summary>
	/// Stack of VehicleData snapshots; the last entry is the newest.
	/// </summary>
	List<VehicleData> undoBuffer = new List<VehicleData>();
	/// <summary>
	/// Level the undo buffer belongs to. InitEditor clears the buffer when the level changes.
	/// </summary>
	string levelForUndoBuffer = string.Empty;
	/// <summary>
	/// Set when a touch creates a new non-cockpit part. If that part is still grabbed and invalid
	/// on release, the change is discarded.
	/// </summary>
	bool shouldUndoIfGrabbedPartIsInvalidOnRelease;

	Matrix4x4 scaledMatrix;
	
	//Car limit:
	int carLimitTouchCount = 0;
	/// <summary>
	/// Every TestEditorLimit found in the scene in Awake.
	/// </summary>
	TestEditorLimit[] editorLimits;
	
	#endregion

	/// <summary>
	/// Runs before Start, so the limits list and the prefs section are ready before Start or
	/// InitEditor use them.
	/// </summary>
	void Awake()
	{
		editorLimits = (TestEditorLimit[])FindSceneObjectsOfType(typeof(TestEditorLimit));
		modeTextures[(int)EditorMode.Draw] = drawModeTexture;
		modeTextures[(int)EditorMode.Move] = moveModeTexture;
		modeTextures[(int)EditorMode.Erase] = eraseModeTexture;

		// Loading the section here lets later HasKey and read calls in LoadVehicleForLevel and
		// LoadCar see the saved cars.
		Minority.SerializeToFile.PlayerPrefs.LoadSection(VehiclePrefSection);
	}
	
	//Saving:
	bool settledForSave, doRetouch, playAfterSave;
	/// <summary>
	/// Frames left before DoSaveCar runs. It only counts down after all parts have settled, and
	/// Update ignores input while it is above zero.
	/// </summary>
	int saveDelay;		
	/// <summary>
	/// Physics steps since the last LateUpdate. Settling in LateUpdate is skipped when this is
	/// zero.
	/// </summary>
	[HideInInspector]
	public int fixedUpdatesDone;

	/// <summary>
	/// Keeps UpdateEditorInput to one run between LateUpdates; LateUpdate clears it.
	/// </summary>
	bool inputsUpdated = false;
	/// <summary>
	/// Cached result of vehicle.HasSeparateBodies. While it is true, CanPlay refuses.
	/// </summary>
	[HideInInspector]
	public bool hasSeparateBodies = false;
	
	public bool IsWaitingForSave()
	{
		return saveDelay > 0;
	}
	
	// Use this for initialization
	void Start () 
	{
		guideLines.SetActive( false );
		
		// Compute the editor limit for the car
		if( editorLimits != null )
		{
			// Each limit's inner face is its centre plus or minus its collider extent. For
			// example, a bottom limit at y = -5 with extents.y = 0.5 gives minEditorLimits.y =
			// -4.5.
			foreach( TestEditorLimit t in editorLimits )
			{
				if( t.name == "EditorLimitBottom" )
				{
					minEditorLimits.y = t.transform.position.y + t.collider.bounds.extents.y;				
				}
				else if( t.name == "EditorLimitTop" )
				{
					maxEditorLimits.y = t.transform.position.y - t.collider.bounds.extents.y;								
				}
				else if( t.name == "EditorLimitLeft" )
				{
					minEditorLimits.x = t.transform.position.x + t.collider.bounds.extents.x;								
				}
				else if( t.name == "EditorLimitRight" )
				{
					maxEditorLimits.x = t.transform.position.x - t.collider.bounds.extents.x;								
				}				
			}
		}
		
		connectorPrefab = Resources.Load( ConnectorPrefabPath );
	}
	
	void OnDestroy()
	{
		connectorPrefab = null;
	}
	
	public Texture checkTexture,redXTexture;	
	
	#region TouchCode
	
	/// <summary>
	/// Destroys every part, rebuilds the car from the newest snapshot, reruns OnCarLoaded and then
	/// pops that snapshot. The current state is not pushed, so an undo cannot be redone.
	/// </summary>
	void Undo()
	{
		if( undoBuffer.Count > 0 )
		{
			// Replay is allowed, so several undos in a row each play the sound.
			RequestEditorSound( AK.EVENTS.EDITOR_UNDO, true );
			
			// Parts are destroyed first so that the snapshot loads into an empty vehicle.
			DestroyAllParts();
			
			VehicleData lastVal = undoBuffer[undoBuffer.Count - 1];
			lastVal.LoadValues( vehicle );
			OnCarLoaded();

			undoBuffer.RemoveAt( undoBuffer.Count - 1 );
		}
	}
	
	/// <summary>
	/// Pushes a snapshot of the current car. Called when a touch begins off the GUI and before a
	/// part is spawned from the GUI.
	/// </summary>
	void SaveUndoBuffer()
	{
		VehicleData newData = new VehicleData();
		newData.SaveValues( vehicle );

		undoBuffer.Add( newData );
	}
	
	void SaveVehicleToClipboard()
	{

	}
	
	void LoadVehicleFromClipboard()
	{

	}	

	/// <summary>
	/// Pops the newest snapshot without loading it. A release with no valid change uses it to drop
	/// the snapshot pushed at that touch's start. An empty buffer is left as it is.
	/// </summary>
	void CancelUndoBuffer()
	{
		if( undoBuffer.Count > 0 )
		{
			undoBuffer.RemoveAt( undoBuffer.Count - 1 );
		}
	}

	public string LevelName()
	{
		return vehicle.levelName;
	}

	/// <summary>
	/// Suffix of every saved-car key. Challenges are keyed by challenge id so they never share a
	/// saved car with a level.
	/// </summary>
	public string SavedCarIdentifier()
	{
		if( GameManager.Instance.gameType == GameType.Challenge )
		{
			return "Challenge_" + GameManager.Instance.currentChallenge.data.id;
		}
		else
		{
			return LevelName();
		}
	}
	
	public void LevelLoaded()
	{
	}
	
	/// <summary>
	/// Returns whether the mode changed. The texture is reassigned whenever it differs from the
	/// mode's texture, so calling with the current mode still restores the background. Since it
	/// writes to sharedMaterial, every renderer using that material changes too.
	/// </summary>
	public bool SetEditorMode( EditorMode in_mode )
	{
		bool changed = false;
		if( mode != in_mode )
		{
			mode = in_mode;
			changed = true;
		}
		
		if( editorBackgroundRenderer.sharedMaterial.mainTexture != modeTextures[(int)mode] )
		{
			editorBackgroundRenderer.sharedMaterial.mainTexture = modeTextures[(int)mode];
		}
		
		return changed;
	}
	
	public void LoadVehicleForLevel()
	{
		// The "CarScreenshot_" key, which DoSaveCar writes with an empty value, marks that a car
		// was saved for this identifier.
		string savedValue = "CarScreenshot_" + SavedCarIdentifier();
		if (Minority.SerializeToFile.PlayerPrefs.HasKey(savedValue, VehiclePrefSection))
		{
			LoadCar( SavedCarIdentifier() );
		}
		else
		{
			if( GameManager.Instance.gameType == GameType.Challenge )
			{
				EmptyCurrentCar();
			}
			else
			{
				bool carFound = false;
				// Walks back through earlier levels until one has a saved car or PreviousLevelName
				// returns an empty string. For example, at level 3 with nothing saved for level 2
				// but a car for level 1, level 1's car is loaded.
				string levelToTry = LevelsManager.Instance.PreviousLevelName( LevelName() );
				
				// Search for a saved car for previous levels
				do 
				{
					string levelToTrySavedValue = "CarScreenshot_" + levelToTry;
					if( Minority.SerializeToFile.PlayerPrefs.HasKey( levelToTrySavedValue, VehiclePrefSection) )
					{
						LoadCar( levelToTry );
						carFound = true;
						break;
					}
					levelToTry = LevelsManager.Instance.PreviousLevelName( levelToTry );
				} while( levelToTry != string.Empty );
				
				// No car found, load default vehicle
				if( !carFound )
				{
					EmptyCurrentCar();
				}
			}
		}
	}
	
	public void InitEditor()
	{
		//Clear undo buffer if the level is different from the previous one
		if( levelForUndoBuffer != LevelName() || GameManager.Instance.gameType == GameType.Challenge )
		{
			undoBuffer.Clear();
			
			//For the challenges, we don't want the buffer to be cleared if the player tries multiple times
			if( GameManager.Instance.gameType == GameType.Challenge )
			{
				levelForUndoBuffer = string.Empty;
			}
			else
			{
				levelForUndoBuffer = LevelName();
			}
		}
		
		guideLines.SetActive( false );

		// Drops any touch, grab or pending prefab left from before, so the first new press starts
		// cleanly.
		touchStartedOverGUI = false;
		firstTouchId = -1;
		touchedPrefab = null;
		touchedPrefabParent = null;
		grabbedPart = null;
		hitPosOffset = Vector3.zero;

		GameManager.Instance.ChangeTimeScale( 1.0f );
		Time.fixedDeltaTime = GameManager.editorFixedDeltaTime;
		Time.maximumDeltaTime = GameManager.editorMaxAllowedFixedDeltaTime;
		LoadVehicleForLevel();
		// Arms the deferred save, so the loaded car settles and is written back under the current
		// identifier.
		SaveCar();
		
		foreach( BaseVehiclePart part in vehicle.allParts )
		{
			part.CreateEditorMovementRigidbodies();
		}
		
		// Shows editor limits
		foreach( TestEditorLimit t in editorLimits )
		{
			t.gameObject.SetActive( true );
		}
		
		// A car that already has parts opens in Move mode; an empty one opens in Draw mode.
		if( vehicle.allParts.Count > 0 )
		{
			SetEditorMode( VehicleEditor.EditorMode.Move );
		}
		else
		{
			SetEditorMode( VehicleEditor.EditorMode.Draw );
		}
		
		// Ignores the press that opened the editor until it is released.
		waitForRelease = true;
		
		MainMenuManager.instance.ShowPanel( MainMenuManager.instance.vehicleEditorPanel );
	}
	
	//Returns true if at this point, there's a gui
	bool IsOverGUI( Vector2 in_touchPoint )
	{
		// Returns true when the UI camera's raycast hits something at this screen point.
		RaycastHit hit;
		hit = new RaycastHit();
		if( UICamera.Raycast( in_touchPoint, ref hit ) )
		{
			return true;
		}
		
		return false;
	}
	
	[HideInInspector]
	public int firstTouchId = -1;
	/// <summary>
	/// Subtracted from the touch position before snapping while dragging. It is reset to zero on
	/// init and on release.
	/// </summary>
	Vector2 hitPosOffset = Vector3.zero;
	/// <summary>
	/// Distance in screen pixels a touch must travel from where it began before dragging starts
	/// erasing.
	/// </summary>
	public float maxDeltaForTapErase = 5;
	Vector2 eraseStartPoint = Vector2.zero;
	
	Vector2 startTouchPosition;
	bool startedMoving;
	
	/// <summary>
	/// Accumulates world-space motion. Only whole snapDistance steps move the whole vehicle, and
	/// the remainder carries over to the next call.
	/// </summary>
	Vector2 worldDeltaCumulator = Vector2.zero;
	
	// Raycast through all the parts, returns the closest found position to in_position,
	// the part the position belongs to and the ratio between 0 and 1 for this part length
	// If in_prioritizeConnectors is true, first check for connectors
	// out_isSplit is true if the position if part the middle of a chassis
	bool GetTargetPoint( Vector2 in_position, out BaseVehiclePart out_bestPart, out Vector2 out_bestPoint, out bool out_isSplit, out float out_distanceRatio, bool in_prioritizeConnectors = false )
	{
		// Candidates are tested in priority order: connectors when asked, otherwise rotating
		// joints and then chassis. A candidate must lie within LineAttachDistance and be no
		// farther than the best so far; because the test uses <=, an equal distance lets a later
		// part win. A connector hit skips the joint and chassis tests.
		bool validHit = false;
		float bestDistance = float.MaxValue;
		
		out_bestPart = null;
		out_bestPoint = Vector2.zero;
		out_isSplit = false;
		out_distanceRatio = 0;
		
		int bestIndex = -1;
		float distanceRatio = 0;
		
		if( in_prioritizeConnectors )
		{
			foreach(Connector c in vehicle.parts[typeof(Connector)] ) 
			{
				if( c == grabbedPart ) 
					continue;
				
				Vector2 pt = c.GetClosestPointTo( in_position, out bestIndex, out distanceRatio );
				float newTestedDist = (pt - in_position).magnitude;		
				
				if( newTestedDist <= LineAttachDistance && newTestedDist <= bestDistance )
				{
					validHit = true;		
					bestDistance = newTestedDist;
					out_bestPart = c;
					out_bestPoint = pt;
					// Connector and joint hits report isSplit as true, but UpdateTouch only splits
					// when the hit part is a chassis.
					out_isSplit = true;
					out_distanceRatio = 0;
				}
			}
		}
		
		// If we didn't hit anything with the distance between the car and mouse/touch 
		// Do a test between the finger touch
		if( out_bestPart == null )
		{	
			// Biased test for Joints Points
			foreach(RotatingJointConnector j in vehicle.parts[typeof(RotatingJointConnector)] ) 
			{
				if( j == grabbedPart ) 
					continue;
				
				Vector2 pt = j.GetClosestPointTo( in_position, out bestIndex, out distanceRatio );
				float newTestedDist = (pt - in_position).magnitude;		
				
				if( newTestedDist <= LineAttachDistance && newTestedDist <= bestDistance )
				{
					validHit = true;		
					bestDistance = newTestedDist;
					out_bestPart = j;
					out_bestPoint = pt;
					out_isSplit = true;
					out_distanceRatio = 0;
				}
			}
			
			// Non Biased test for Chassis Points
			foreach(ChassisPart c in vehicle.parts[typeof(ChassisPart)] ) 
			{
				if( c == grabbedPart ) 
					continue;
				
				Vector2 pt = c.GetClosestPointTo( in_position, out bestIndex, out distanceRatio );
				float newTestedDist = (pt - in_position).magnitude;		
				
				if( newTestedDist <= LineAttachDistance && newTestedDist <= bestDistance )
				{
					// Ensure that we are above the limit of points
					List<Vector2> pointList = c.GetSelectionPoints();
					float tmpDistance = float.MaxValue;
					for(int i = 0; i < pointList.Count; i++)
					{
						float d = (pt - pointList[i]).magnitude; 
						if( d <= tmpDistance && d <= LineAttachDistance )
						{
							tmpDistance = d;
							bestIndex = i;
						}
					}
					
					if( bestIndex != -1 )
					{
						validHit = true;		
						bestDistance = newTestedDist;
						out_bestPart = c;
						out_distanceRatio = distanceRatio;
						// A chassis counts as a split target only when the point lies past its
						// start, that is, when the ratio is above zero.
						if( c is ChassisPart && out_distanceRatio > 0 )
						{
							out_isSplit = true;
						}
					
						// We've found the limit point for this chassis
						if( bestIndex != -1 )
						{
							// Recomputing the point from the segment index and ratio puts it
							// exactly on the chassis.
							out_bestPoint = c.GetPointAtRatio( bestIndex, distanceRatio );
						}
						else
						{
							out_bestPoint = pt;
						}
					}
				}
			}		
		}
		
		return validHit;
	}

	/// <summary>
	/// On Began it records the start point. On Ended it erases one part under the finger. On Moved,
	/// once the finger has travelled more than maxDeltaForTapErase pixels, it erases every part it
	/// can reach under the finger.
	/// </summary>
	void HandleEraseAt( Vector2 in_screenPosition, TouchPhase in_phase )
	{
		Ray inputDirection = Camera.main.ScreenPointToRay( in_screenPosition );
		
		if( in_phase == TouchPhase.Began )
		{
			eraseStartPoint = in_screenPosition;
		}
		else if( in_phase == TouchPhase.Ended)
		{
			RaycastHit hit;
			
			// A capsule with both ends at the ray origin is a sphere of radius eraseTolerance,
			// swept up to 50 units along the view ray and limited to the Car and CarWheels layers.
			if( Physics.CapsuleCast( inputDirection.origin, inputDirection.origin, eraseTolerance, inputDirection.direction, out hit, 50.0f, (1 << LayerMask.NameToLayer("Car")) | ( 1 << LayerMask.NameToLayer("CarWheels"))) && hit.collider != null )
			{
				//We found an object in the specified layer
				BaseVehiclePart foundPart = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>( hit.collider.transform );
				if( foundPart != null )
				{
					// During a hand-holding tutorial, only parts the tutorial allows may be
					// erased.
					if( !HasHandHoldingTutorial() || HandHoldingAllowsErase( foundPart ) )
					{			
						RequestEditorSound( AK.EVENTS.EDITOR_ERASE_OBJECT, false );
						
						validChanges = true;
						foundPart.DestroyPart();
						// Parts that the removal left invalid are removed as well.
						DestroyInvalidParts();
					}
				}
			}
		}
		else if( in_phase == TouchPhase.Moved)
		{
			if( (eraseStartPoint - in_screenPosition).magnitude > maxDeltaForTapErase )
			{
				RaycastHit hit;
				bool initialFound = false;
				// Each pass erases the part it found and casts again, so every part under the
				// finger goes in one move. A part the tutorial protects ends the loop.
				while( Physics.CapsuleCast( inputDirection.origin, inputDirection.origin, eraseTolerance, inputDirection.direction, out hit, 50.0f, (1 << LayerMask.NameToLayer("Car")) | ( 1 << LayerMask.NameToLayer("CarWheels"))) )
				{
					//We found an object in the specified layer
					if( hit.collider != null )
					{
						BaseVehiclePart foundPart = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>( hit.collider.transform );
						if( foundPart != null )
						{
							if( !HasHandHoldingTutorial() || HandHoldingAllowsErase( foundPart ) )
							{
								initialFound = true;
								validChanges = true;
								foundPart.DestroyPart();
								DestroyInvalidParts();
							}
							else
							{
								break;
							}
						}
					}
				}
				
				if( initialFound )
				{
					// The sound plays once per move event, however many parts were erased.
					RequestEditorSound( AK.EVENTS.EDITOR_ERASE_OBJECT, false );
				}
			}
		}
	}

	private Vector2 DoHorizontalVerticalSnap( Vector2 in_position )
	{
		// Truncates toward zero to a multiple of snapDistance. With snapDistance 0.1, 0.37 becomes
		// 0.3 and -0.37 becomes -0.3.
		Vector2 snappedPosition = in_position;
		
		// Snap
		snappedPosition.x = (int)(snappedPosition.x / snapDistance ) * snapDistance;
		snappedPosition.y =  (int)(snappedPosition.y / snapDistance ) * snapDistance;
		
		return snappedPosition;
	}
	
	private List<Connector> CreateConnectors( int in_connectorCount, Vector3 in_creationPosition )
	{
		List<Connector> createdConnectors = new List<Connector>();
		// Each connector is created through VehicleData, placed under the Connectors part type's
		// parent, and registered with the car by UpdateCarParent.
		for(int i = 0; i < in_connectorCount; i++)
		{
			Connector newConnector = (Connector)VehicleData.NewObject( vehicle, 
			                                                                "Connector", 
			                                                                                                  "Connectors",
			                                                                                                  0, 
			                                                                                                  in_creationPosition, 
			                                                                                                  Quaternion.identity, 
			                                                                                                  true );
			
			newConnector.name = connectorPrefab.name;
			newConnector.transform.parent = vehicle.partTypesPerName[ "Connectors" ].parent.transform;
			newConnector.transform.position = in_creationPosition;
			
			// Tag the created part for the vehicle data
			newConnector.UpdateCarParent();
			createdConnectors.Add( newConnector );
		}
		
		return createdConnectors;
	}
	
	bool HasChassisPart()
	{
		return vehicle.parts[typeof(ChassisPart)].Count > 0;
	}
	
	void UpdateTouch(Vector2 in_position, int in_identifier, TouchPhase in_phase, Vector2 in_touchDelta)
	{
		// rawPos is the touch projected onto the world XY plane. prevRawPos is still in screen
		// space and is projected on the next line.
		Vector2 rawPos = Minority.MathUtil.ScreenToXYPlane(in_position);
		Vector2 prevRawPos = in_position - in_touchDelta;
		
		Vector2 pos = rawPos;
		Vector2 prevPos = Minority.MathUtil.ScreenToXYPlane(prevRawPos);
		Vector2 worldDelta = (pos - prevPos);
		
		// Example with snapDistance 0.1: three moves of 0.04 give 0.12 after the third. The
		// rounded value 0.1 is then available to move the vehicle, and 0.02 is kept for later.
		worldDeltaCumulator += worldDelta;
		
		Vector2 worldDeltaCumulatorRoundedDown = DoHorizontalVerticalSnap( worldDeltaCumulator );
		worldDeltaCumulator -= worldDeltaCumulatorRoundedDown;
		
		if( in_phase == TouchPhase.Began )
		{
			// A second touch that begins while one is tracked is ignored.
			if( firstTouchId != -1 )
			{
				return;
			}
			firstTouchId = in_identifier;
			touchStartTime = Time.time;
			// The touch is tracked, but no edit or snapshot happens; the release path clears the
			// flag.
			if( IsOverGUI( in_position ))
			{
				touchStartedOverGUI = true;			
				return;
			}
			MainMenuManager.instance.vehicleEditorPanel.HideSubPartsList();
			MainMenuManager.instance.vehicleEditorPanel.HideVariationsList();
			// Snapshot taken before any change. The release pops it again if the touch turns out
			// to have made no valid change.
			SaveUndoBuffer();
			
			rawPos = DoHorizontalVerticalSnap( rawPos );
			
			startTouchPosition = in_position;
			startedMoving = false;
			validChanges = false;
			if( mode == EditorMode.Draw )
			{
				BaseVehiclePart previousPart;
				float distanceRatioIfChassis = 0;
				bool isSplit;
				Vector2 point;
				// GetTargetPoint is called with connectors prioritised, so drawing starts from an
				// existing connector when one is close enough.
				framesAfterSplit = 0;
				// Find in a raycast way
				if( GetTargetPoint( rawPos, out previousPart, out point, out isSplit, out distanceRatioIfChassis, true ) )
				{
					// Change the point position to the point of the previous part (if we are near)
					ChassisPart hitChassis = previousPart as ChassisPart;
					// A hit near either end connector of a chassis attaches to that connector,
					// with ratio 0, instead of splitting the chassis.
					if( hitChassis != null  )
					{
						if( ( hitChassis.connectors[0].GetPoint(0) - point ).magnitude <= LineAttachDistance )
						{
							previousPart = hitChassis.connectors[0];
							point = previousPart.GetPoint(0);
							distanceRatioIfChassis = 0.0f;
						}
						else if( ( hitChassis.connectors[1].GetPoint(0) - point ).magnitude <= LineAttachDistance )
						{
							previousPart = hitChassis.connectors[1];
							point = previousPart.GetPoint(0);
							distanceRatioIfChassis = 0.0f;
						}
					}
					
					// Split: the hit chassis is shortened to run from its first connector to new
					// connector A. newChassis runs from A to the old second connector. newChassis2
					// is the line being drawn, from A to B, and B is grabbed. The children are
					// disconnected and settled before the connectors are reassigned.
					if( isSplit && previousPart is ChassisPart )
					{
						validChanges = true;
						
						ChassisPart split = previousPart as ChassisPart;
						
						ChassisPart newChassis = (ChassisPart)VehicleData.NewObject( vehicle, 
						                                                            "Chassis", 
						                                                            "Chassis",
						                                                            0, 
						                                                            point, 
						                                                            Quaternion.identity, 
						                                                            true );
						ChassisPart newChassis2 = (ChassisPart)VehicleData.NewObject( vehicle, 
						                                                            "Chassis",
						                                                            "Chassis", 
						                                                            0, 
						                                                            point, 
						                                                            Quaternion.identity, 
						                                                            true );
						
						split.DisconnectAndSettleChildren();
						List<Connector> createdConnectors = CreateConnectors( 2, point );
						
						newChassis.AssignConnectors( createdConnectors[0], split.connectors[1] );
						split.AssignConnectors( split.connectors[0], createdConnectors[0] );
						
						newChassis2.AssignConnectors( createdConnectors[0], createdConnectors[1] );
						
						grabbedPart = createdConnectors[1]; // grab second connector
						
						// LateUpdate settles all parts in the next two frames that have a physics
						// step.
						framesAfterSplit = 2;
					}
					else
					{
						validChanges = true;
						ChassisPart newChassis = (ChassisPart)VehicleData.NewObject( vehicle, 
						                                                            "Chassis", 
						                                                            "Chassis",
						                                                            0, 
						                                                            point, 
						                                                            Quaternion.identity, 
						                                                            true );
						
						// The new line shares the existing connector, and its fresh far end is
						// grabbed. If that connector hangs on a parent, the grabbed end connects
						// to the same parent part.
						if( previousPart is Connector )
						{
							List<Connector> createdConnectors = CreateConnectors( 1, point );
							newChassis.AssignConnectors( (Connector)previousPart, createdConnectors[0]);	
							grabbedPart = createdConnectors[0];
							if( previousPart.HasParent() ) {
								grabbedPart.ConnectToParent( previousPart.parentConnection.parentPart, 0, 0, point );	
							}
						}
						else
						{
							// Starting on a joint or at a chassis start: two fresh connectors are
							// made, and on a joint the first one is attached to it.
							List<Connector> createdConnectors = CreateConnectors( 2, point );
							if( previousPart is RotatingJointConnector ) {
								createdConnectors[0].ConnectToParent( previousPart, 0, 0, point );	
							}
							newChassis.AssignConnectors( createdConnectors[0], createdConnectors[1]);
							grabbedPart = createdConnectors[1];	// grab second connector
						}

						shouldUndoIfGrabbedPartIsInvalidOnRelease = true;
					}
				}
				else
				{
					// Starting in empty space gives a free-standing chassis whose second connector
					// follows the finger.
					List<Connector> createdConnectors = CreateConnectors( 2, rawPos );

					ChassisPart newChassis = (ChassisPart)VehicleData.NewObject( vehicle, 
					                                                            "Chassis", 
					                                                            "Chassis",
					                                                            0, 
					                                                            rawPos, 
					                                                            Quaternion.identity, 
					                                                            true );
					
					newChassis.AssignConnectors( createdConnectors[0], createdConnectors[1]);
					grabbedPart = createdConnectors[1]; // grab second connector
					validChanges = true;
					
					shouldUndoIfGrabbedPartIsInvalidOnRelease = true;
				}
				
				if( grabbedPart != null )
				{
					// Wheels get collision helpers while a line is drawn.
					foreach( Wheel wheel in vehicle.parts[typeof(Wheel)])
					{
						wheel.AddCollisionHelpers( null );
					}
				}
			}
			else if( mode == EditorMode.Move )
			{
				// First test if we hit the collider
				Ray inputDirection = Camera.main.ScreenPointToRay( in_position );	
				RaycastHit hit;
				
				if( Physics.Raycast( inputDirection, out hit, 50.0f, (1 << LayerMask.NameToLayer("Car")) | ( 1 << LayerMask.NameToLayer("CarWheels"))) && hit.collider != null )
				{
					//We found an object in the specified layer
					BaseVehiclePart foundPart = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>( hit.collider.transform );	
					if( foundPart != null && !(foundPart is ChassisPart) )
					{
						grabbedPart = foundPart;					
					}
				}
				
				// Tolerance - check if we grab near of a part
				if( grabbedPart == null )
				{
					float minDist = float.MaxValue;
					foreach(BaseVehiclePart p in vehicle.allParts)
					{
						if( p is ChassisPart ) 
							continue;
						
						float newDist = (p.GetPartCenter() - rawPos).magnitude;
						// Example: the first part at 0.3 becomes the best. A part at 0.305 is a
						// tie within SmallDistance and replaces the grab only if the grab is a
						// connector and this part is not. A part at 0.25 beats 0.3 by more than
						// SmallDistance and becomes the new best.
						if(newDist - minDist <= SmallDistance)
						{
							if( newDist <= LineAttachDistance )
							{
								if( minDist - newDist > SmallDistance )
								{
									minDist = newDist;
									grabbedPart = p;
								}
								else if( grabbedPart && grabbedPart is Connector && ( p is Connector == false ) )
								{
									grabbedPart = p;								
								}
							}
						}													
					}	
				}
				
				if( grabbedPart != null )
				{
					grabbedPartStartingPos = grabbedPart.transform.position;
					bool isConnector = grabbedPart is Connector;
					// Children of the grabbed part get collision helpers. When a connector is
					// grabbed, wheels hanging on its children get them too.
					foreach( BaseVehiclePart childPart in grabbedPart.GetChildParts() )
					{
						childPart.AddCollisionHelpers( null );
						
						if( isConnector )
						{
							foreach( BaseVehiclePart basePart in childPart.GetChildParts() )
							{
								if( basePart is Wheel )
								{
									basePart.AddCollisionHelpers( null );
								}
							}
						}
					}
					
					foreach( Wheel wheel in vehicle.parts[typeof(Wheel)])
					{
						wheel.AddCollisionHelpers( null );
					}
				}
				else
				{
					// Nothing was grabbed, so this touch may drag the whole vehicle. The bounds
					// are stored to detect that on release.
					vehicleMoveStartingBounds = vehicle.GetVehicleBounds();
				}
			}
			else if( mode == EditorMode.Erase )
			{
				HandleEraseAt( in_position, in_phase );
			}
			// Global test, the part reference can be modified after an action. Move to the best reference
			if( grabbedPart != null )
			{
				grabbedPart.AddCollisionHelpers( null );
			}			
		}
		else if( in_identifier == firstTouchId )
		{
			if( in_phase == TouchPhase.Moved || in_phase == TouchPhase.Stationary )
			{
				if( Application.platform != RuntimePlatform.WindowsEditor
				   && Application.platform != RuntimePlatform.OSXEditor
				   && Application.platform != RuntimePlatform.WindowsPlayer
				   && mode != EditorMode.Erase )
				{
					rawPos.y = rawPos.y;
				}

				// Until the touch leaves its starting screen point, the grabbed part is held at
				// its own position, so a tap does not jump it to the snapped point.
				if( startTouchPosition != in_position )
					startedMoving = true;
					
				rawPos = DoHorizontalVerticalSnap( rawPos - hitPosOffset );
				
				// Move part(s)
				if( grabbedPart != null && !touchStartedOverGUI )
				{
					grabbedPart.MoveFromGrab( startedMoving ? rawPos : Util.Vector2(grabbedPart.transform.position) );
					
					if( startedMoving && grabbedPart.HasParent() )
					{
						// Once moved, a part with a parent turns to face the offset between the
						// snapped touch point and its own position.
						grabbedPart.RotateOnConnectedPart( rawPos - Util.Vector2( grabbedPart.transform.position ) );	
					}
				}
				// Check for prefabs:
				else if( string.IsNullOrEmpty( touchedPrefab ) == false 
				        && grabbedPart == null 
				        && !IsOverGUI( in_position ) )
				{
					// we create a part from GUI move
					SaveUndoBuffer();
					
					// A new cockpit replaces the existing one and is never rolled back for being
					// invalid; other spawned parts are. The touch began over the GUI, so this is
					// the only snapshot for it.
					if( touchedPrefab.ToLower().Contains("cockpit") )
					{
						vehicle.RemoveCockpit();
					}
					else
					{
						shouldUndoIfGrabbedPartIsInvalidOnRelease = true;
					}
					
					if( AkSoundEngine.IsInitialized() )
					{
						AkSoundEngine.PostEvent( AK.EVENTS.EDITOR_SPAWN_PART, vehicle.gameObject );
					}

					grabbedPart = VehicleData.NewObject( vehicle, 
					                                touchedPrefab, 
					                                touchedPrefabParent, 
					                                touchedVariation, 
					                                rawPos);
					
					//Switch to move mode after the new part has been put in the scene
					SetEditorMode( EditorMode.Move );
					
					if( grabbedPart != null )
					{
						grabbedPart.AddCollisionHelpers( null );
						validChanges = true;
						// Clearing the flag lets this release run the validity check and the save.
						touchStartedOverGUI = false;
					}

					touchedPrefab = null;
					touchedPrefabParent = null;
				}
				else if( mode == EditorMode.Erase && !touchStartedOverGUI )
				{
					HandleEraseAt( in_position, in_phase );
				}
				else if( mode == EditorMode.Move && !touchStartedOverGUI )
				{
					// Check if we can move the whole vehicle
					Bounds vehBounds = vehicle.GetVehicleBounds();
					if( worldDeltaCumulatorRoundedDown.x > 0 )
					{
						while(vehBounds.max.x + worldDeltaCumulatorRoundedDown.x >= maxEditorLimits.x - toleranceForEditorLimitClamping)
						{
							worldDeltaCumulatorRoundedDown.x -= snapDistance;
						}	
					}
					else if( worldDeltaCumulatorRoundedDown.x < 0 )
					{
						while( vehBounds.min.x + worldDeltaCumulatorRoundedDown.x <= minEditorLimits.x + toleranceForEditorLimitClamping )
						{
							worldDeltaCumulatorRoundedDown.x += snapDistance;
						}	
					}
					
					if( worldDeltaCumulatorRoundedDown.y > 0 )
					{
						while( vehBounds.max.y + worldDeltaCumulatorRoundedDown.y >= maxEditorLimits.y - toleranceForEditorLimitClamping )
						{
							worldDeltaCumulatorRoundedDown.y -= snapDistance;
						}	
					}
					else if( worldDeltaCumulatorRoundedDown.y < 0 )
					{
						while( vehBounds.min.y + worldDeltaCumulatorRoundedDown.y <= minEditorLimits.y + toleranceForEditorLimitClamping)
						{
							worldDeltaCumulatorRoundedDown.y += snapDistance;
						}	
					}
					
					// Only non-chassis parts are offset.
					foreach( BaseVehiclePart p in vehicle.allParts )
					{
						if( !(p is ChassisPart) )
						{
							p.OffsetFromGrab( worldDeltaCumulatorRoundedDown );		
						}
					}
				}
			}
			else if( in_phase == TouchPhase.Ended || in_phase == TouchPhase.Canceled )
			{
				firstTouchId = -1;

				float deltaTouchTime = Time.time - touchStartTime;
				touchedPrefab = null;
				touchedPrefabParent = null;

				// A part that was just created or moved is finalised before the checks below.
				if( validChanges && grabbedPart != null )
				{
					grabbedPart.OnPartReleased();
				}

				// In Move mode, a grabbed part that ended elsewhere counts as a change. Failing
				// that, a short touch is offered to OnTap, which reports whether it changed
				// anything. With nothing grabbed, changed vehicle bounds mark a whole-vehicle
				// move.
				if( mode == EditorMode.Move && !validChanges )
				{
					if( grabbedPart != null )
					{
						Vector3 currentGrabbedPosition = grabbedPart.transform.position;
						if( currentGrabbedPosition != grabbedPartStartingPos )
						{
							grabbedPart.OnPartReleased();
							validChanges = true;
						}

						if( !validChanges && deltaTouchTime < maxTouchDurationForTap )
						{
							if( grabbedPart.OnTap() )
							{
								validChanges = true;
							}
						}
					}
					else
					{
						Bounds vehicleBounds = vehicle.GetVehicleBounds();
						if( vehicleMoveStartingBounds != vehicleBounds )
						{
							validChanges = true;
						}
					}
				}

				hitPosOffset = Vector3.zero;

				// Global functions:
				if( mode == EditorMode.Erase && !touchStartedOverGUI )
				{
					HandleEraseAt( in_position, in_phase );
				}
				
				// Test release:
				if( touchStartedOverGUI )
				{
					touchStartedOverGUI = false;
					return;
				}

				//Erase things we touched
				bool anythingErased = false;
				// Parts still overlapping an editor limit on release are destroyed.
				foreach( TestEditorLimit limit in editorLimits )
				{
					foreach(BaseVehiclePart p in limit.touchingObjects)
					{
						if( p )
						{
							anythingErased = true;
							p.DestroyPart();
							validChanges = true;
						}
					}		
				}
				if( anythingErased )
				{
					RequestEditorSound( AK.EVENTS.EDITOR_ERASE_OBJECT, true );
				}

				//Cleanup:
				transform.localScale = transform.localScale; // quick fix for problem with shifting editor stuff
				// Wakes this object's rigidbody after the edit.
				rigidbody.WakeUp();
				deletingInvalidParts = true;
				// A newly created part that is still grabbed and invalid voids the whole change.
				if( grabbedPart != null && grabbedPart.IsValid() == false && shouldUndoIfGrabbedPartIsInvalidOnRelease )
				{
					validChanges = false;
				}
				deletingInvalidParts = false;
				shouldUndoIfGrabbedPartIsInvalidOnRelease = false;
				
				// A valid change lets the wheels settle and arms the deferred save. Otherwise the
				// invalid parts are removed and the touch's snapshot is popped without being
				// loaded.
				if( validChanges )
				{
					foreach( Wheel wheel in vehicle.parts[typeof(Wheel)] )
					{
						wheel.StartSettling();						
					}

					SaveCar();
				}
				else
				{
					DestroyInvalidParts();
					grabbedPart = null;
					CleanupAllParts();
					CancelUndoBuffer();
					CheckForSeparateChassis();
				}
			}
		}
		transform.localScale = transform.localScale;
	}
	
	/// <summary>
	/// Removes the collision helpers and the overlap and touch records from every part.
	/// </summary>
	private void CleanupAllParts()
	{
		foreach( BaseVehiclePart p in vehicle.allParts )
		{
			p.RemoveCollisionHelpers();
			p.ClearOverlappingParts();
			p.ClearTouchingParts();
		}
	}
	
	/// <summary>
	/// Touch input is used on Android and iOS and the left mouse button elsewhere. Each is turned
	/// into UpdateTouch phases with a screen-space delta from the previous frame.
	/// </summary>
	private void UpdateEditorInput()
	{
		if( waitForRelease )
		{
			if( Input.touchCount == 0 && 
			   !Input.GetMouseButton(0) && 
			   !Input.GetMouseButton(1) )
			{
				waitForRelease = false;
			}
			
			return;
		}
		
		if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
		{			
			if( Input.touches.Length > 0)
			{
				Touch currentTouch = Input.touches[0];
				if(currentTouch.phase == TouchPhase.Began)
				{
					lastTouchPosition = currentTouch.position;
				}
				if(currentTouch.phase == TouchPhase.Moved)
				{
					// The delta is measured against the position recorded in the previous frame.
					UpdateTouch(currentTouch.position, currentTouch.fingerId, currentTouch.phase, currentTouch.position - lastTouchPosition);
				}
				else if(currentTouch.phase != TouchPhase.Stationary)
				{
					UpdateTouch(currentTouch.position, currentTouch.fingerId, currentTouch.phase, Vector2.zero);
				}
				//Workaround to Unity bug that doesn't return currentTouch.phase == TouchPhase.Moved
				else if(doRetouch && currentTouch.phase == TouchPhase.Stationary )
				{
					UpdateTouch(currentTouch.position, currentTouch.fingerId, TouchPhase.Moved, Vector2.zero);
				}
				lastTouchPosition = currentTouch.position;
			}
		}
		else
		{
			if(Input.GetMouseButtonDown(0))
			{
				UpdateTouch(Input.mousePosition, 1, TouchPhase.Began, Vector2.zero);
			}
			else if(Input.GetMouseButtonUp(0))
			{
				UpdateTouch(Input.mousePosition, 1, TouchPhase.Ended, Input.mousePosition - lastMousePosition);
			}
			else if(Input.GetMouseButton(0) && lastMousePosition != Input.mousePosition)
			{
				UpdateTouch(Input.mousePosition, 1, TouchPhase.Moved, Input.mousePosition - lastMousePosition);
			}
			else if(Input.GetMouseButton(0))
			{
				//Workaround to the Unity iOS bug mentioned above
				if(doRetouch)
				{
					UpdateTouch(Input.mousePosition, 1, TouchPhase.Moved, Vector2.zero);
				}
				else
				{
					UpdateTouch(Input.mousePosition, 1, TouchPhase.Stationary, Vector2.zero);
				}
			}
			lastMousePosition = Input.mousePosition;
		}
		// Marks input as handled for this frame; LateUpdate clears it.
		inputsUpdated = true;
	}
	
	#endregion
	
	/// <summary>
	/// Runs only in the editor without a popup. It clears part touches and counts physics steps for
	/// LateUpdate.
	/// </summary>
	void FixedUpdate () 
	{
		if( GameManager.Instance.gameStatus != GameStatus.Editor || PopupManager.instance.HasPopup() )
		{
			return;
		}
		
		foreach( BaseVehiclePart p in vehicle.allParts )
		{
			p.CleanupTouches();
		}
		
		fixedUpdatesDone++;
	}
	
	private bool HasHandHoldingTutorial()
	{
		return MainMenuManager.instance.vehicleEditorPanel.handHoldingTutorial != null;
	}
	
	private bool HandHoldingAllowsErase( BaseVehiclePart in_part )
	{
		return MainMenuManager.instance.vehicleEditorPanel.handHoldingTutorial.CanErasePart( in_part );
	}
	
	private bool HandHoldingEraseTutorial()
	{
		return MainMenuManager.instance.vehicleEditorPanel.handHoldingTutorial.IsEraseTutorial();
	}

	void Update()
	{
		foreach( BaseVehiclePart p in vehicle.allParts )
		{
			// Part colours update every frame, even outside the editor.
			p.UpdateColor();
		}
		
		// Input is skipped while a save is pending, while a popup is open, and during any
		// hand-holding tutorial other than the erase one.
		if( GameManager.Instance.gameStatus == GameStatus.Editor 
		   && !inputsUpdated  
		   && !PopupManager.instance.HasPopup() 
		   && saveDelay <= 0 
		   && (!HasHandHoldingTutorial() || HandHoldingEraseTutorial()) )
		{
			UpdateEditorInput();
		}
	}
	
	void LateUpdate () 
	{
		if( GameManager.Instance.gameStatus != GameStatus.Editor || PopupManager.instance.HasPopup() )
		{
			return;
		}

		// Guide lines follow the grabbed part and are hidden when nothing is grabbed.
		if( grabbedPart != null )
		{
			if( !guideLines.activeSelf )
			{
				guideLines.SetActive( true );
			}

			guideLines.transform.position = grabbedPart.transform.position;
		}
		else
		{
			if( guideLines.activeSelf )
			{
				guideLines.SetActive( false );
			}
		}
		
		inputsUpdated = false;
		
		if( saveDelay > 0 )
		{
			// The parts are copied to an array before DestroyInvalidParts below can remove parts
			// from allParts.
			BaseVehiclePart[] parts = vehicle.allParts.ToArray();
			
			if(!settledForSave)
			{
				//wait for all wheels to be settled before taking the screenshot
				bool allSettled = true;
				foreach( BaseVehiclePart p in vehicle.allParts )
				{
					if(p.IsSettling())
					{
						allSettled = false;
						break;
					}
				}
				
				// Once nothing is settling, the car is cleaned up and the grab released. With
				// saveDelay 3, the next three LateUpdates count 3, 2, 1 down to 0, and the third
				// one saves.
				if( allSettled )
				{
					settledForSave = true;
					DestroyInvalidParts();
					CleanupAllParts();
					grabbedPart = null;
					// For challenges and empty car, we need to get the default car in the editor (Draw mode)
					if( vehicle.allParts.Count == 0 )
					{
						SetEditorMode( VehicleEditor.EditorMode.Draw );
					}
				}
			}
			else
			{
				saveDelay--;

				if( saveDelay == 0 )
				{
					DoSaveCar();
				}
			}
			
			// Settling runs only in frames that had a physics step.
			if( fixedUpdatesDone > 0 )
			{
				foreach( var p in parts )
				{
					p.Settle();
				}
			}
		}
		else if( framesAfterSplit > 0 && fixedUpdatesDone > 0 )
		{
			framesAfterSplit--;
			BaseVehiclePart[] parts = vehicle.allParts.ToArray();
			foreach( var p in parts )
			{
				p.Settle();
			}
		}
		
		UpdateGrabbedPartSounds();

		// Starts the physics-step count again for the next frame.
		fixedUpdatesDone = 0;
	}
	
	void SaveCar()
	{
		// The screenshot camera stays active until DoSaveCar turns it off.
		saveDelay = 3;
		settledForSave = false;
		vehicle.screenShotCamera.SetActive(true);
	}
	
	void DoSaveCar()
	{
		VehicleData tmpData = new VehicleData();
		tmpData.SaveValues( vehicle );
		
		// The car data is written first. The empty marker key is then set so that
		// LoadVehicleForLevel finds this car.
		tmpData.WriteToPlayerPrefs( SavedCarIdentifier() );

		Minority.SerializeToFile.PlayerPrefs.SetString("CarScreenshot_" + SavedCarIdentifier(), string.Empty, VehiclePrefSection);
		
		if( GameManager.Instance.gameType == GameType.Challenge )
		{
			GameManager.Instance.RegisterChallengeCar( GameManager.Instance.currentChallenge.data.id );
		}
		
		vehicle.screenShotCamera.SetActive(false);
		
		// Set by TryPlay. It hides the limits, starts the simulation and switches to the interface
		// panel.
		if( playAfterSave )
		{
			GameManager.Instance.TrackFinishBuilding( vehicle );
			
			playAfterSave = false;
			
			foreach( TestEditorLimit t in editorLimits )
			{
				t.gameObject.SetActive( false );
			}
			
			vehicle.RequestSimulationMusic();
			vehicle.StartSimulation( true );
			
			MainMenuManager.instance.ShowPanel( MainMenuManager.instance.interfacePanel );
		}
		
		CheckForSeparateChassis();
	}
	
	void OnCarLoaded()
	{
		foreach( BaseVehiclePart part in vehicle.allParts )
		{
			part.ReestablishParenting();
		}
		// The limit count and the limits are reset, because the loaded car starts with nothing
		// touching a limit.
		carLimitTouchCount = 0;
		foreach( TestEditorLimit t in editorLimits )
		{
			t.Reset();
		}
		
		transform.localScale = transform.localScale; // fixes something that may cause trouble for the editor movement calcs...
		
		// Wakes this object's rigidbody after the load.
		rigidbody.WakeUp();
		
		vehicle.VehicleLoaded();
		
		CheckForSeparateChassis();

		if( vehicle.allParts.Count == 0 )
		{
			SetEditorMode( VehicleEditor.EditorMode.Draw );
		}
	}

	void CheckForSeparateChassis()
	{
		hasSeparateBodies = vehicle.HasSeparateBodies();
	}
	
	/// <summary>
	/// Clears the car, then reads each part type's saved data for the identifier into one
	/// VehicleData before loading it.
	/// </summary>
	void LoadCar(string in_carIdentifier)
	{
		EmptyCurrentCar();
		
		VehicleData tmpData = new VehicleData();
		
		// Read all the creation data from all parts
		foreach( VehiclePartType pType in vehicle.partTypes )
		{
			tmpData.ReadFromPlayerPrefs( in_carIdentifier, pType.parent );
		}
		
		tmpData.LoadValues( vehicle );
		OnCarLoaded();
	}
	
	void DestroyAllParts()
	{
		// Destroys from the end. The loop ends only because DestroyPart removes the part from
		// allParts.
		while(vehicle.allParts.Count > 0)
		{
			vehicle.allParts[vehicle.allParts.Count-1].DestroyPart();
		}
	}
	
	void EmptyCurrentCar()
	{
		DestroyAllParts();
		OnCarLoaded();
	}
	
	/// <summary>
	/// Entries minus exits. Any nonzero count makes CanPlay refuse.
	/// </summary>
	public void OnCarLimitEnter()
	{
		carLimitTouchCount++;
	}
	
	public void OnCarLimitExit()
	{
		carLimitTouchCount--;
	}
	
	/// <summary>
	/// UI actions are refused outside the editor, while a popup is open, or while a play is
	/// pending.
	/// </summary>
	public bool CanHandleUIEvent()
	{
		if( GameManager.Instance.gameStatus != GameStatus.Editor || PopupManager.instance.HasPopup() )
		{
			return false;
		}
		
		if( playAfterSave )
		{
			return false;
		}
		
		return true;
	}
	
	private bool HasRequiredParts()
	{
		bool hasRequiredParts = true;
		
		// A Required type needs at least one child under its parent transform, and a RequiredOnce
		// type exactly one. The car also needs a cockpit and a powered wheel.
		foreach( VehiclePartType vPartType in vehicle.partTypes )
		{
			if( 
			   (vPartType.requirement == PartRequirement.Required &&
			    vPartType.parent.transform.childCount == 0 ) ||
			   (vPartType.requirement == PartRequirement.RequiredOnce &&
			    vPartType.parent.transform.childCount != 1 ) )
			{
				hasRequiredParts = false;
				break;
			}
		}		
		
		return hasRequiredParts && vehicle.HasCockpit() && vehicle.HasPoweredWheel();
	}
	
	#region ManagingEditorInput
	/// <summary>
	/// Play is deferred: SaveCar arms the save, and DoSaveCar starts the simulation once the car
	/// has settled and been written.
	/// </summary>
	public void TryPlay()
	{
		if( CanHandleUIEvent() )
		{
			if( CanPlay() )
			{
				SaveCar();
				playAfterSave = true;
			}
		}
	}
	
	public void TryMenu()
	{
		if( !playAfterSave && !GameManager.Instance.singleLevelMode )
		{
			// Ignored while a play is pending or in single-level mode.
			vehicle.BackToLevelSelect();
		}
	}
	
	public bool TryUndo()
	{
		if( CanHandleUIEvent() )
		{
			if( undoBuffer.Count > 0 )
			{
				Undo();
				// The restored car is saved so that it persists.
				SaveCar();
				return true;
			}
		}
		
		return false;
	}
	
	public bool TrySetMode(EditorMode in_mode)
	{
		if( CanHandleUIEvent() )
		{	
			return SetEditorMode(in_mode);
		}
		
		return false;
	}
	
	public void TrySetCurrentPrefab( string in_prefabName, string in_prefabParentName, int in_variation )
	{
		// Not gated by CanHandleUIEvent; the prefab is only spawned by a later drag.
		touchedPrefab = in_prefabName;
		touchedPrefabParent = in_prefabParentName;
		touchedVariation = in_variation;
	}

	#endregion
	
	#region external editor query API
	public bool CanUndo()
	{
		// During a touch that began off the GUI, the newest snapshot is the one pushed at its
		// start, so a single snapshot counts only when no touch is tracked or the touch began over
		// the GUI. Example: one snapshot while drawing returns false.
		return undoBuffer.Count > 1 || ( undoBuffer.Count == 1 && ( firstTouchId == -1 || touchStartedOverGUI ) );
	}
	
	public bool CanPlay()
	{
		// Play needs one connected body, nothing touching a limit, and every required part.
		return !hasSeparateBodies && carLimitTouchCount == 0 && HasRequiredParts();
	}
	#endregion

	/// <summary>
	/// Set while DestroyInvalidParts runs, and around the validity check on release.
	/// </summary>
	[HideInInspector]
	public bool deletingInvalidParts = false;
	/// <summary>
	/// Walks backwards through the parts. After each destruction it resets i to Count, so the scan
	/// restarts from the end, because a removal can make other parts invalid or shift the list.
	/// </summary>
	private void DestroyInvalidParts()
	{
		deletingInvalidParts = true;
		
		//Destroy and reset all children if we have a connector with car parented to it
		for(int i = vehicle.allParts.Count - 1;i >= 0; i--)
		{
			BaseVehiclePart p = vehicle.allParts[i];
			
			if(p.IsValid() == false)
			{
				Connector c = p as Connector;
				// The sound plays for any part except a connector with no chassis children.
				if( c == null || c.GetChassisChildrenCount() > 0 )
				{
					RequestEditorSound( AK.EVENTS.EDITOR_ERASE_OBJECT, true );
				}

				p.DestroyPart();
				i=vehicle.allParts.Count;
			}
		}
		
		deletingInvalidParts = false;
	}
	
	void OnDrawGizmos()
	{
		Gizmos.color = Color.magenta;
		Gizmos.DrawWireCube(allBounds.center, allBounds.size);	
	}
	
	#region Vehicle Editor Sounds

	/// <summary>
	/// Shown at the grabbed part's position by LateUpdate.
	/// </summary>
	public GameObject guideLines;

	/// <summary>
	/// State from the previous LateUpdate, compared each frame to decide which snap, unsnap and
	/// suspension sounds to play.
	/// </summary>
	BaseVehiclePart previousGrabbedSnappedTo;
	Vector2 previousGrabbedPosition;
	[HideInInspector]
	public bool previousGrabbedHadSuspension;
	uint lastSoundPlayed = 0;
	bool hadAPartGrabbed = false;
	float lastSuspensionLength;

	/// <summary>
	/// Change in suspension length needed before another increment sound plays.
	/// </summary>
	[HideInInspector]
	public float distanceForSuspensionIncrement = 0.05f;
	[HideInInspector]
	public float minimumTimeForChassisSnapSound = 0.15f;

	/// <summary>
	/// Runs once per LateUpdate. With nothing grabbed it resets the tracking state and
	/// lastSoundPlayed, so the next grab starts fresh.
	/// </summary>
	void UpdateGrabbedPartSounds()
	{
		if( grabbedPart == null )
		{
			previousGrabbedSnappedTo = null;
			previousGrabbedPosition = Vector2.zero;
			previousGrabbedHadSuspension = false;
			hadAPartGrabbed = false;
			lastSoundPlayed = 0;
		}
		else
		{			
			BaseVehiclePart newSnappedTo = null;
			if( grabbedPart.HasParent() )
			{
				newSnappedTo = grabbedPart.parentConnection.parentPart;
			}

			Vector2 newPosition = grabbedPart.GetPoint( 0 );
			bool newGrabbedHasSuspension = false;
			Wheel grabbedWheel = grabbedPart as Wheel;
			if( grabbedWheel != null )
			{
				newGrabbedHasSuspension = grabbedWheel.HasSuspension();
				float suspensionLength = grabbedWheel.GetSuspensionLength();
				// The first frame with suspension only records the length. After that, every
				// change of at least distanceForSuspensionIncrement plays an increment.
				if( newGrabbedHasSuspension && previousGrabbedPosition != newPosition )
				{
					if( previousGrabbedHadSuspension )
					{
						if( Mathf.Abs( lastSuspensionLength - suspensionLength ) >= distanceForSuspensionIncrement )
						{
							lastSuspensionLength = suspensionLength;

							if( AkSoundEngine.IsInitialized() ) 
							{
								// The stretch value is the distance from the parent attach point
								// over the attach range, as a percentage. For example, 0.3 over a
								// 0.6 range gives 50.
								AkSoundEngine.SetRTPCValue( AK.GAME_PARAMETERS.SUSPENSION_STRETCH, ( ( grabbedWheel.GetPoint( 0 ) - grabbedWheel.parentConnection.currentWorldPosition2D ).magnitude / ( grabbedWheel.suspensionAttachDistance - grabbedWheel.lineAttachDistance ) ) * 100 );
							}
							RequestEditorSound( AK.EVENTS.EDITOR_SUSPENSION_INCREMENT, true );
						}
					}
					else //Consume it
					{
						lastSuspensionLength = suspensionLength;
					}
				}
			}
		
			// Snap and unsnap sounds need a grab from the previous frame and a non-connector part.
			// Moving straight between two unrelated parents also plays a snap.
			if( hadAPartGrabbed )
			{
				if( !(grabbedPart is Connector) )
				{
					if( newSnappedTo == null && previousGrabbedSnappedTo != null )
					{
						RequestEditorSound( AK.EVENTS.EDITOR_CHASSIS_UNSNAP, true );
					}
					else if( newSnappedTo != null && previousGrabbedSnappedTo == null  )
					{
						RequestEditorSound( AK.EVENTS.EDITOR_CHASSIS_SNAP, true );
					}
					if( newSnappedTo != null && 
					   previousGrabbedSnappedTo != null && 
					   newSnappedTo != previousGrabbedSnappedTo &&
					   !newSnappedTo.IsChildOf( previousGrabbedSnappedTo ) &&
					   !previousGrabbedSnappedTo.IsChildOf( newSnappedTo ) )
					{
						RequestEditorSound( AK.EVENTS.EDITOR_CHASSIS_SNAP, true );
					}
				}
			}
			
			previousGrabbedSnappedTo = newSnappedTo;
			previousGrabbedPosition = newPosition;
			previousGrabbedHadSuspension = newGrabbedHasSuspension;
			hadAPartGrabbed = true;
		}
	}
	/// <summary>
	/// The same id does not play twice in a row unless replay is allowed. lastSoundPlayed is
	/// updated even when the sound was suppressed or the engine is not initialised.
	/// </summary>
	public void RequestEditorSound( uint in_soundId, bool in_replayAllowed = false)
	{
		if( lastSoundPlayed != in_soundId || in_replayAllowed )
		{
			if( AkSoundEngine.IsInitialized() )
			{
				AkSoundEngine.PostEvent( in_soundId, vehicle.gameObject );
			}
		}

		lastSoundPlayed = in_soundId;
	}
	#endregion
	
}
