using UnityEngine;

/// <summary>
/// Container class for storing the joint/parent information on a per child part basis.
/// </summary>
public class ParentConnection
{
    // Parent:
    public BaseVehiclePart parentPart;
    public int parentPointIndex;
    public float parentPointDistanceRatio;
    public Vector2 currentWorldPosition2D;
    public ParentSide parentSide;
    public int reconnectionId = -1; // used when a vehicle part was disconnected/removed and then later re-attached

    //basic constructors
    public ParentConnection()
    {
    }
    /// <summary>
    /// The copy shares the same parentPart reference and does not clone the part.
    /// </summary>
    public ParentConnection( ParentConnection in_copy )
    {
        parentPart = in_copy.parentPart;
        parentPointIndex = in_copy.parentPointIndex;
        parentPointDistanceRatio = in_copy.parentPointDistanceRatio;
        currentWorldPosition2D = in_copy.currentWorldPosition2D;
        reconnectionId = in_copy.reconnectionId;
        parentSide = in_copy.parentSide;
    }

    /// <summary>
    /// Clears every field back to its empty value. reconnectionId returns to -1, matching its
    /// initializer.
    /// </summary>
    public void Reset()
    {
        parentPart = null;
        parentPointIndex = 0;
        parentPointDistanceRatio = 0f;
        currentWorldPosition2D = Vector2.zero;
        reconnectionId = -1;
        parentSide = ParentSide.Unknown;
    }
}
