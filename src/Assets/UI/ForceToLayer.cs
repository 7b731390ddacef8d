using UnityEngine;

/** Ensures an object is always on the specified layer */
public class ForceToLayer : MonoBehaviour
{
	public string layerName;
	
	private int layerNumber;
	
	void Awake ()
	{
		layerNumber = LayerMask.NameToLayer (layerName);
	}
	
	/// <summary>
	/// Runs after every Update, so a layer change made this frame is undone before rendering.
	/// </summary>
	void LateUpdate ()
	{
		if (gameObject.layer != layerNumber) {
			gameObject.layer = layerNumber;
		}
	}
}
