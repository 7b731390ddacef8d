using System.Collections.Generic;
using UnityEngine;

public class Connector : BaseVehiclePart
{
	float lastSnapSoundTime;
	BaseVehiclePart previousSnappedToPart = null;
	BaseVehiclePart snappedToPart = null;
	/// <summary>
	/// True by default, so snapping only moves things. LoadProperties and OnPartReleased set it to
	/// false for the duration of the call, which lets snapping split chassis, merge connectors and
	/// destroy parts.
	/// </summary>
	bool visualUpdateOnly = true;

	public override string GetCategoryName()
	{
		return "Connectors";
	}

	public override bool IsValid()
	{
		if(touchingEditorLimit == true)
		{
			return false;
		}
		if(partWasDestroyed == true)
		{
			return false;
		}
		// Check for grabbed part, want to ignore check if we grab connector with no children (i.e. break connector off)
		if(vehicle.editor.grabbedPart == this && vehicle.editor.deletingInvalidParts == false)
		{
			return true;
		}
		
		// Check for children, must have a valid chassis child!
		if(HasValidChild() == false)
		{
			return false;
		}
		
		// Is valid!
		return true;
	}

	public bool HasInOverlaps(BaseVehiclePart in_part)
	{
		foreach(var part in touchesOverlapping)
		{
			if(in_part == part)
				return true;
		}
		return false;
	}

	/// <summary>
	/// A valid child must be a ChassisPart that is itself valid; other child types never count.
	/// </summary>
	protected bool HasValidChild()
	{
		foreach(var child in childParts)
		{
			if(child is ChassisPart && child.IsValid())
			{
				return true;
			}
		}
		return false;
	}

	public void TransferAllParts(Connector in_connector)
	{
		// Walking backward keeps the indices correct if ExchangeParents removes the child from
		// this list.
		for(int i = childParts.Count - 1; i >= 0; --i)
		{
			childParts[i].ExchangeParents(this, in_connector);
		}
	}

	public override bool CanConnectToPart(BaseVehiclePart in_otherPart)
	{
		return in_otherPart is Connector || base.CanConnectToPart(in_otherPart) || in_otherPart is RotatingJointConnector;
	}

	public override void LoadProperties(VehicleData in_data, string in_prefix)
	{
		//set this to false if you want the connector to also handle physical changes:
		visualUpdateOnly = false;
		
		// If this throws, visualUpdateOnly is left false.
		base.LoadProperties(in_data, in_prefix);
		
		//set it back to true (default value):
		visualUpdateOnly = true;
	}

	protected override bool SnapToClosestValidPoint()
	{
		bool retVal = false;
		BaseVehiclePart closestPart = null;
		float closestDistanceSqrd = float.MaxValue;
		Vector2 snapPoint = new Vector2();
		bool isSnappingToConnector = false;
		bool hasRotationalJoint = false;
		
		var jointChildren = new List<BaseVehiclePart>();
		foreach(var child in childParts)
		{
			if(child is RotatingJointConnector)
			{
				hasRotationalJoint = true;
				jointChildren.Add(child);
			}
		}
		
		foreach(var overlap in touchesUnderLineDistance)
		{
			bool isValid = true;
			if(overlap.partWasDestroyed == true)
			{
				isValid = false;
			}

			// Don't snap connectors that create circular setups!
			if(overlap is Connector)
			{
				// Reject a connector whose subtree already contains our parent, or which sits
				// under us or our children. Either would create a parenting loop.
				if(HasParent())
				{
					if(parentConnection.parentPart.IsChildOf( overlap ))
					{
						isValid = false;
					}
				
					var otherChildren = overlap.GetChildParts();
					foreach(var child in otherChildren)
					{
						if(parentConnection.parentPart.IsChildOf(child))
						{
							isValid = false;
						}
					}
				}				
				
				if(overlap.HasParent())
				{
					if(overlap.parentConnection.parentPart.IsChildOf( this ))
					{
						isValid = false;
					}
					
					foreach(var child in childParts)
					{
						if(overlap.parentConnection.parentPart.IsChildOf(child))
						{
							isValid = false;
						}
					
						var otherChildren = overlap.GetChildParts();
						foreach(var otherChild in otherChildren)
						{
							if(overlap.parentConnection.parentPart.IsChildOf(otherChild))
							{
								isValid = false;
							}
						}
					}
				}
			}
			else if(overlap is RotatingJointConnector)
			{
				// A rotating joint that is this connector or one of its children is rejected.
				foreach(var child in childParts)
				{
					if(overlap.IsChildOf(child))
					{
						isValid = false;
						break;
					}
				}
				if(overlap.IsChildOf( this ))
				{
					isValid = false;
				}
			}
			else if(overlap is ChassisPart)
			{
				// A chassis hanging under one of our rotating joints is rejected for the same loop
				// reason.
				if(hasRotationalJoint == true)
				{
					foreach(RotatingJointConnector rotJoint in jointChildren)
					{
						var rotJointChildren = rotJoint.GetChildParts();
						foreach(var child in rotJointChildren)
						{
							if(overlap.IsChildOf(child))
							{
								isValid = false;
								break;
							}
						}
						if(isValid == false)
							break;
					}
				}
				// Only the physical pass rejects an invalid chassis; the visual pass snaps to it
				// anyway.
				if(this.visualUpdateOnly == false && overlap.IsValid() == false)
				{
					isValid = false;
				}
			}
			
			if(isValid == true)
			{
				// Get closest point from line that the overlap top snaps to and then check if that is the closest distance from this part.
				// Note: This is important because the overlapping part COULD have a different x position and we want to find the min distance where BOTH x positions
				//	     are the same (the same spot that the overlap part recorded when lifting out of the palette). 
				int retLine = 0;
				float retInterpValue = 0.0f;
				Vector2 overlapSnapPoint = overlap.GetClosestPointTo(this.GetPoint(0), out retLine, out retInterpValue);
				float distanceSqrd = (overlapSnapPoint - this.GetPoint(0)).sqrMagnitude;
				bool overlapIsConnector = overlap is Connector;
				
				// Squared values avoid a square root. For example, a lineAttachDistance of 0.5
				// accepts distances up to 0.25 squared.
				if(distanceSqrd <= lineAttachDistance*lineAttachDistance)
				{	
					//First we try to attach to the closest part unless we are already attached to a connector.
					//If we are already attached to a connector then we want to prefer the closest connector.
					//Finally, we don't want to snap to any non-connector parts if we are already snapped to a connector.
					if(distanceSqrd < closestDistanceSqrd || overlapIsConnector == true) 
					{
						if(isSnappingToConnector == false || overlapIsConnector == true)
						{
							// Once a connector has been chosen, only a strictly closer connector
							// replaces it. For example, with a chassis at 0.01 and a connector at
							// 0.04, the connector wins.
							if(isSnappingToConnector == true && distanceSqrd >= closestDistanceSqrd)
							{
								continue;
							}
							if(overlapIsConnector == true)
							{
								isSnappingToConnector = true;
							}
							closestPart = overlap;
							closestDistanceSqrd = distanceSqrd;
							snapPoint = overlapSnapPoint;
						}
					}
				}					
			}
		}
        
		// With nothing in range, the connector is detached.
		if (closestPart == null)
		{
			snappedToPart = null;			
			DisconnectFromParent(/* callingPart = */ null);
		}
		else
		{
			// update part magnetism
			snappedToPart = closestPart;
			
			retVal = true;
			
			// A joint that has children and is not our ancestor redirects the target to its first
			// child. Otherwise we parent directly to the joint's first point.
			if(closestPart is RotatingJointConnector)
			{
				var closestPartChildren = closestPart.GetChildParts();
				if(closestPartChildren.Count > 0 && IsChildOf(closestPart) == false)
				{
					closestPart = closestPartChildren[0];
				}
				else
				{
					SetPoint(0, closestPart.GetPoint(0));
					ConnectToParent(closestPart, 0, 0.0f, closestPart.GetPoint(0));
					snapPoint = closestPart.GetPoint(0);
				}
			}
			if(closestPart is RotatingJointConnector)
			{
				//don't do anything, leave the connector parented to the RotatingJointConnector
			}
			else if(closestPart is ChassisPart && closestPart.IsChildOf( this ) == false)
			{
				// Make sure we are not somehow childed to the chassis.
				// Kind of an odd scenario since the helper says we are on a valid, non-destroyed chassis.
				// However, we must be disconnected from the parent otherwise the chassis will not interpolate
				//	correctly due to the parent adjusting position after the chassis set the transform.position from interpolation.
				DisconnectFromParent(/* callingPart = */ null);
				SetPoint(0, snapPoint);
				
				if(this.visualUpdateOnly == false)
				{
					//split chassis and add connector:
					////NOTE: the connector itself gets transformed inside VehicleData.NewObject()
					//////effectively, the connector is moved out of chassisPart1 into chassisPart2
					/////which will create MORE logic inside NewObject (to make sure no null pointer refs crop up)
					ChassisPart chassisPart1 = closestPart as ChassisPart;
					ChassisPart chassisPart2 = (ChassisPart)VehicleData.NewObject(vehicle, "Chassis", "Chassis", 0, snapPoint, Quaternion.identity);
					chassisPart2.StartSettling();
					chassisPart1.StartSettling();
					//this disconnects all of the children since epsilon is needed to ensure floating point error mistakes
					//are avoided:
					chassisPart1.DisconnectAndSettleChildren();
					
					//connect all chassis and remove from here:
					////we want chassisPart1 to be connectors[0] to this connector
					////the ordering matters, because the chassis uses connectors[0]
					////for an origin point...
					chassisPart2.AssignConnectors(this, chassisPart1.connectors[1]);
					chassisPart1.AssignConnectors(this, chassisPart1.connectors[0]);
				}
			}
			else if(closestPart is Connector && closestPart != this)
			{
				Connector otherConnector = (Connector)closestPart;
				// Detach first, so we can take over the other connector's parent without keeping
				// our own.
				DisconnectFromParent(null);
				SetPoint(0, snapPoint);
				
				if(this.visualUpdateOnly == false)
				{
					//merge all other connectors into this:
					otherConnector.TransferAllParts(this);
				}
					
				//if this is valid, stay connected where closestPart was connected:
				if(closestPart.HasParent())
				{
					// Uses a copy of the connection info, taken from the part whose children were
					// just moved here.
					ConnectToParent(closestPart.GetConnectionInfoCopy().parentPart, 0, 0.0f, snapPoint);
				}
				
				if(this.visualUpdateOnly == false)
				{
					//if closestPart isn't valid, kill him
					if(closestPart.IsValid()==false)
					{
						closestPart.DestroyPart();
					}
				}
			}
		}
			
		// Do snapping if found
		if(retVal == true)
		{
			// Children follow only when a snap target was found.
			PropagateMoveToChildren(snapPoint);
		}

		return retVal;
	}

	public override void UpdateVisuals()
	{
		Renderer[] renderers = GetComponentsInChildren<Renderer>();
		foreach (Renderer renderer in renderers)
		{
			// Shown when no vehicle is set, or when the vehicle asks for debug visuals.
			renderer.enabled = vehicle == null || vehicle.useDebugVisuals;
		}
	}

	public override void SetRender(bool in_render)
	{
		UpdateVisuals();
		
		//don't hide the whole game object, because the connector needs its position checking,
		//which it won't do if the game object is disabled.
	}

	// Need to override the part release and removal of overlaps when we have grabbed a chassis piece
	// so that connectors are colliding with the new chassis piece split with the grabbed part and don't get detached.
	public override bool MoveFromGrab(Vector3 in_newPosition)
	{
		snappedToPart = null;
		
		bool initialChassisLengthCheck = false;
		// Assumes a single child is a ChassisPart; any other type throws here. The check is
		// repeated after the move to detect crossing MinLength.
		if(childParts.Count == 1 && ((ChassisPart)childParts[0]).Length() <= ChassisPart.MinLength)
		{
			initialChassisLengthCheck = true;
		}
		
		bool retVal = base.MoveFromGrab(in_newPosition);

		if(retVal == true)
		{
			// snap to the closest available anchor
			SnapToClosestValidPoint();
		}

		bool postChassisLengthCheck = false;
		
		bool playSnapSound = false;
		if(childParts.Count == 1 && ((ChassisPart)childParts[0]).Length() <= ChassisPart.MinLength)
		{
			postChassisLengthCheck = true;
		}
		// Crossing the minimum length in either direction plays draw or erase instead of the snap
		// sounds.
		if(initialChassisLengthCheck == true || postChassisLengthCheck == true)
		{
			if(initialChassisLengthCheck == true && postChassisLengthCheck == false)
			{
				vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_DRAW_BEGIN, true);
			}
			else if(initialChassisLengthCheck == false && postChassisLengthCheck == true)
			{
				vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_ERASE_OBJECT, true);
			}
			
			previousSnappedToPart = snappedToPart;
		}
		else if(postChassisLengthCheck == false)
		{
			if(vehicle.editor.grabbedPart != null && vehicle.editor.grabbedPart == this)
			{
				if(previousSnappedToPart == null && snappedToPart != null)
				{
					playSnapSound = true;
				}
				else if(previousSnappedToPart != null && snappedToPart == null)
				{
					vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_CHASSIS_UNSNAP, true);
				}
				else if(previousSnappedToPart != null && snappedToPart != null && previousSnappedToPart != snappedToPart)
				{
					playSnapSound = true;
				}
			}
			else
			{
				// When not grabbed, a snap sounds only on a change between two parts that are not
				// in each other's subtree.
				if(snappedToPart != null && previousSnappedToPart != null && snappedToPart != previousSnappedToPart &&
				   previousSnappedToPart.IsChildOf(snappedToPart) == false && snappedToPart.IsChildOf(previousSnappedToPart) == false)
				{
					playSnapSound = true;				
				}
			}
		}
		
		// Rate-limited in real time, so the limit holds whatever the time scale.
		if(playSnapSound == true && Time.realtimeSinceStartup - lastSnapSoundTime >= vehicle.editor.minimumTimeForChassisSnapSound)
		{
			vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_CHASSIS_SNAP, true);
			lastSnapSoundTime = Time.realtimeSinceStartup;
		}
		
		previousSnappedToPart = snappedToPart;
		
		return retVal;
	}

	public override bool OffsetFromGrab(Vector3 in_offset)
	{
		// Only this transform moves. The call always reports false.
		this.myTransform.position += in_offset;

		if(HasParent())
		{
			// Need to update to the current 2D position as the part only stays at the exact position on grab and not for each frame update.
			parentConnection.currentWorldPosition2D = parentConnection.parentPart.GetPointAtRatio(parentConnection.parentPointIndex, parentConnection.parentPointDistanceRatio);
		}

		foreach(var child in childParts)
		{
			if(child is ChassisPart)
			{
				// A zero offset makes chassis children refresh against the connector's new
				// position.
				child.OffsetFromGrab(Vector2.zero);
			}
		}

		return false;
	}

	public override void AddOverlapCollisionHelper(List<Collider> in_collidersToIgnore = null)
	{
		// Do nothing here, need to update position when grabbing.
	}

	public override void StartSettling()
	{
		// Skip chassis settling from this call because we want to be able to collide against chassis to know where the chassis are for snapping logic.
	}
	
	public int GetChassisChildrenCount()
	{
		int retInt = 0;
		foreach(var child in childParts)
		{
			// An exact type match, so subclasses of ChassisPart are not counted, unlike the `is`
			// test in HasValidChild.
			if(child.GetType() == typeof(ChassisPart))
			{
				retInt++;
			}
		}
		return retInt;
	}

	public override void OnPartReleased()
	{
		// The physical snap runs only with a valid chassis child; otherwise release goes straight
		// to the base behaviour.
		if(HasValidChild())
		{
			visualUpdateOnly = false;
			
			SnapToClosestValidPoint();
			
			visualUpdateOnly = true;
		}
		
		base.OnPartReleased();
	}
}
