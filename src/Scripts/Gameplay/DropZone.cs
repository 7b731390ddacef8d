/*
 * Moves a list of drop objects, each with a B2DBody, to line up horizontally with the vehicle when
 * alignToVehicle is set, and switches their bodies on or off at level events. OnSimulationStart
 * records the centre of the vehicle's bounds. OnVehiclePlaced later shifts the zone along x by how
 * far that centre has moved and places every body there. Bodies are off during the intro and come
 * back afterward only if they were active when it began.
 */
using UnityEngine;
using System.Collections.Generic;

public class DropZone : LevelScript {
	
	public List<GameObject> dropObjects;
	public bool alignToVehicle;
	
	public bool showEditorIndicator;
	public GameObject editorIndicatorPrefab;
	
	private TestVehicleInput vehicle;
	
	private bool objectsActive;
	private bool objectsActiveBeforeIntro;
	
	private Vector3 initialPosition;
	private Vector3 vehicleOffsetFromEditorMark = new Vector3();
	
	void Awake() {
		initialPosition = transform.position;
	}
	
	public override void OnVehiclePlaced() {
		if (vehicle == null) {
			vehicle = FindObjectOfType(typeof(TestVehicleInput)) as TestVehicleInput;
		}
		if (vehicle != null && alignToVehicle) {
			Vector3 v = transform.position;

			Bounds vehicleBounds = vehicle.GetVehicleBoundsFromRenderers();
			// Example: initial x is 10, the centre was 2 at simulation start and is 5 now, so x
			// becomes 10 + 5 - 2 = 13. The zone's y and z stay as they are.
			v.x = initialPosition.x + vehicleBounds.center.x - vehicleOffsetFromEditorMark.x;

			transform.position = v;

			for (int i = 0; i < dropObjects.Count; i++) {
				var b2dBody = dropObjects[i].GetComponent<B2DBody>();
				b2dBody.SetTransform(v, 0);
				b2dBody.SetActive(true);
			}
		}
		objectsActive = true;
	}
	
	private void SetObjectsActive(bool in_active) {
		for (int i = 0; i < dropObjects.Count; i++) {
			var b2dBody = dropObjects[i].GetComponent<B2DBody>();
			b2dBody.SetActive(in_active);
		}
		objectsActive = in_active;
	}
	
	public override void OnVehicleStabilized() {
		SetObjectsActive(true);
	}
	
	public override void OnIntroStart() {
		objectsActiveBeforeIntro = objectsActive;
		SetObjectsActive(false);
	}
	
	public override void OnIntroDone() {
		if (objectsActiveBeforeIntro) {
			SetObjectsActive(true);
		}
	}
	
	public override void OnSimulationStart (TestVehicleInput in_vehicle) {
		// Reads the cached vehicle field rather than in_vehicle, so Update or OnVehiclePlaced must
		// already have found it.
		Bounds vehicleBounds = vehicle.GetVehicleBoundsFromRenderers();
		vehicleOffsetFromEditorMark = vehicleBounds.center;
		SetObjectsActive(false);
	}

	public void Update() {
		if (vehicle == null) {
			vehicle = FindObjectOfType(typeof(TestVehicleInput)) as TestVehicleInput;
		}
	}
	
	public GameObject SpawnDropIndicator() {
		return Instantiate(editorIndicatorPrefab) as GameObject;
	}

}
