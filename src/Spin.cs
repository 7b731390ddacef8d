using UnityEngine;

// A level object that turns around its z axis.
public class Spin : MonoBehaviour
{
	// degrees per second
	public float speed = 90.0f;

	void Update()
	{
		transform.Rotate(0.0f, 0.0f, speed * Time.deltaTime);
	}
}
