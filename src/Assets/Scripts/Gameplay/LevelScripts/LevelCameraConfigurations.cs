/*
 * Exposes the CameraPath on this object as the level's intro path.
 */
using UnityEngine;

public class LevelCameraConfigurations : MonoBehaviour
{
	public ConditionSet context;
	
    public CameraPath GetIntroCameraPath()
    {
        return GetComponent<CameraPath>();
    }
}
