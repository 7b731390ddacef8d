/*
 * Tracks which vehicle parts overlap this trigger volume in the vehicle editor. The renderer shows
 * the bad material while any part overlaps. The editor and each part are told on enter and exit.
 * Update purges parts that became null and sends the editor one exit per purged part, so its enter
 * and exit calls stay paired. allowPlay is cleared on each new overlap and set again once the list
 * is empty.
 */
using UnityEngine;
using System.Collections.Generic;

public class TestEditorLimit : MonoBehaviour
{
    public Material goodMaterial;
    public Material badMaterial;
    public VehicleEditor editor;
    [HideInInspector]
    public bool allowPlay;

    public List<BaseVehiclePart> touchingObjects = new List<BaseVehiclePart>();

    // Use this for initialization
    void Start()
    {
        renderer.sharedMaterial = goodMaterial;
    }

    public void Reset()
    {
        touchingObjects.Clear();
    }

    // Update is called once per frame
    void Update()
    {
        // Null entries are counted before RemoveAll so each gets its own editor exit call.
        int n = touchingObjects.FindAll(delegate(BaseVehiclePart x) { return x == null; }).Count;
        for (int i = 0; i < n; ++i)
        {
            editor.OnCarLimitExit();
        }
        touchingObjects.RemoveAll(delegate(BaseVehiclePart x) { return x == null; });

        if (touchingObjects.Count > 0)
        {
            renderer.sharedMaterial = badMaterial;
        }
        else if (!allowPlay)
        {
            allowPlay = true;
            renderer.sharedMaterial = goodMaterial;
        }
    }

    private void AddToTouchingObjects(Collider in_collider)
    {
        BaseVehiclePart vehiclePart = Minority.Util.GetComponentOrFindInParent<BaseVehiclePart>(in_collider.transform);
        // The Contains check lets OnTriggerStay call this every frame yet register a part once.
        if (vehiclePart != null && touchingObjects.Contains(vehiclePart) == false)
        {
            touchingObjects.Add(vehiclePart);
            allowPlay = false;

            editor.OnCarLimitEnter();
            vehiclePart.OnEnterEditorLimit();
        }
    }

    void OnTriggerEnter(Collider in_other)
    {
        AddToTouchingObjects(in_other);
    }

    void OnTriggerStay(Collider in_other)
    {
        AddToTouchingObjects(in_other);
    }

    void OnTriggerExit(Collider in_other)
    {
        BaseVehiclePart vehiclePart = Minority.Util.GetComponentOrFindInParent<BaseVehiclePart>(in_other.transform);
        if (vehiclePart != null && touchingObjects.Contains(vehiclePart))
        {
            touchingObjects.Remove(vehiclePart);
            editor.OnCarLimitExit();
            vehiclePart.OnExitEditorLimit();
        }
    }
}
