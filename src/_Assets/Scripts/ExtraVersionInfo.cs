using UnityEngine;

// Build strings of a standalone build, on the prefab Prefabs/Temp/VersionInfo.
public class ExtraVersionInfo : MonoBehaviour
{
	public string bundleVersion = string.Empty;
	public string svnRevision = string.Empty;
}
