using UnityEngine;
/// <summary>
/// Draws a suspension strut between a point on a parent part and an attached transform. It rotates
/// the object toward the attached part, puts one cap at each end and stretches the centre piece
/// between them. AttachToPart stores the link and redraws at once, and LateUpdate redraws every
/// frame after movement.
/// </summary>
public class Suspension : MonoBehaviour
{
	public Transform suspensionCap1;
	public Transform suspensionCap2;
	public Transform suspensionCenter;
	
	private Transform attachedPart;
	
	[HideInInspector]
	public BaseVehiclePart parentPart;
	private int pointIndex;
	private float pointRatio;
	
	private Transform myTransform;
	
	void Awake()
	{
		myTransform = transform;
	}
	
	public void AttachToPart( Transform in_attachedPart, BaseVehiclePart in_parentPart, int in_pointIndex, float in_pointDistanceRatio )
	{
		attachedPart = in_attachedPart;
		parentPart = in_parentPart;
		pointIndex = in_pointIndex;
		pointRatio = in_pointDistanceRatio;
		UpdateSuspensionScaleAndPosition();
	}
	
	void LateUpdate()
	{
		UpdateSuspensionScaleAndPosition();
	}
	
	public Vector2 GetTransformVector()
	{
		return suspensionCap2.position - suspensionCap1.position;
	}
	
	public Vector2 GetTransformDirection()
	{
		return ( (Vector2)( suspensionCap2.position - suspensionCap1.position ) ).normalized;
	}
	
	public float GetTransformLength()
	{
		return ( (Vector2)( suspensionCap2.position - suspensionCap1.position ) ).magnitude;
	}

	public Vector3 GetConnectionPoint( bool in_instantaneous = false )
	{
		return parentPart.GetPointAtRatio( pointIndex, pointRatio, in_instantaneous );
	}
	
	private void UpdateSuspensionScaleAndPosition()
	{
		if( attachedPart != null && parentPart != null && !parentPart.partWasDestroyed )
		{
			Vector3 partPoint = GetConnectionPoint( true );
			Vector2 pivotPointToWheel = attachedPart.position - partPoint;
			// Vector2.Angle returns 0 to 180 with no sign, so a negative cross z (clockwise from
			// right) maps to 360 minus the angle. Example: (0,-1) gives 90 with cross z of -1, so
			// the result is 270, pointing down.
			float angle = Vector2.Angle( Vector2.right, pivotPointToWheel );
			if( Vector3.Cross( Vector2.right, pivotPointToWheel ).z < 0 )
				angle = 360f - angle;
			myTransform.rotation = Quaternion.AngleAxis( angle, new Vector3( 0, 0, 1) );
			// Transforms are written only when their value differs.
			if( suspensionCap1.position != partPoint )
				suspensionCap1.position = partPoint;
			if( suspensionCap2.position != attachedPart.position )
				suspensionCap2.position = attachedPart.position;
			Vector3 midpoint = 0.5f * ( attachedPart.position + partPoint );
			if( suspensionCenter.position != midpoint )
				suspensionCenter.position = midpoint;
			// The centre's x scale is the strut length less 0.36, so a length of 1.0 gives 0.64.
			Vector3 centerScale = new Vector3( pivotPointToWheel.magnitude - 0.36f, 1.0f, 1.0f );
			if( suspensionCenter.localScale != centerScale )
				suspensionCenter.localScale = centerScale;
		}
	}
}
