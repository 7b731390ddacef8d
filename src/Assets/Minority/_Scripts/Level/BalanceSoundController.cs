/*
 * Plays sounds for a rotating balance body. Each frame, Update compares the body's angular speed
 * with a threshold and starts or stops a looping sound; the playing flag makes each start and stop
 * event go out once per change. Contact callbacks first wait for any vehicle part to touch, then
 * play an impact when the balance meets a Default-layer object that is not on the ignore list.
 * After an impact, another one plays only once the body has rotated fast enough again. Every
 * posted event is also recorded with the replay manager unless a replay is showing, and sound
 * logic is skipped while replay drives physics.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Plays the moving balance sound loop when the balance's physics body is rotating
/// </summary>
public class BalanceSoundController : LevelScript
{
    private bool playing = false;
    private bool canPlay = false;
    private bool soundbankLoaded = false; //if we're lazy loading, don't mark as true until we have loaded

    /// <summary>
    /// Compared against the magnitude of the angular velocity; a speed exactly equal to this value
    /// counts as moving.
    /// </summary>
    private float minimalAngularSpeed = 0.2f;
    public List<GameObject> collisionsToIgnoreForImpact = new List<GameObject>();

    private B2DBody myPhysicsBody = null;
    private bool movedSignificantly = true;

    public override void OnSimulationStart(TestVehicleInput in_vehicle)
    {
        if (myPhysicsBody == null)
        {
            myPhysicsBody = GetComponent<B2DBody>();
        }

        //reset from the simulation running in the editor
        canPlay = false;

        // The flag stops the bank loading twice across restarts; if the engine is not initialized
        // yet, the load is tried again at the next start.
        if(AkSoundEngine.IsInitialized() && !soundbankLoaded)
        {
            uint bankId;
            MinorityWwise.LoadBank("Balance", -1, out bankId);
            soundbankLoaded = true;
        }

        movedSignificantly = true;
    }

    public override void OnWillDestroyLevel()
    {
        base.OnWillDestroyLevel();
        // The loop's stop event is posted before the bank is unloaded.
        StopBalanceLoop();
        if (true == soundbankLoaded)
        {
            soundbankLoaded = false;
            if (AkSoundEngine.IsInitialized())
            {
                System.IntPtr ptr = new System.IntPtr();
                MinorityWwise.UnloadBank("Balance", ptr);
            }
        }
    }

    /// <summary>
    /// Plays a constant moving balance loop while the balance rotates fast enough
    /// </summary>
    void Update()
    {
        if (GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
            return;

        if (myPhysicsBody != null)
        {
            if (myPhysicsBody.GetAngularVelocity().magnitude >= minimalAngularSpeed)
            {
                PlayBalanceLoop();
                movedSignificantly = true;
            }
            else
            {
                StopBalanceLoop();
            }
        }
    }

    private void AkPostEvent(uint in_soundId)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(in_soundId, gameObject);
        }

        if (false == GameManager.Instance.vehicle.replayManager.showingReplay)
        {
            GameManager.Instance.vehicle.replayManager.RegisterEvent(new ReplayEvent_LevelScriptSoundEvent(uniqueIndex, in_soundId));
        }
    }

    private void PlayBalanceLoop()
    {
        if (!playing)
        {
            playing = true;
            if (AkSoundEngine.IsInitialized())
            {
                AkPostEvent(AK.EVENTS.START_BALANCE_MOVE);
            }
        }
    }

    private void StopBalanceLoop()
    {
        if (playing)
        {
            playing = false;
            if (AkSoundEngine.IsInitialized())
            {
                AkPostEvent(AK.EVENTS.STOP_BALANCE_MOVE);
            }
        }
    }

    private void PlayBalanceImpact()
    {
        if (GameManager.Instance.gameStatus == GameStatus.Simulation && AkSoundEngine.IsInitialized())
        {
            AkPostEvent(AK.EVENTS.BALANCE_IMPACT);
        }
    }

    /// <summary>
    /// started contact between vehicle and another object, check if they are colliding with other objects
    /// </summary>
    public void HandleBeginContact(B2DBody in_b2dBodyA, B2DBody in_b2dBodyB)
    {
        if (GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
            return;

        if (canPlay)
        {
            if (movedSignificantly)
            {
                // Takes body A when A has no associated balance, otherwise body B.
                GameObject collider = in_b2dBodyA.associatedBalance == null ? in_b2dBodyA.gameObject : in_b2dBodyB.gameObject;
                if (LayerMask.NameToLayer("Default") == collider.layer
                    && !collisionsToIgnoreForImpact.Contains(collider))
                    {
                        PlayBalanceImpact();
                        // Blocks further impacts until Update sees the rotation reach the
                        // threshold again.
                        movedSignificantly = false;
                    }
            }
        }
        else
        {
            // Before the first vehicle contact, a contact only arms canPlay; the arming contact
            // itself plays no impact.
            if (in_b2dBodyA.associatedVehiclePart != null || in_b2dBodyB.associatedVehiclePart != null)
            {
                canPlay = true;
            }
        }
    }
}
