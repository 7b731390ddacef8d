using UnityEngine;

public class LevelCameraConfigurations : MonoBehaviour
{
	public ConditionSet context;
	
    public CameraPath GetIntroCameraPath()
    {
        CameraPath introPath = GetComponent<CameraPath>();
        return (introPath);
    }
}
