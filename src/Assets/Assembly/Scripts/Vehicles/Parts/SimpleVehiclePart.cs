/*
 * A general vehicle part whose category is set per instance. It drives an optional child Animation
 * by state and accepts overlaps only with wheels and related chassis parts.
 */
using UnityEngine;
public class SimpleVehiclePart : BaseVehiclePart
{
	public string categoryName = "Special";
	
	private PartAnimationState animationState;
	
	private Animation partAnim;
	
	/// <summary>
	/// Acts only when the state changes. The Animation is looked up lazily in the children. Editor
	/// plays at once and the other states cross-fade over 0.25 seconds. The state is stored even
	/// when no Animation exists, so repeating it does nothing.
	/// </summary>
	public void SetAnimationState( PartAnimationState in_animationState )
	{
		if( animationState != in_animationState )
		{
			if( partAnim == null )
			{
				partAnim = gameObject.GetComponentInChildren<Animation>();
			}
			if( partAnim != null )
			{
				switch( in_animationState )
				{
				case PartAnimationState.Idle:
					partAnim.CrossFade( "IdleLoop", 0.25f );
					break;
				case PartAnimationState.Editor:
					partAnim.Play( "EditorLoop" );
					break;
				case PartAnimationState.Propulsion:
					partAnim.CrossFade( "PropulsionLoop", 0.25f );
					break;
				case PartAnimationState.Driving:
					partAnim.CrossFade( "DrivingLoop", 0.25f );
					break;
				case PartAnimationState.Win:
					partAnim.CrossFade( "WinLoop", 0.25f );
					break;
				case PartAnimationState.Fail:
					partAnim.CrossFade( "FailLoop", 0.25f );
					break;
				}
			}
			animationState = in_animationState;
		}
	}
	
	public override string GetCategoryName()
	{
		return categoryName;		
	}

	/// <summary>
	/// When snapped, the part keeps its current up direction on the connected part; otherwise it
	/// stands upright.
	/// </summary>
	public override bool MoveFromGrab( Vector3 in_newPosition )
	{
		bool isSnapped = base.MoveFromGrab( in_newPosition );
		if( isSnapped )
		{
			RotateOnConnectedPart( myTransform.up );
		}
		else
		{
			OrientTowards( Vector2.up );
		}
		return isSnapped;
	}
	
	public override bool IsValid()
	{
		if( touchingEditorLimit ) return false;
		if( partWasDestroyed ) return false;
		if( !HasParent() ) return false;
		if( !HasValidParentRatio() ) return false;

		if( touchesOverlapping.Count == 1 && touchesOverlapping[ 0 ] == vehicle.editor.grabbedPart && !vehicle.editor.grabbedPart.IsValid() ) return true;
		
		// Wheels are ignored and any non-chassis overlap fails. A chassis passes only as an
		// ancestor or when it shares connectors with the parent.
		foreach( BaseVehiclePart baseVehiclePart in touchesOverlapping )
		{
			if( baseVehiclePart == null ) continue;
			if( baseVehiclePart is Wheel ) continue;
			ChassisPart chassis = baseVehiclePart as ChassisPart;
			if( chassis == null ) return false;
			if( IsChildOf( chassis ) ) continue;
			if( !chassis.SharesSameConnectors( parentConnection.parentPart ) ) return false;
		}
		
		if( parentConnection != null )
		{
			ChassisPart parent = parentConnection.parentPart as ChassisPart;
			if( parent != null && parent.Length() < ChassisPart.MinLength ) return false;
		}
			
		return true;
	}
}
