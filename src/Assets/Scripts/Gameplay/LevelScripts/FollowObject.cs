/*
 * Each frame copies objectToFollow's world position to this object, leaving rotation untouched; an
 * unassigned target is skipped.
 */
using UnityEngine;

public class FollowObject : MonoBehaviour
{
    public Transform objectToFollow;

    private Transform myTransform;

    void Awake()
    {
        myTransform = transform;
    }

    void Update()
    {
        if (objectToFollow != null)
        {
            myTransform.position = objectToFollow.position;
        }
    }
}
