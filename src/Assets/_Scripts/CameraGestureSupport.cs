/*
 * Pans and zooms an orthographic camera with a two-finger pinch or with keys, as an offset from
 * the position recorded in Start. The first frame with two touches stores a baseline. Later frames
 * scale the camera size by the change in finger distance and shift the camera by the world-space
 * drift of the finger midpoint. The offset is then clamped, so the camera can pan further the more
 * it is zoomed in.
 */
using UnityEngine;

public class CameraGestureSupport : MonoBehaviour {
	public float speed = 10.0f;
	public Vector2 orthographicSizeLimits;
	
	private Vector3 startingPosition;
	private Vector3 startPosition;
	private Vector2 startCenter;
	private float startDistance;
	private float startSize;
	
	private bool initialized = false;
	
	private void Start(){
		startingPosition = transform.position;
	}
	
	// Update is called once per frame
	private void Update () {
		
		Vector3 translation = transform.position - startingPosition;
		
		if (Input.touches.Length == 2){
			if (!initialized){
				
				Vector2 p1 = Input.GetTouch (0).position;
				Vector2 p2 = Input.GetTouch (1).position;
				startCenter = 0.5f * (p1 + p2);
				startPosition = transform.position;
				startDistance = (p2 - p1).magnitude;
				startSize = camera.orthographicSize;
				
				initialized = true;
			}else{
				Vector2 p1 = Input.GetTouch (0).position;
				Vector2 p2 = Input.GetTouch (1).position;
				float distance = (p2 - p1).magnitude;
				// Example: fingers start 200 pixels apart and spread to 400, so deltaScale is 2
				// and the size halves. The result is then clamped between orthographicSizeLimits.x
				// (minimum) and y (maximum).
				float deltaScale = distance / startDistance;
				
				camera.orthographicSize = Mathf.Min (orthographicSizeLimits.y, Mathf.Max (orthographicSizeLimits.x, startSize / deltaScale));
					
				Vector2 center = 0.5f * (p1 + p2);
				Vector3 worldCenter = Minority.MathUtil.ScreenToXYPlane(center);
				Vector3 worldStartCenter = Minority.MathUtil.ScreenToXYPlane(startCenter);
				Vector3 centerTranslation = worldCenter - worldStartCenter;
				// The offset is rebuilt from the gesture baseline on every frame, so during a
				// pinch the arrow keys add only a single frame's step.
				translation = startPosition - startingPosition - centerTranslation;
				
			}
		}else{
			// Clearing the flag makes the next two-finger touch take a fresh baseline from the
			// current position and size.
			initialized = false;
		}
		
		if (Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.Equals)){
			if (camera.orthographicSize > orthographicSizeLimits.x){
				camera.orthographicSize = Mathf.Max(orthographicSizeLimits.x, camera.orthographicSize - speed * Time.deltaTime);
			}
		}
		if (Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus)){
			if (camera.orthographicSize < orthographicSizeLimits.y){
				camera.orthographicSize = Mathf.Min(orthographicSizeLimits.y, camera.orthographicSize + speed * Time.deltaTime);
			}
		}
		
		if (Input.GetKey(KeyCode.LeftArrow)) translation.x -= speed * Time.deltaTime;
		if (Input.GetKey(KeyCode.RightArrow)) translation.x += speed * Time.deltaTime;
		if (Input.GetKey(KeyCode.DownArrow)) translation.y -= speed * Time.deltaTime;
		if (Input.GetKey(KeyCode.UpArrow)) translation.y += speed * Time.deltaTime;
		
		// Example: with limits (2, 10) and size 6, maxT is 4, so the offset stays within ±4
		// vertically and ±4 × aspect horizontally. At size 10 the camera is held at its starting
		// position.
		float maxT = orthographicSizeLimits.y - camera.orthographicSize;
		translation.x = Mathf.Clamp(translation.x, -maxT * camera.aspect, maxT * camera.aspect);
		translation.y = Mathf.Clamp(translation.y, -maxT, maxT);
		
		transform.position = startingPosition + translation;
	}
}
