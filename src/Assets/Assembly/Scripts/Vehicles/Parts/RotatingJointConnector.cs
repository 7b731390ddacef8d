/*
 * A hinge part that hangs by its pivot from a chassis or connector and offers one world point, the
 * centre of its capsule collider, for its children. In the editor, MoveFromGrab turns the part,
 * PropagateMoveToChildren drags every child to the hinge point, SnapToClosestValidPoint picks the
 * parent and IsValid judges placement from the base part's overlap lists. In simulation,
 * SetupPhysics joins the parent and the first child through joints, and
 * vehicle.useNativeBox2DPhysics chooses both the joint type and the result of IsRigidAttachment.
 */
using UnityEngine;
using System.Collections.Generic;
using Minority;
public class RotatingJointConnector : BaseVehiclePart
{
	public B2DBoxShape b2dBoxShape;
	public B2DCircleShape b2dCircleShape;
	public B2DRevoluteJoint b2dRevoluteJoint;
	public B2DBoxShape b2dParentChassisBoxShape;
	public override string GetCategoryName()
	{
		return "Hinge";		
	}
	/// <summary>
	/// Accepts only chassis parts and connectors, and refuses one that IsChildOf places under this
	/// hinge or under any of its direct children, so a subtree cannot become its own parent.
	/// </summary>
	public override bool CanConnectToPart( BaseVehiclePart in_otherPart )
	{
		if( !( in_otherPart is ChassisPart ) && !( in_otherPart is Connector ) )
			return false;
		if( in_otherPart.IsChildOf( this ) )
			return false;
		foreach( BaseVehiclePart childPart in childParts )
		{
			if( in_otherPart.IsChildOf( childPart ) )
				return false;
		}
		return true;
	}
	
	public override void InitializeForSimulation()
	{
		base.InitializeForSimulation();
		collider.enabled = false;
	}
	
	/// <summary>
	/// The index and the flag are ignored, since the hinge has only one point: the capsule centre,
	/// put in world space by adding its transformed offset to the position. The cast fails for any
	/// other collider type.
	/// </summary>
	public override Vector2 GetPoint( int in_index, bool in_instantaneous = false )
	{
		return Util.Vector2( myTransform.position + ( myTransform.localToWorldMatrix.MultiplyVector( ( ( CapsuleCollider )collider ).center ) ) );
	}
	
	public override Vector2 GetPointAtRatio( int in_index, float in_ratio, bool in_instantaneous = false )
	{
		return GetPoint( 0, in_instantaneous );
	}
	
	public override Vector2 GetPartCenter()
	{
		return ( GetPoint( 0 ) + Util.Vector2( myTransform.position ) ) * 0.5f;
	}
	
	public override Vector2 GetClosestPointTo( Vector2 in_position, out int out_pointIndex, out float out_ratio )
	{
		out_pointIndex = 0;
		out_ratio = 0;
		return GetPoint( 0 );
	}

	public override bool IsValid()
	{
		if( touchingEditorLimit ) return false;
		if( partWasDestroyed ) return false;
		if( !HasParent() ) return false;
		if( !HasValidParentRatio() ) return false;

		// A hinge being dragged is valid whatever it overlaps. So is one whose only overlap is the
		// grabbed part, when that part is itself invalid.
		if( vehicle.editor.grabbedPart != null && vehicle.editor.grabbedPart == this ) return true;
		if( touchesOverlapping.Count == 1 && touchesOverlapping[ 0 ] == vehicle.editor.grabbedPart && !vehicle.editor.grabbedPart.IsValid() ) return true;
		
		// These overlaps are forgiven: null or destroyed parts, wheels, and parts below this
		// hinge. A chassis is forgiven when it is an ancestor, invalid, tied to our parent, or
		// holds a connector below this hinge. A connector is forgiven when it is an ancestor,
		// invalid, or above our parent. Any other overlap fails the check.
		foreach( BaseVehiclePart baseVehiclePart in touchesOverlapping )
		{
			if( baseVehiclePart == null ) continue;
			if( baseVehiclePart.partWasDestroyed ) continue;
			if( baseVehiclePart is Wheel ) continue;
			if( baseVehiclePart.IsChildOf( this ) ) continue;
			ChassisPart chassis = baseVehiclePart as ChassisPart;
			if( chassis != null )
			{
				if( IsChildOf( baseVehiclePart ) ||
				    !baseVehiclePart.IsValid() ||
				    ( HasParent() && ( baseVehiclePart.IsChildOf( parentConnection.parentPart ) || chassis.SharesSameConnectors( parentConnection.parentPart ) ) ) ||
				    ( baseVehiclePart.HasParent() && ( chassis.connectors[ 0 ].IsChildOf( this ) || chassis.connectors[ 1 ].IsChildOf( this ) ) ) )
					continue;
			}
			if( baseVehiclePart is Connector )
			{
				if( IsChildOf( baseVehiclePart ) ||
				    !baseVehiclePart.IsValid() ||
				    ( HasParent() && parentConnection.parentPart.IsChildOf( baseVehiclePart ) ) )
					continue;
			}
			return false;
		}
		
		foreach( int count in touchesOverlappingCounts )
		{
			if( count > 1 )
				return false;
		}
		
		if( parentConnection != null )
		{
			ChassisPart parent = parentConnection.parentPart as ChassisPart;
			if( parent != null && parent.Length() < ChassisPart.MinLength ) return false;
		}
			
		return true;
	}
	
	/// <summary>
	/// Picks the nearest candidate within lineAttachDistance of the pivot by squared distance, and
	/// on a tie a connector replaces the earlier pick. With lineAttachDistance 0.5 the limit is
	/// 0.25, so a chassis and a connector both 0.3 away (0.09) end with the connector as parent.
	/// </summary>
	protected override bool SnapToClosestValidPoint()
	{	
		// try to snap ourselves to the bodyline
		int bestVehicleBodyPointIndex = 0;
		float bestVehicleBodyPointRatio = 0;
		BaseVehiclePart parentPart = null;
		
		float closestDistance = float.MaxValue;
		Vector2 closestPoint = new Vector2();
		foreach( BaseVehiclePart baseVehiclePart in this.touchesUnderLineDistance )
		{
			if( baseVehiclePart.IsChildOf( this ) ) continue;
			if( baseVehiclePart.partWasDestroyed ) continue;

			// A candidate is refused if it lies under one of the children or above one of their
			// children, so the hinge cannot attach inside its own subtree.
			bool allow = true;
			foreach( BaseVehiclePart childPart in childParts )
			{
				if( baseVehiclePart.IsChildOf( childPart ) )
				{
					allow = false;
					break;
				}

				List<BaseVehiclePart> grandchildParts = childPart.GetChildParts();
				foreach( BaseVehiclePart grandchildPart in grandchildParts )
				{
					if( grandchildPart.IsChildOf( baseVehiclePart ) )
					{
						allow = false;
						break;
					}					
				}
			}
			
			if( allow )
			{
				int bodyPointIndex = 0;
				float bodyPointRatio = 0;
				Vector2 carBodyPoint = baseVehiclePart.GetClosestPointTo( Util.Vector2( myTransform.position ), out bodyPointIndex, out bodyPointRatio );
				float sqrDistance = ( carBodyPoint - Util.Vector2( myTransform.position ) ).sqrMagnitude;
				if( sqrDistance <= lineAttachDistance*lineAttachDistance )
				{
					if( sqrDistance < closestDistance || ( ( baseVehiclePart is Connector ) && sqrDistance == closestDistance ) )
					{
						parentPart = baseVehiclePart;
						bestVehicleBodyPointIndex = bodyPointIndex;
						bestVehicleBodyPointRatio = bodyPointRatio;
						closestDistance = sqrDistance;
						closestPoint = carBodyPoint;
					}
				}
			}
		}

			
		// On success the hinge point is moved onto the body line before connecting. With nothing
		// in reach, an existing parent link is dropped.
		if( parentPart != null )
		{
			SetPoint( 0, closestPoint );
			ConnectToParent( parentPart, bestVehicleBodyPointIndex, bestVehicleBodyPointRatio, closestPoint );			
			return true;
		}
		else if( HasParent() )
		{
			DisconnectFromParent();
		}
		
		return false;
	}
	
	/// <summary>
	/// Children are moved to the current hinge point, not to in_newPosition. If moving one changes
	/// the child count, i is reset to Count so the loop restarts at the new last child.
	/// </summary>
	protected override void PropagateMoveToChildren( Vector3 in_newPosition )
	{
		for( int i = childParts.Count - 1; i >= 0; i-- )
		{
			int cnt = childParts.Count;
			childParts[ i ].MoveFromConnectedPart( GetPoint( 0 ), this );
			if( cnt != childParts.Count )
				i = childParts.Count;
		} 
	}
	
	/// <summary>
	/// With a zero parent direction, the hinge faces along the line from the parent's point 0 to
	/// the grab position. With any other parent it rotates toward the grab position, and unparented
	/// it stands up. In the parented cases a zero vector falls back to the current pivot-to-point
	/// direction.
	/// </summary>
	public override bool MoveFromGrab( Vector3 in_newPosition )
	{
		bool isSnapped = base.MoveFromGrab( in_newPosition );
		if( HasParent() && GetParentDirection() == Vector2.zero )
		{
			var point = Util.Vector2( in_newPosition ) - parentConnection.parentPart.GetPoint( 0 );
			if( point == Vector2.zero )
				point = GetPoint( 0 ) - Util.Vector2( myTransform.position );
			OrientTowards( point );
		}
		else if( HasParent() )
		{
			Vector2 pointDirection = Util.Vector2( in_newPosition - myTransform.position );
			if( pointDirection == Vector2.zero )
				pointDirection = GetPoint( 0 ) - Util.Vector2( myTransform.position );
			RotateOnConnectedPart( pointDirection );
		}
		else
		{
			OrientTowards( Vector2.up );
		}

		PropagateMoveToChildren( GetPoint( 0 ) );		
		return isSnapped;
	}
	
	/// <summary>
	/// Rigid only under native Box2D and only when asked from the parent side, so
	/// GetRigidAttachments lists the parent only when that parent is rigid toward its child.
	/// </summary>
	public override bool IsRigidAttachment( bool in_forChild )
	{
		if( vehicle.useNativeBox2DPhysics && !in_forChild )
		{
			return true;
		}
		return false;
	}
	public override List<BaseVehiclePart> GetRigidAttachments()
	{
		List<BaseVehiclePart> attachedObjects = new List<BaseVehiclePart>();
		
		if( IsRigidAttachment( false ) && HasParent() && parentConnection.parentPart.IsRigidAttachment( true ) )
			attachedObjects.Add( parentConnection.parentPart );
		
		return attachedObjects;
	}
	
	/// <summary>
	/// Clears the old reference, then adds a revolute joint on the first child's body, linked to
	/// this hinge's body and anchored at the hinge point. No joint is made without children or when
	/// the child shares this body.
	/// </summary>
	private void B2DSetupRevoluteJoint()
	{
		b2dRevoluteJoint = null;

		if( childParts.Count == 0 ) return;
		Vector2 point = GetPoint( 0 );
		B2DBody childB2dBody = Util.GetComponentOrFindInParent<B2DBody>( childParts[ 0 ].transform );
		if( childB2dBody == assignedB2DBody ) return;
		
		b2dRevoluteJoint = childB2dBody.gameObject.AddComponent<B2DRevoluteJoint>();
		b2dRevoluteJoint.other = assignedB2DBody;
		b2dRevoluteJoint.anchor = point;
		b2dRevoluteJoint.Start();
	}
	
	public override void SetupPhysics()
	{
		base.SetupPhysics();

		if( vehicle.useNativeBox2DPhysics )
		{
			B2DSetupRevoluteJoint();
		}
		else
		{
			// The first joint welds this body to the parent's body with every axis locked. The
			// second lets the first child's body turn only about the joint's z axis around the
			// hinge point, and it is skipped in the same cases as on the Box2D path.
			Rigidbody parentRigidbody = Util.GetComponentOrFindInParent<Rigidbody>( parentConnection.parentPart.transform );
			ConfigurableJoint joint = parentRigidbody.gameObject.AddComponent<ConfigurableJoint>();
			joint.connectedBody = assignedRigidbody;
			joint.anchor = transform.position - parentRigidbody.transform.position;
			joint.axis = new Vector3( 0, 0, 1 );
			joint.secondaryAxis = ( Util.Vector3( GetPoint( 0 ) ) - transform.position ).normalized;
			joint.xMotion = ConfigurableJointMotion.Locked;
			joint.yMotion = ConfigurableJointMotion.Locked;
			joint.zMotion = ConfigurableJointMotion.Locked;
			joint.angularXMotion = ConfigurableJointMotion.Locked;
			joint.angularYMotion = ConfigurableJointMotion.Locked;
			joint.angularZMotion = ConfigurableJointMotion.Locked;

			if( childParts.Count == 0 ) return;
			Rigidbody childRigidbody = Util.GetComponentOrFindInParent<Rigidbody>( childParts[ 0 ].transform );
			if( childRigidbody == assignedRigidbody ) return;

			joint = childRigidbody.gameObject.AddComponent<ConfigurableJoint>();
			joint.connectedBody = assignedRigidbody;
			joint.anchor = Util.Vector3( GetPoint( 0 ) ) - childRigidbody.transform.position;
			joint.axis = new Vector3( 0, 0, 1 );
			joint.secondaryAxis = ( transform.position - Util.Vector3( GetPoint( 0 ) ) ).normalized;
			joint.xMotion = ConfigurableJointMotion.Locked;
			joint.yMotion = ConfigurableJointMotion.Locked;
			joint.zMotion = ConfigurableJointMotion.Locked;
			joint.angularXMotion = ConfigurableJointMotion.Free;
			joint.angularYMotion = ConfigurableJointMotion.Locked;
			joint.angularZMotion = ConfigurableJointMotion.Locked;
		}
	}
}
