/*
 * An NGUI tweener that moves the local position linearly from `from` to `to`. It can optionally
 * enable child Box2D bodies only while the object's world Z lies strictly inside a range. The
 * bodies are collected on the first update, or again after RecheckBodies, and are toggled only
 * when range membership changes.
 */
using UnityEngine;
using System.Collections.Generic;

// Tween the object's position.
[AddComponentMenu("NGUI/Tween/PositionFromTo")]
public class TweenPositionFromTo : UITweener
{
	public float enableBodyMinWorldZ = -1.0f;
	public float enableBodyMaxWorldZ = 1.0f;

	public Vector3 from;
	public Vector3 to;
	public bool enableBodyBasedOnZ;

	List<B2DBody> bodies;
	bool wasInZRange;
	private Transform mTrans;
	
	 public Transform cachedTransform { get { if ( mTrans == null ) mTrans = transform; return mTrans; } }
	
	/// <summary>
	/// Tween's current value.
	/// </summary>
	
	public Vector3 position { get { return cachedTransform.localPosition; } set { cachedTransform.localPosition = value; } }

	bool IsInEnableBodyRange() {
		float currZ = cachedTransform.position.z;
		// The bounds are strict: with the defaults -1 and 1, a Z of exactly 1 counts as out of
		// range.
		return currZ > enableBodyMinWorldZ && currZ < enableBodyMaxWorldZ;
	}
	public void RecheckBodies() {
		bodies = null; // will refresh bodies		
	}
	
	/// <summary>
	/// Tween the value.
	/// </summary>
	
	protected override void OnUpdate (float factor, bool isFinished)
	{
		// A factor of 0 gives `from` and 1 gives `to`; 0.25 gives three quarters of `from` plus
		// one quarter of `to`.
		cachedTransform.localPosition = from * (1f - factor) + to * factor;

		if (enableBodyBasedOnZ 
			&& GameManager.Instance.vehicle.useNativeBox2DPhysics) {

			if(bodies == null) {
				// The true argument includes inactive children, and every body is set to the
				// current range state right away.
				bodies = new List<B2DBody>(GetComponentsInChildren<B2DBody>(true));
				wasInZRange = IsInEnableBodyRange();

				foreach (B2DBody body in bodies)
				{
					body.SetActive(wasInZRange);
				}
			}
				
			bool nowInRange = IsInEnableBodyRange();
			if(nowInRange != wasInZRange) {
				foreach (B2DBody body in bodies)
				{
					body.SetActive(nowInRange);
				}
				wasInZRange = nowInRange;
			}

		}

	}
	
	/// <summary>
	/// Start the tweening operation.
	/// </summary>
	
	static public TweenPositionFromTo Begin (GameObject go, float duration, Vector3 from, Vector3 to){
		TweenPositionFromTo comp = UITweener.Begin<TweenPositionFromTo>(go, duration);
		comp.from = from;
		comp.to = to;
		return comp;
	}
}
