/*
 * Each frame pins this object's world z to zDepthToForce, optionally after snapping its local
 * position to zero so that x and y come from the parent.
 */
using UnityEngine;

public class ForceZDepth : MonoBehaviour
{
    public float zDepthToForce;
    public bool resetLocalPosition;

    private Transform myTransform;
    private Vector3 workPosition;

    void Awake()
    {
        myTransform = transform;
    }

    void Update()
    {
        if (myTransform != null)
        {
            if (resetLocalPosition)
            {
                myTransform.localPosition = Vector3.zero;                
            }

            workPosition = myTransform.position;
            workPosition.z = zDepthToForce;
            myTransform.position = workPosition;
        }
    }
}
