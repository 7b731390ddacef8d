/*
 * Base class for per-level behaviours. Every hook is virtual and empty, so subclasses override
 * only the level, intro, simulation, vehicle and trigger events they react to.
 */
using UnityEngine;

public class LevelScript : MonoBehaviour {

	[HideInInspector]
	public int uniqueIndex;

	public virtual void EmptyVolume() {}
	public virtual void OnIntroStart() {}
	public virtual void OnIntroDone() {}
	public virtual void OnSimulationStart(TestVehicleInput in_vehicle) {}
	public virtual void OnSimulationStop() {}
	public virtual void OnVehiclePlaced() {}
	public virtual void OnVehicleLaunch() {}
	public virtual void OnVehicleStabilized() {}
	public virtual void OnWillDestroyLevel() {}

	public virtual void ActivateTrigger() {}
	public virtual void TriggerEnter(GameObject in_otherObject) {}
	public virtual void TriggerExit(GameObject in_otherObject) {}
}
