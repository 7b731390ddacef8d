using UnityEngine;

/// <summary>
/// A FPS meter.
/// </summary>
[AddComponentMenu("Miscellaneous/Util/FrameRateMonitor")]
public class FramerateMonitor : MonoBehaviour
{
	/// <summary>
	/// Update every updateInterval-seconds.
	/// </summary>
    public float updateInterval = 0.5f;

	/// <summary>
	/// The FPS.
	/// </summary>
	public float fps;

    /// <summary>
    /// The FixedUpdates per frame. We gatherer once per  updateInterval-seconds.
    /// This could be used to see if there's any slow-down in html5 that has to be handled.
    /// </summary>
    public float fixedUpdatesPerFrame;

    /// <summary>
    /// The FPS text.
    /// </summary>
	public string framerateText;

	/// <summary>
	/// The frames count between each updateInterval.
	/// </summary>
	private int frames;
	
	/// <summary>
	/// The time left until next updateInterval.
	/// </summary>
    private float timeleft;
    
    /// <summary>
	/// The fixed update counter, that gets resetted each updateInterval.
	/// </summary>
    private int   fixedUpdateCounter;

    private float accum = 0.0f;
	
	/// <summary>
	/// Use this for initialization
	/// </summary>
	void Start()
    {
        timeleft = updateInterval;
	}
	
    /// <summary>
    /// Counts each fixedUpdate for the current updateInterval.
    /// </summary>
    void FixedUpdate()
    {
        fixedUpdateCounter++;
    }

	/// <summary>
	/// Every frame, calculate how many frames happened.
	/// </summary>
	void Update()
    {
        // Skips paused frames and zero-length frames, which would divide by zero below.
        if (!GameManager.Instance.IsGamePaused() && !(Time.deltaTime <= 0.0f))
	    {
		    timeleft -= Time.deltaTime;
		    // Time.deltaTime is already scaled, so timeScale/deltaTime gives the real-time rate.
		    // For example, timeScale 0.5 and deltaTime 0.01 gives 50.
		    accum += Time.timeScale / Time.deltaTime;
		    
		    ++frames;
	
				// The interval is counted in scaled game time. Any overshoot is dropped when the
				// timer resets.
				if (this.timeleft <= 0.0)
		        {
					// This is the mean of the per-frame rates. For example, 25 frames at 50 each
					// give accum 1250, so fps is 50.
					fps = accum / frames;
                    // FixedUpdate keeps counting while paused, so paused ticks add to the next
                    // interval's ratio.
                    fixedUpdatesPerFrame = (float)fixedUpdateCounter / frames;
					
					this.timeleft = this.updateInterval;
				this.accum = 0.0f;
		        this.frames = 0;
                fixedUpdateCounter = 0;
		}
		}
	}
}
