/*
 * Models one chassis bar that spans two Connector parts in a vehicle editor. The two endpoint
 * positions are the source of truth; each change to them rebuilds the transform, the box collider,
 * the overlap helper and the cap and center visuals. Connectors move the bar through
 * MoveFromConnectedPart, which also rescales where child parts sit along it. IsValid and
 * CanOverlapPart decide, from the overlap list, whether the bar may sit where it is, with extra
 * rules while a connector is dragged. Saving stores the two connector ids; loading keeps them
 * until ReestablishParenting can resolve them to parts and attach the bar again.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Minority;

public class ChassisPart : BaseVehiclePart {

	/// <summary>
	/// Removed from Length in UpdateVisuals and added back in TransformLength, so the two
	/// conversions undo each other: with length 2.0 and capInteriorOffset 0.06 the center scale is
	/// 1.8, and 1.8 + 0.14 + 0.06 gives 2.0 again.
	/// </summary>
	public static float addedLength = 0.14f;

	/// <summary>
	/// Below this span the bar is not rendered and IsValid fails.
	/// </summary>
	public const float MinLength				= 0.5f;
	/// <summary>
	/// Filled by LoadProperties and read by ReestablishParenting; null means there is nothing to
	/// reconnect.
	/// </summary>
	private int[] connectorIds					= null;

	/// <summary>
	/// World endpoints: index 0 belongs to connectors[0] and index 1 to connectors[1].
	/// </summary>
	private Vector2[] points					= new Vector2[2];
	[HideInInspector]
	public Connector[] connectors 				= new Connector[2];

	// transforms
	public Transform frameCap1;
	public Transform frameCap2;
	public Transform frameCenter;

	/// <summary>
	/// Fetched in Awake; its size is rewritten each time the endpoints change.
	/// </summary>
	private BoxCollider myBoxCollider =null;
	/// <summary>
	/// Part of the gap between the endpoint span and the center frame scale; see addedLength.
	/// </summary>
	public float capInteriorOffset;


	public override string GetCategoryName(){
		return "Chassis";
	}

	/// <summary>
	/// Detaches from the old connectors only when both are present, then registers as a child of
	/// both and snaps the endpoints to their positions. Neither argument may be null, since
	/// ConnectChild is called on each.
	/// </summary>
	public void AssignConnectors ( Connector in_startConnector, Connector in_endConnector ) {
		if ( HasParent() ) {
			if ( connectors[0] != null ) {
				connectors[0].DisconnectChild(this);
			}
			if ( connectors[1] != null ) {
				connectors[1].DisconnectChild(this);
			}
		}

		connectors[0] = in_startConnector;
		connectors[0].ConnectChild(this);

		connectors[1] = in_endConnector;
		connectors[1].ConnectChild(this);

		SetPoint(0, in_startConnector.GetPoint(0) );
		SetPoint(1, in_endConnector.GetPoint(0) );
	}

	/// <summary>
	/// Only logs; chassis parenting goes through AssignConnectors.
	/// </summary>
	public override void ConnectToParent (BaseVehiclePart in_parent, int in_pointIndex, float in_parentDistanceRatio, Vector2 in_worldConnectionPoint){
		Debug.LogError("You shouldn't call this on chassis. Use AssignConnectors instead. Chassis parts can only children of Connectors.");
		return;
	}

	/// <summary>
	/// An old parent that matches neither slot falls through to the else branch, so the end
	/// connector is the one replaced. A new parent that is already one of the ends leaves
	/// everything unchanged.
	/// </summary>
	public override void ExchangeParents( BaseVehiclePart in_oldParent, BaseVehiclePart in_newParent ) {
		if( !(in_newParent is Connector) ) {
			Debug.LogError("Trying to exchange parent in a chassis for a non-connector!");
			return;
		}

		if( in_oldParent != connectors[0] && in_oldParent != connectors[1] ) {
			Debug.LogError("Trying to replace a parent but the old parent passed doesn't match the one of the current parents! Will replace the 'end' connector.");
		}

		if( connectors[0] == in_newParent || connectors[1] == in_newParent ) {
			// Sanity Check in case something bad happened before.
			return;
		}

		if( in_oldParent == connectors[0] ) {
			connectors[0].DisconnectChild(this);
			AssignConnectors((Connector)in_newParent, connectors[1] );
		} else {
			connectors[1].DisconnectChild(this);
			AssignConnectors(connectors[0], (Connector)in_newParent );
		}
	}

	/// <summary>
	/// Does nothing when the previous connector is in neither slot.
	/// </summary>
	public void ReplaceConnector(Connector in_previousConnector, Connector in_newConnector ) {
		if( connectors[0] == in_previousConnector ) {
			AssignConnectors(in_newConnector, connectors[1]);
		} else if( connectors[1] == in_previousConnector ) {
			AssignConnectors(connectors[0], in_newConnector );
		}
	}

	/// <summary>
	/// DisconnectFromParent nulls each slot after detaching, so HasParent is false afterwards.
	/// </summary>
	public override void CleanupAllConnections(){
		base.CleanupAllConnections();

		if( connectors[0] != null ) {
			DisconnectFromParent(connectors[0]);
		}

		if( connectors[1] != null ) {
			DisconnectFromParent(connectors[1]);
		}

	}

	/// <summary>
	/// Both setters rebuild the transform, collider and visuals at once.
	/// </summary>
	public Vector2 P1
	{
		get { return points[0]; }
		set {
			points[0] = value;
			UpdateTransformFromPoints();
		}
	}

	public Vector2 P2
	{
		get { return points[1]; }
		set {
			points[1] = value;
			UpdateTransformFromPoints();
		}
	}

	/// <summary>
	/// The area of a bar is taken as its length.
	/// </summary>
	protected override float GetArea() {
		return Length();
	}

	/// <summary>
	/// An out-of-range index gives Vector2.zero. The instantaneous form reads the connector's live
	/// transform instead of the cached point, so that connector must be set.
	/// </summary>
	public override Vector2 GetPoint(int in_index, bool in_instantaneous = false){
		if (in_index < 0 || in_index > 1) {
			return Vector2.zero;
		}

		if (in_instantaneous) {
			return connectors[in_index].transform.position;
		}

		return points[in_index];
	}

	public override void SetPoint(int in_index, Vector2 in_value){
		points[in_index] = in_value;
		UpdateTransformFromPoints();
	}

	protected override void Awake(){
		base.Awake();
		myBoxCollider = GetComponent<BoxCollider>();
		// Both endpoints collapse to the object position, a zero-length bar until connectors are
		// assigned or UpdatePointsFromTransform runs.
		points[0] = points[1] = transform.position;
	}

	public float Length()
	{
		return ( P2-P1 ).magnitude;
	}

	/// <summary>
	/// Recovers the endpoint span from the center frame scale, undoing the subtraction in
	/// UpdateVisuals.
	/// </summary>
	public float TransformLength() {
		return frameCenter.localScale.x + addedLength + capInteriorOffset;
	}

	/// <summary>
	/// A unit vector along the bar's local x axis, so it only matches the points after
	/// UpdateTransformFromPoints has run.
	/// </summary>
	public Vector2 Direction() 
	{
		return transform.rotation * Vector2.right;
	}

	/// <summary>
	/// Puts the endpoints at the center plus and minus half the span along Direction: a position of
	/// (0,0), rotation 90° and span 2 give (0,-1) and (0,1).
	/// </summary>
	public void UpdatePointsFromTransform(){
		points[0] = new Vector2(transform.position.x, transform.position.y)- 0.5f * TransformLength() * Direction();
		points[1] = new Vector2(transform.position.x, transform.position.y) + 0.5f * TransformLength() * Direction();
	}

	/// <summary>
	/// Places the object at the midpoint and turns its local x axis to point from point 0 to point
	/// 1.
	/// </summary>
	public void UpdateTransformFromPoints() {
		Vector2 lDirection = points[1] - points[0];
		Vector2 lMidPoint = 0.5f * ( points[0] + points[1] );
		float lLength = lDirection.magnitude;

		// Position
		transform.position = lMidPoint;

		// Rotation
		if( lLength > 0 ) {
			// Vector2.Angle is unsigned, 0 to 180. A negative cross z means the direction points
			// below the x axis, so the angle is mirrored: for (0,-1) Angle gives 90, cross z is
			// -1, and the rotation becomes 270.
			float lAngle = Vector2.Angle(Vector2.right, lDirection);
			if (Vector3.Cross(Vector2.right, lDirection).z < 0) {
				lAngle = 360f - lAngle;
			}
			transform.rotation = Quaternion.AngleAxis(lAngle, new Vector3( 0, 0, 1 ) );
			// The collider length comes from the connector positions, not the cached points, so
			// both connectors must be set whenever the span is non-zero.
			myBoxCollider.size = new Vector3( ( connectors[0].GetPoint(0)-connectors[1].GetPoint(0)).magnitude, 0.17f, 1f);
		} else {
			// A zero span has no direction, so the collider becomes a small square and the
			// rotation is reset.
			myBoxCollider.size = new Vector3( 0.17f, 0.17f, 1f);
			transform.rotation = Quaternion.identity;
		}

		// The helper exists only after AddOverlapCollisionHelper; its box follows the point span.
		if( overlapCollisionHelper != null ) {
			Vector3 lHelperSize = new Vector3(lLength, 0.17f, 1f);
			overlapCollisionHelper.UpdateBoxSize(lHelperSize);
		}

		UpdateVisuals();
	}

	public override void UpdateVisuals() {

		// Hides the bar while it is shorter than MinLength. The caps follow the endpoints and the
		// center is scaled to the span less addedLength and capInteriorOffset; both connectors are
		// then refreshed.
		SetRender( Length() >= MinLength );

		float lLength = Length() - addedLength - capInteriorOffset;

		frameCap1.position = GetPoint(0);
		frameCap2.position = GetPoint(1);
		frameCenter.localScale = new Vector3( lLength, 1, 1);
		if( HasParent() ) {
			connectors[0].UpdateVisuals();
			connectors[1].UpdateVisuals();
		}
	}

	/// <summary>
	/// The cheap failures are checked first; the overlap rules then depend on whether the editor is
	/// dragging a connector.
	/// </summary>
	public override bool IsValid(){
		if( touchingEditorLimit ) {
			return false;
		}
		
		if( partWasDestroyed ) {
			return false;
		}

		if( !HasParent() ) {
			return false;
		}

		if( Length() < MinLength){
			return false;
		}

		if( vehicle.editor.grabbedPart is Connector ) {
			bool lGrabbedPartOverlapping = false;
			// First finds out whether the dragged connector itself is among this bar's overlaps.
			foreach( BaseVehiclePart lPart in touchesOverlapping) {
				if( lPart == vehicle.editor.grabbedPart ) {
					lGrabbedPartOverlapping = true;
					break;
				}
			}
			
			if( lGrabbedPartOverlapping ) {
				// Every other overlapping part must match one of the exemptions below; the first
				// that matches none makes the bar invalid.
				foreach( BaseVehiclePart lPart in touchesOverlapping) {
					if( lPart == null ) {
						continue;
					} else if( lPart is Wheel ) {
						continue;
					} else if( lPart == vehicle.editor.grabbedPart ) {	// safety
						continue;
					} else if( IsChildOf(lPart) ) {
						continue;
					} else if( lPart is ChassisPart ) {
						ChassisPart lChassisPart = lPart as ChassisPart;
						if( lPart.IsChildOf(vehicle.editor.grabbedPart) ) {
							// If this Chassis is a child of the grabbed part but a connector was overlapped with another grab-child, it's not a valid connection.
							// i.e. this one is a direct child to the grabbedPart, we're overlapped with another child of the grabbedPart, but this part isn't directly a child of the other part and isn't overlapping with it.
							if ( ( connectors[0].HasInOverlaps(lChassisPart) && connectors[0].GetPoint(0) != vehicle.editor.grabbedPart.GetPoint(0) )
								|| ( connectors[1].HasInOverlaps(lChassisPart) && connectors[1].GetPoint(0) != vehicle.editor.grabbedPart.GetPoint(0) ) ) {
								return false;
							}
							continue;
						} else if( lChassisPart.HasCommonConnector(this) ) {
							continue;
						} else if( lChassisPart.Length() < MinLength ) {
							continue;
						}
					}
					// A rotating joint that is the parent of one of this bar's connectors is
					// allowed.
					if( lPart is RotatingJointConnector ) {
						if( connectors[0].IsChildOf(lPart) || connectors[1].IsChildOf(lPart) ) {
							continue;
						}
					}
					// When the dragged connector is one of this bar's own ends, any remaining
					// overlap is tolerated.
					if( vehicle.editor.grabbedPart == connectors[0] || vehicle.editor.grabbedPart == connectors[1] ) {
						continue;
					}
					return false;
				}
			} else {
				// if "the only collider is the grab part"...
				if( touchesOverlapping.Count == 1 && touchesOverlapping[0] == vehicle.editor.grabbedPart ) {
					// if "this is a child of grab-part"...
					if( IsChildOf(vehicle.editor.grabbedPart) ) {
						return true;
					}
					// else, "this is not a child of grab-part, but it's not valid: let's detach it". We do so in CanReleasePart().
					// Note: doesn't work fully, as it's done AFTER updating movement in Connector, leading to the chassis -looking- valid, while it's not really.
					// It'll become invalid at a second frame. It's not visually perfect, but a solution would require detaching the connector to the grabbedPart. It seems difficult.
					else if( !vehicle.editor.grabbedPart.IsValid() ) {
						return true;
					}
				}
				// if at least one of these things are true:
				// - grabbed part is touching somehow already
				// - another part is touching this chassis
				if( touchesOverlapping.Count > 0 ) {
					// Here each non-null overlap has to pass CanOverlapPart.
					foreach( BaseVehiclePart lPart in touchesOverlapping ) {
						if( lPart  != null && !CanOverlapPart(lPart) ) {
							return false;
						}
					}
				}
			}
		} else {
			// No connector is dragged, so every non-null overlap must pass CanOverlapPart.
			foreach( BaseVehiclePart lPart in touchesOverlapping ) {
				if( lPart != null && !CanOverlapPart(lPart) ) {
					return false;
				}
			}
		}
		
		return true;
	}

	/// <summary>
	/// Returns this bar's end that the other bar does not share. For this (A,B) and other (B,C),
	/// the third test matches and gives A. Two bars on the same pair, or on no common connector,
	/// give null.
	/// </summary>
	public Connector GetNonCommonConnector( ChassisPart in_other ) {
		if( in_other == null ) {
			return null;
		}
		
		if( in_other.connectors[0] == connectors[0] && in_other.connectors[1] != connectors[1] ) {
			return connectors[1];
		} else if( in_other.connectors[1] == connectors[1] && in_other.connectors[0] != connectors[0] ) {
			return connectors[0];
		} else if( in_other.connectors[0] == connectors[1] && in_other.connectors[1] != connectors[0] ) {
			return connectors[0];
		} else if( in_other.connectors[1] == connectors[0] && in_other.connectors[0] != connectors[1] ) {
			return connectors[1];
		}
		
		return null;
	}

	/// <summary>
	/// True when any end of one bar equals any end of the other; a part that is not a chassis gives
	/// false.
	/// </summary>
	public bool HasCommonConnector( BaseVehiclePart in_otherPart ) {
		ChassisPart lOtherChassis = in_otherPart as ChassisPart;
		if( lOtherChassis == null ) {
			return false;
		} else {
			
			return
				( lOtherChassis.connectors[0] == connectors[0] )
					||
					( lOtherChassis.connectors[0] == connectors[1] )
					||
					( lOtherChassis.connectors[1] == connectors[0] )
					||
					( lOtherChassis.connectors[1] == connectors[1] );
		}
	}

	/// <summary>
	/// Projects the position onto the bar from points[0] and clamps the result to the segment; the
	/// point index is always 0. For points (0,0),(4,0) and a position of (1,3), the projection is
	/// 1, the ratio is 0.25 and the result is (1,0).
	/// </summary>
	public override Vector2 GetClosestPointTo(Vector2 in_position, out int out_pointIndex, out float out_ratio ) {
		Vector2 lToPoint = in_position - points[0];
		float lProjected = Vector2.Dot(lToPoint, Direction());		// dot(a,b) = positive if parallel, negative if opposite. Gives the length of the projection of b onto a.
		Vector2 lProjectedVect = lProjected * Direction();
		
		if( lProjected < 0) {
			out_pointIndex = 0;
			out_ratio = 0;
			return points[0];
		}
		
		// From the path's P0 !
		if( lProjectedVect.magnitude > Length() ) {
			out_pointIndex = 0;
			out_ratio = 1;
			return points[1];
		}
		
		// Distance to travel after checking if we're not going backwards
		out_pointIndex = 0;
		
		float lP1P0Mag = (points[1]-points[0]).magnitude;
		// Guards the division for a zero-length bar.
		out_ratio = ( lP1P0Mag > 0 ) ? lProjected / lP1P0Mag : 0;
		
		return points[0] + lProjectedVect;
	}

	public override float GetDistanceToPoint( Vector2 in_position ) {
		int lOutPointIndex = 0;
		float lOutRatio = 0;
		Vector2 lClosestPoint = GetClosestPointTo(in_position, out lOutPointIndex, out lOutRatio);

		// This is the distance to the clamped closest point, so beyond either end it is the
		// distance to that endpoint.
		return (in_position - lClosestPoint).magnitude;
	}

	public override int GetPointsCount () {
		return 2;
	}

	public override List<Vector2> GetSelectionPoints(){
		List<Vector2> lPoints = new List<Vector2>();
		lPoints.Add( P1 );
		lPoints.Add( P2 );
		return lPoints;
	}

	/// <summary>
	/// Only resnaps the endpoints to the connectors; the bar never moves by itself while grabbed.
	/// </summary>
	public override bool OffsetFromGrab ( Vector3 in_offset ) {

		SetPoint(0, connectors[0].GetPoint(0));
		SetPoint(1, connectors[1].GetPoint(0));
		UpdateTransformFromPoints();

		return false;
	}

	/// <summary>
	/// Returns false without moving the bar.
	/// </summary>
	public override bool MoveFromGrab ( Vector3 in_newPosition ) {
		return false;
	}

	/// <summary>
	/// When one connector moves, only its endpoint moves. Each child's ratio is then rebuilt so it
	/// keeps its world distance from the stationary end, measured from end 0 either way: with
	/// length 4, end 1 fixed and a child 1 away from it, the ratio becomes 0.75.
	/// </summary>
	public override void MoveFromConnectedPart( Vector3 in_newPosition, BaseVehiclePart in_sourcePart ){
		if( !HasParent() ) {
			return;
		}
		
		if( in_sourcePart is Connector ) {
			// Starts tracking overlaps once a connector starts moving the bar.
			AddOverlapCollisionHelper();

			if( in_sourcePart == connectors[0] ) {
				SetPoint(0, new Vector2( in_newPosition.x, in_newPosition.y));
			} else if( in_sourcePart == connectors[1] ) {
				SetPoint(1, new Vector2( in_newPosition.x, in_newPosition.y));
			} else {
				// A connector that is not one of this bar's ends changes nothing.
				return;
			}

			int lFixedConnectorIndex 	= in_sourcePart == connectors[0] ? 1 : 0;
			Vector2 lFixedConnectorPoint 	= connectors[lFixedConnectorIndex].GetPoint(0);

			float lLength 				= Length();

			foreach( BaseVehiclePart lPart in childParts ) {
				if( lLength > 0 ) {
					float lMag = ( lPart.parentConnection.currentWorldPosition2D - lFixedConnectorPoint).magnitude;
					if( lFixedConnectorIndex == 0 ) {
						lPart.parentConnection.parentPointDistanceRatio = lMag / lLength;
					} else {
						lPart.parentConnection.parentPointDistanceRatio = ( lLength - lMag ) / lLength;
					}
				} else {
					// A zero-length bar puts every child at ratio 0.
					lPart.parentConnection.parentPointDistanceRatio = 0;
				}
			}

			PropagateMoveToChildren(in_newPosition);
		}
	}


	/// <summary>
	/// Checks other chassis bars first, then rotating joints; a connector that is not this bar's
	/// parent is refused, and anything else is left to the base rule.
	/// </summary>
	public override bool CanOverlapPart(BaseVehiclePart in_otherPart){
		ChassisPart lChass = in_otherPart as ChassisPart;
		if( lChass != null ) {
			if( in_otherPart.partWasDestroyed ) {
				return true;
			} else if( HasCommonConnector(lChass) ) {
				// Sharing a connector while a connector is dragged is allowed, unless the
				// non-common end overlaps the other bar at a spot other than the dragged
				// connector's position.
				if( vehicle.editor.grabbedPart != null && vehicle.editor.grabbedPart is Connector ) {
					Connector lNonCommon = GetNonCommonConnector(in_otherPart as ChassisPart);
					// If this part's other connector (the non-common one) is linked to the other part, if it's not at the same position as the grabbed part (important check) we overlap.
					if( lNonCommon == null || !lNonCommon.HasInOverlaps(in_otherPart) || lNonCommon.GetPoint(0) == vehicle.editor.grabbedPart.GetPoint(0) ) {
						return true;
					} else {
						return false;
					}
				} else {
					return true;
				}
			} else if( lChass.Length() < MinLength ) {
				return true;
			}
		}

		if( in_otherPart is RotatingJointConnector ) {
			if( in_otherPart.partWasDestroyed ) {
				return true;
			} else if( connectors[0].IsChildOf(in_otherPart) || connectors[1].IsChildOf(in_otherPart) ) {
				// touchesOverlappingCounts is indexed in parallel with touchesOverlapping; a
				// parent joint is tolerated only while it is touching through exactly one contact.
				int lIndex = touchesOverlapping.IndexOf(in_otherPart);
				if( lIndex >= 0 && touchesOverlappingCounts[lIndex] == 1 ) {
					return true;
				}
			}
		}

		if( in_otherPart is Connector && this.IsChildOf(in_otherPart) == false) {
			return false;
		}

		return base.CanOverlapPart(in_otherPart);
	}

	/// <summary>
	/// Stores both connector ids under the prefix with "_connector0" and "_connector1"; both
	/// connectors must be set.
	/// </summary>
	public override void SaveProperties (VehicleData in_data, string in_prefix){
		base.SaveProperties( in_data, in_prefix );

		in_data.SetInt( in_prefix + "_connector0"	, connectors[0].partId );
		in_data.SetInt( in_prefix + "_connector1"	, connectors[1].partId );
	}
	
	public override void LoadProperties (VehicleData in_data, string in_prefix){
		// Both slots are cleared before the base load; the connectors are resolved later from the
		// stored ids.
		connectors[0] 			= null;
		connectors[1] 			= null;

		base.LoadProperties( in_data, in_prefix );

		connectorIds = new int[2];
		connectorIds[0] = in_data.GetInt( in_prefix + "_connector0", -1 );
		connectorIds[1] = in_data.GetInt( in_prefix + "_connector1", -1 );
		// A missing id reads as -1, and either one missing drops both, so no reconnection is
		// tried.
		if( connectorIds[0] == -1 ||  connectorIds[1] == -1 ) {
			Debug.LogError("Found a chassis part without 2 connector Ids. We'll have a dangling chassis!");
			connectorIds = null;
		}

		// The endpoints are rebuilt from the loaded transform, because no connectors are attached
		// yet.
		UpdatePointsFromTransform();
	}

	/// <summary>
	/// Reads the same two keys for the level, with -1 as the default.
	/// </summary>
	public override void ReadPropertiesFromPlayerPrefs ( VehicleData in_data, string in_levelName, string in_prefix ) {
		base.ReadPropertiesFromPlayerPrefs( in_data, in_levelName, in_prefix );

		in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_connector0"	, -1);
		in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_connector1"	, -1);
	}

	/// <summary>
	/// Both ids must resolve to Connector parts through vehicle.FindPartWithId; otherwise the bar
	/// stays detached.
	/// </summary>
	public override void ReestablishParenting (){
		base.ReestablishParenting();
		if( connectorIds != null ) {
			Connector[] lNewParentConnectors = new Connector[2];
			lNewParentConnectors[0] = vehicle.FindPartWithId( connectorIds[0] ) as Connector;
			lNewParentConnectors[1] = vehicle.FindPartWithId( connectorIds[1] ) as Connector;
			
			if( lNewParentConnectors[0] == null || lNewParentConnectors[1] == null ){
				Debug.LogError("Oh crap, we had a chassis with 2 connectors when saving but no matching parts were found!");
			} else {
				AssignConnectors(lNewParentConnectors[0], lNewParentConnectors[1]);
			}
		}
	}

	/// <summary>
	/// Outside the editor and the menus, the cached points follow the connectors' transforms each
	/// frame; the transform itself is not rebuilt here.
	/// </summary>
	protected void Update(){
		if( GameManager.Instance.gameStatus != GameStatus.Editor && GameManager.Instance.gameStatus != GameStatus.Menus ) {
			points[0] 	= connectors[0].transform.position;
			points[1] 	= connectors[1].transform.position;
		}
	}

	public override void InitializeForSimulation(){
		base.InitializeForSimulation();

		// Re-derives the endpoints from the transform before the simulation starts.
		UpdatePointsFromTransform();
	}

	public override bool HasParent () {
		return connectors[0] != null && !connectors[0].partWasDestroyed && connectors[1] != null  && !connectors[1].partWasDestroyed;
    }

	/// <summary>
	/// Only the two connectors count as parents, whether or not they were destroyed.
	/// </summary>
	public override bool IsChildOf (BaseVehiclePart in_parent) {
		return in_parent == connectors[0] || in_parent == connectors[1];
	}

	public void DisconnectAndSettleChildren(  ) {
		// Walks the list backwards, which keeps the indices valid if disconnecting removes the
		// child from childParts.
		for( int i = childParts.Count - 1; i >= 0; i-- ){
			BaseVehiclePart lChildPart = childParts[i];
			lChildPart.StartSettling();
			lChildPart.DisconnectFromParent(this);
		}
	}

	/// <summary>
	/// Only the matching slot is detached and cleared; any other part is ignored.
	/// </summary>
	public override void DisconnectFromParent( BaseVehiclePart in_parentToRemove ) {
		if( in_parentToRemove != null ) {
			if( in_parentToRemove == connectors[0] ){
				connectors[0].DisconnectChild(this);
				connectors[0] = null;
			} else if( in_parentToRemove == connectors[1] ) {
				connectors[1].DisconnectChild(this);
				connectors[1] = null;
			}
		}
	}

	/// <summary>
	/// Children come first, then whichever connectors are set.
	/// </summary>
	public override List<BaseVehiclePart> GetAllAttachedParts() {
		List<BaseVehiclePart> lOutAttachments = new List<BaseVehiclePart>();

		foreach( BaseVehiclePart lPart in childParts ) {
			lOutAttachments.Add(lPart);
		}

		if( connectors[0] != null ) {
			lOutAttachments.Add(connectors[0]);
		}
		
		if( connectors[1] != null ) {
			lOutAttachments.Add(connectors[1]);
		}

		return lOutAttachments;
	}

	/// <summary>
	/// Unlike GetAllAttachedParts, a child is included only if it is a rigid attachment; the set
	/// connectors are always added.
	/// </summary>
	public override List<BaseVehiclePart> GetRigidAttachments() {
		List<BaseVehiclePart> lOutAttachments = new List<BaseVehiclePart>();

		foreach( BaseVehiclePart lPart in childParts ) {
			if( lPart.IsRigidAttachment(false) ) {
				lOutAttachments.Add(lPart);
			}
		}
		
		if( connectors[0] != null ) {
			lOutAttachments.Add(connectors[0]);
		}
		
		if( connectors[1] != null ) {
			lOutAttachments.Add(connectors[1]);
		}

		return lOutAttachments;
	}

	/// <summary>
	/// On the last countdown frame, both connector moves are replayed so the endpoints and child
	/// ratios settle on the connectors' final positions.
	/// </summary>
	public override void Settle() {

		if( settleFrames > 0 ) {
			if( settleFrames == 1 && HasParent() ) {
				MoveFromConnectedPart(connectors[0].GetPoint(0), connectors[0]);
				MoveFromConnectedPart(connectors[1].GetPoint(0), connectors[1]);
			}
			settleFrames--;
		}
	}

	/// <summary>
	/// Created only once, and only after Awake has found the collider; the box spans the bar's
	/// length and is 0.17 thick.
	/// </summary>
	public override void AddOverlapCollisionHelper(List<Collider> in_collidersToIgnore = null){
		if( overlapCollisionHelper == null && myBoxCollider != null ) {
			overlapCollisionHelper = CreateCollisionHelper(OnOverlapEnter, null, OnOverlapExit, in_collidersToIgnore);
			CreateBoxCollisionHelper( overlapCollisionHelper, myBoxCollider );

			Vector3 lHelperSize = new Vector3(Length(), 0.17f, 1f);
			overlapCollisionHelper.UpdateBoxSize(lHelperSize);
		}
	}

	/// <summary>
	/// Puts this bar into a foreign connector's overlap list and makes sure the other part tracks
	/// overlaps too, so both sides see the contact.
	/// </summary>
	public override void OnOverlapEnter (Collider in_other) {
		BaseVehiclePart lPart = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>(in_other.transform);
		
		if( lPart != null ){
			if( lPart is Connector && this.IsChildOf(lPart) == false) {
				lPart.AddToOverlaps(this);
			}
			lPart.AddOverlapCollisionHelper();
		}
		
		base.OnOverlapEnter(in_other);
	}
	
	/// <summary>
	/// The mirror of OnOverlapEnter, but it removes this bar from any connector, parent or not.
	/// </summary>
	public override void OnOverlapExit (Collider in_other) {
		BaseVehiclePart lPart = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>(in_other.transform);
		
		if( lPart != null && lPart is Connector) {
			lPart.RemoveFromOverlaps(this);
		}
		
		base.OnOverlapExit(in_other);
	}

	/// <summary>
	/// True when both ends are shared in either order: (A,B) against (B,A) counts two.
	/// </summary>
	public bool SharesSameConnectors( BaseVehiclePart in_otherPart) {
		ChassisPart lChass = in_otherPart as ChassisPart;
		if( lChass == null ) {
			return false;
		} else {
			int lNumSharedConnectors = 0;
			if( connectors[0] == lChass.connectors[0] || connectors[0] == lChass.connectors[1] ) {
				lNumSharedConnectors++;
			}
			if( connectors[1] == lChass.connectors[0] || connectors[1] == lChass.connectors[1] ) {
				lNumSharedConnectors++;
			}
			return ( lNumSharedConnectors == 2 );
		}
	}

	/// <summary>
	/// Runs only on a valid bar. At most one other valid bar on the same two connectors is removed
	/// per call; its children start settling and are detached before it is destroyed. Returns
	/// whether a bar was removed.
	/// </summary>
	public bool MergeOrSplitWithOverlappingChassis() {
		if( !IsValid() ) {
			return false;
		}

		bool lRet = false;
		ChassisPart lPartToDelete	= null;

		foreach( ChassisPart lPart in vehicle.parts[ typeof( ChassisPart ) ]) {
			if( lPart == this || lPart == null || !lPart.IsValid() ) {
				continue;
			} else if( SharesSameConnectors(lPart) ) {
				lPartToDelete = lPart;
				break;
			}
		}

		if( lPartToDelete != null ) {
			lRet = true;

			lPartToDelete.DisconnectAndSettleChildren();
			lPartToDelete.DestroyPart();

		}

		return lRet;
	}

	public override void OnParentReleased () {
		// Removes duplicate bars before the base release handling runs.
		MergeOrSplitWithOverlappingChassis();
		
		base.OnParentReleased();
	}

	public override bool ShouldShowValidColor(){
		// Special exception for the element of the road bike (for example) that might go below MinLength. It needs to stay valid if it was valid.
		if( vehicle.editor.grabbedPart != null )
		{
			// Keeps the valid colour while a grabbed parent drags the bar below MinLength.
			if ( IsChildOf(vehicle.editor.grabbedPart) && Length() < MinLength ) {
				return true;
			}
		}
		return IsValid();
	}
}
