/*
 * Builds a horizontal carousel of groups dragged through NGUI. Groups are laid out side by side
 * around a centered group, spaced by their widget extents plus a gap. Dragging moves the target,
 * and each LateUpdate rotates the ends of the list so the far group wraps to the side coming into
 * view. On release, the accumulated swipe energy decides whether a spring moves the target to a
 * neighbor or back. When the spring finishes, the target's offset is baked into the groups, the
 * target is reset, and the group at the middle index becomes centered.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(BoxCollider))]
public class HorizontalSwipeBrowser : UIDragObject {

    public delegate void OnObjectExitScreenDelegate(Transform repositionedObject);	
	public delegate void OnTransitionFinishedDelegate(Transform centerObject);	
	public delegate void OnDragStartedDelegate();
	
    public OnObjectExitScreenDelegate onObjectExitScreenFromLeft;
	public OnObjectExitScreenDelegate onObjectExitScreenFromRight;
	public OnTransitionFinishedDelegate onTransitionFinished;
	public OnDragStartedDelegate onDragStarted;

	public List<Transform> groups = new List<Transform>();

	public Vector3 offsetBetweenGroups = new Vector3(100.0f, 0.0f, 0.0f);

	/// <summary>
	/// A release after a net drag of at least this many units, reduced by decay, moves to a
	/// neighbor group.
	/// </summary>
	public float swipeEnergyThresholdForTransition = 250.0f;
	/// <summary>
	/// Units per real second by which the energy falls on frames without drag.
	/// </summary>
	public float swipeEnergyDecay = 500.0f;

	/// <summary>
	/// The target's world position at InitCenter, used as the reference for the swap tests and the
	/// release test.
	/// </summary>
	private Vector3 originalPosition = new Vector3();

    private int centerIndex;
    /// <summary>
    /// Lazily initializes the center on first access if Start has not run yet.
    /// </summary>
    public int CenterIndex {
		get { 
            if (centeredTransform == null) {
                InitCenter();
            }

            return centerIndex; 
        }
	}
	
	private Transform centeredTransform;
    public Transform CenteredTransform {
		get { 
            if (centeredTransform == null) {
                InitCenter();
            }

            return centeredTransform; 
        }
	}		
	
	private float accumulatedSwipeEnergy;
	private bool draggedThisFrame;
	private bool transitioning;
	
	private void InitCenter() {
		if (groups.Count > 0) {
            // The middle index, for example 2 for both 5 groups and 4 groups.
            centerIndex = groups.Count / 2;
		}
				
		originalPosition = target.transform.position;
		
		centeredTransform = groups[centerIndex];
	}

	// Use this for initialization
	private void Start () {
        InitCenter();
        RepositionAllGroups();
	}

    private void RepositionAllGroups() {
        centeredTransform.localPosition = Vector3.zero;

        int centerChildIndex = groups.IndexOf(centeredTransform);
        Bounds centerBounds = NGUIMath.CalculateRelativeWidgetBounds(centeredTransform);

        Vector3 accum = Vector3.zero;
        // For example, with a center extent of 50, a gap of 100 and a left neighbor extent of 40,
        // the neighbor goes to x = -190.
        accum.x = centerBounds.extents.x;
        for (int i = centerChildIndex - 1; i >= 0; --i) {
            accum.x += offsetBetweenGroups.x + NGUIMath.CalculateRelativeWidgetBounds(groups[i]).extents.x;

            Vector3 pos = groups[i].localPosition;
            pos.x = -accum.x;
            groups[i].localPosition = pos;
        }

        accum = Vector3.zero;
        accum.x = centerBounds.extents.x;
        for (int i = centerChildIndex + 1; i <= groups.Count - 1; ++i) {
			accum.x += offsetBetweenGroups.x + NGUIMath.CalculateRelativeWidgetBounds(groups[i]).extents.x;
                        
            Vector3 pos = groups[i].localPosition;
            pos.x = accum.x;
            groups[i].localPosition = pos;
        }
        
        // Wraps the ends at once if the layout leaves the centered group off its middle index.
        DoSwapAsNeeded();
    }

	protected override void OnPress (bool pressed){
		// During a transition, a new press finishes it immediately and a release is ignored.
		if (transitioning) {
			if (pressed) {
				OnTweenFinished(null);
			} else {
				return;
			}
		}
		
		base.OnPress(pressed);
		
		if (pressed) {
			if (onDragStarted != null) {
				onDragStarted();
			}

			accumulatedSwipeEnergy = 0.0f;
		} else {			
            // A release without movement beyond 0.01 simply rebakes the layout through
            // OnTweenFinished.
            if (Mathf.Abs(target.transform.position.x - originalPosition.x) > 0.01f) {
                // newPos stays at zero below the threshold, so the spring returns the target to
                // rest.
                Vector3 newPos = Vector3.zero;

                if (Mathf.Abs(accumulatedSwipeEnergy) >= swipeEnergyThresholdForTransition) {                    
                    Bounds thisBounds = NGUIMath.CalculateRelativeWidgetBounds(centeredTransform);
                    int thisIndex = groups.IndexOf(centeredTransform);

                    // Negative energy, a drag to the left, targets the right neighbor, wrapping to
                    // index 0 from the end; positive energy targets the left one. For example,
                    // with extents of 50 and 40 and a gap of 100, the target moves to x = -190.
                    if (Mathf.Sign(accumulatedSwipeEnergy) < 0.0f) {
                        Bounds otherBounds = NGUIMath.CalculateRelativeWidgetBounds(groups[thisIndex < groups.Count - 1 ? thisIndex + 1 : 0]);
                        newPos.x = -(offsetBetweenGroups.x + otherBounds.extents.x + thisBounds.extents.x); 
                    } else {
                        Bounds otherBounds = NGUIMath.CalculateRelativeWidgetBounds(groups[thisIndex > 0 ? thisIndex - 1 : groups.Count - 1]);
                        newPos.x = offsetBetweenGroups.x + otherBounds.extents.x + thisBounds.extents.x;                     
                    }
                }
                
                // An existing spring is reused. Otherwise one is created with strength 20.
                SpringPosition sp = target.GetComponent<SpringPosition>();

			    if (sp == null) {
				    sp = SpringPosition.Begin(target.gameObject, newPos, 20f);
			    }

			    sp.worldSpace = false;
			    // When the spring finishes, OnTweenFinished bakes the move.
			    sp.onFinished = OnTweenFinished;
                sp.target = newPos;
                sp.enabled = true;

                transitioning = true;			
            } else {
                OnTweenFinished(null);
            }
		}
	}

	private void DoSwapAsNeeded() {
        if (groups.Count > 1) {
		    Bounds centeredBounds = NGUIMath.CalculateAbsoluteWidgetBounds(centeredTransform);

            // The centered group has drifted left of the origin by more than half its width. The
            // first group is sent to the end unless the centered group is already the first one or
            // sits left of the middle.
            if (originalPosition.x - centeredBounds.center.x > centeredBounds.extents.x * 0.5f) {
                if (groups.IndexOf(centeredTransform) >= centerIndex && groups[0] != centeredTransform) {
                    SwitchObjectRight();
                }
            } else if (centeredBounds.center.x - originalPosition.x > centeredBounds.extents.x * 0.5f) {
                if (groups.IndexOf(centeredTransform) <= centerIndex && groups[groups.Count - 1] != centeredTransform) {
                    SwitchObjectLeft();
                }
            } else {
                // Near the origin, the list is rotated until the centered group sits at the middle
                // index again.
                int index = groups.IndexOf(centeredTransform);
                while (index != centerIndex) {
                    if (index > centerIndex) {
                        SwitchObjectRight();
                    } else {
                        SwitchObjectLeft();
                    }

                    index = groups.IndexOf(centeredTransform);
                }               
            }
        }
	}

	private void SwitchObjectLeft() {	
		// Moves the last group to the front, placed left of the old first group by both extents
		// plus the gap, and reports it through the exit-from-right callback.
		Transform currentTrans = groups[0];		
		Bounds currentBounds = NGUIMath.CalculateRelativeWidgetBounds(currentTrans);
	
		Transform nextTrans = groups[groups.Count - 1];		
		Bounds nextBounds = NGUIMath.CalculateRelativeWidgetBounds(nextTrans);
		
		groups.RemoveAt(groups.Count - 1);
		groups.Insert(0, nextTrans);
		
        Vector3 nextPos = currentTrans.localPosition;
        nextPos.x -= currentBounds.extents.x + nextBounds.extents.x + offsetBetweenGroups.x;
        nextTrans.localPosition = nextPos;

		if (onObjectExitScreenFromRight != null) {
			onObjectExitScreenFromRight(groups[0]);
		}
	}
	
	private void SwitchObjectRight() {
		// Moves the first group to the end, placed right of the old last group by both extents
		// plus the gap, and reports it through the exit-from-left callback.
		Transform currentTrans = groups[groups.Count - 1];
		Bounds currentBounds = NGUIMath.CalculateRelativeWidgetBounds(currentTrans);
				
		Transform nextTrans = groups[0];		
		Bounds nextBounds = NGUIMath.CalculateRelativeWidgetBounds(nextTrans);
		
		groups.RemoveAt(0);
		groups.Add(nextTrans);
		
        Vector3 nextPos = currentTrans.localPosition;
        nextPos.x += currentBounds.extents.x + nextBounds.extents.x + offsetBetweenGroups.x;
        nextTrans.localPosition = nextPos;

		if (onObjectExitScreenFromLeft != null) {			
			onObjectExitScreenFromLeft(groups[groups.Count - 1]);
		}		
	}
	    
	private void OnTweenFinished(SpringPosition in_spring) {
		// The target's offset is added to each group while the target is zeroed, so no group moves
		// on screen.
		Vector3 delta = target.localPosition; //where the board screen has been moved

		target.localPosition = Vector3.zero; //set back board screen on its correct center position
		
		foreach(Transform trans in groups){
			//shift other element locally						
			trans.localPosition += delta;
		}

        // After baking, the group at the middle index, which the swaps keep there, becomes the
        // centered one.
        centeredTransform = groups[centerIndex];

        RepositionAllGroups();

		transitioning = false;
		
		if (onTransitionFinished != null) {
			onTransitionFinished(groups[centerIndex]);
		}
	}

	protected override void OnDrag (Vector2 delta){
		if (transitioning) {
			return;
		}
		
		base.OnDrag(delta);
		draggedThisFrame = true;
		
		// The sum of horizontal drags; its sign gives the swipe direction.
		accumulatedSwipeEnergy += delta.x;
	}

	protected override void LateUpdate () {
		base.LateUpdate();
			
		DoSwapAsNeeded();
		
		if (!draggedThisFrame) {
			// For example, at 500 per second and 0.02 seconds of real time, the energy moves 10
			// units toward zero.
			accumulatedSwipeEnergy -= swipeEnergyDecay * realTimeDelta * Mathf.Sign(accumulatedSwipeEnergy);
		}
		
		draggedThisFrame = false;
	}
}
