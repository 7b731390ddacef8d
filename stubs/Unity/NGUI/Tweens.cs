// Stand-in for NGUI's tweens (UI plug-in): IgnoreTimeScale's real-time delta, UITweener and its subclasses, SpringPosition; values move over time and the callbacks are called.
using UnityEngine;

/// <summary>
/// Each UITweener advances its factor by IgnoreTimeScale's real-time delta, whatever Time.timeScale
/// is, and passes the clamped factor to its subclass's OnUpdate. Once the factor passes 1, it
/// samples the end, calls onFinished and then the SendMessage callback, and disables itself. Begin
/// puts the component back at factor 0 with no callbacks and enables it. NGUI's tweener can instead
/// run on scaled time.
/// </summary>
public class IgnoreTimeScale : MonoBehaviour
{
	float mTimeDelta;
	float mLastTime;
	bool mTimeStarted;

	public float realTimeDelta
	{
		get { return mTimeDelta; }
	}

	void OnEnable()
	{
		mTimeStarted = true;
		mTimeDelta = 0f;
		mLastTime = Time.realtimeSinceStartup;
	}

	// The real time since the last call, at most a second (0 on the first call).
	protected float UpdateRealTimeDelta()
	{
		float now = Time.realtimeSinceStartup;
		if (mTimeStarted)
			mTimeDelta = Mathf.Clamp(now - mLastTime, 0f, 1f);
		else
			mTimeDelta = 0f;
		mTimeStarted = true;
		mLastTime = now;
		return mTimeDelta;
	}
}

public abstract class UITweener : IgnoreTimeScale
{
	public delegate void OnFinished(UITweener tween);

	public float delay;
	public float duration = 1f;
	public GameObject eventReceiver;
	public string callWhenFinished;
	public OnFinished onFinished;
	public bool dumpForDeterminism;
	public bool mStarted;

	float mStartTime;
	float mFactor;

	void Start()
	{
		Update();
	}

	void Update()
	{
		float delta = UpdateRealTimeDelta();
		float time = Time.realtimeSinceStartup;
		if (!mStarted)
		{
			mStarted = true;
			mStartTime = time + delay;
		}
		if (time < mStartTime)
			return;

		mFactor += (duration > 0f ? 1f / duration : 1000f) * delta;
		if (mFactor <= 1f)
		{
			Sample(mFactor, false);
			return;
		}
		mFactor = 1f;
		Sample(mFactor, true);
		if (onFinished != null)
			onFinished(this);
		if (eventReceiver != null && !string.IsNullOrEmpty(callWhenFinished))
			eventReceiver.SendMessage(callWhenFinished, this, SendMessageOptions.DontRequireReceiver);
		// Stops unless a callback sent it on again.
		if (mFactor == 1f)
			enabled = false;
	}

	public void Sample(float in_factor, bool in_isFinished)
	{
		OnUpdate(Mathf.Clamp01(in_factor), in_isFinished);
	}

	// Forward only: no caller plays a tween in reverse.
	public void Play(bool in_forward)
	{
		// in_forward is ignored and the factor is kept, so this only resumes the tween where it
		// stopped. In NGUI, Play(false) runs the tween backward toward 0.
		enabled = true;
	}

	// Back to the start, restarting the delay.
	public void Reset()
	{
		mStarted = false;
		mFactor = 0f;
		Sample(mFactor, false);
	}

	protected abstract void OnUpdate(float factor, bool isFinished);

	public static T Begin<T>(GameObject go, float duration) where T : UITweener
	{
		T comp = go.GetComponent<T>();
		if (comp == null)
			comp = go.AddComponent<T>();
		comp.mStarted = false;
		comp.duration = duration;
		comp.mFactor = 0f;
		comp.eventReceiver = null;
		comp.callWhenFinished = null;
		comp.onFinished = null;
		comp.enabled = true;
		return comp;
	}
}

public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;

	public Vector3 position
	{
		get { return transform.localPosition; }
		set { transform.localPosition = value; }
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		transform.localPosition = from * (1f - factor) + to * factor;
	}

	public static TweenPosition Begin(GameObject go, float duration, Vector3 pos)
	{
		TweenPosition comp = UITweener.Begin<TweenPosition>(go, duration);
		comp.from = comp.position;
		comp.to = pos;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}
}

public class TweenScale : UITweener
{
	public Vector3 from = Vector3.one;
	public Vector3 to = Vector3.one;

	public Vector3 scale
	{
		get { return transform.localScale; }
		set { transform.localScale = value; }
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		transform.localScale = from * (1f - factor) + to * factor;
	}

	public static TweenScale Begin(GameObject go, float duration, Vector3 scale)
	{
		TweenScale comp = UITweener.Begin<TweenScale>(go, duration);
		comp.from = comp.scale;
		comp.to = scale;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}
}

// Tweens the colour of the widget on its object.
public class TweenColor : UITweener
{
	public Color from = Color.white;
	public Color to = Color.white;

	public Color color
	{
		get
		{
			UIWidget widget = GetComponent<UIWidget>();
			return widget != null ? widget.color : Color.black;
		}
		set
		{
			UIWidget widget = GetComponent<UIWidget>();
			if (widget != null)
				widget.color = value;
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		color = new Color(
			from.r + (to.r - from.r) * factor,
			from.g + (to.g - from.g) * factor,
			from.b + (to.b - from.b) * factor,
			from.a + (to.a - from.a) * factor);
	}

	public static TweenColor Begin(GameObject go, float duration, Color color)
	{
		TweenColor comp = UITweener.Begin<TweenColor>(go, duration);
		comp.from = comp.color;
		comp.to = color;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}
}

// Tweens the alpha of the widget on its object, or of its panel.
public class TweenAlpha : UITweener
{
	public float from = 1f;
	public float to = 1f;

	public float alpha
	{
		get
		{
			UIWidget widget = GetComponent<UIWidget>();
			if (widget != null)
				return widget.alpha;
			UIPanel panel = GetComponent<UIPanel>();
			return panel != null ? panel.alpha : 0f;
		}
		set
		{
			UIWidget widget = GetComponent<UIWidget>();
			if (widget != null)
			{
				widget.alpha = value;
				return;
			}
			UIPanel panel = GetComponent<UIPanel>();
			if (panel != null)
				panel.alpha = value;
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		alpha = Mathf.Lerp(from, to, factor);
	}

	public static TweenAlpha Begin(GameObject go, float duration, float alpha)
	{
		TweenAlpha comp = UITweener.Begin<TweenAlpha>(go, duration);
		comp.from = comp.alpha;
		comp.to = alpha;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}
}

// Moves its object toward the target, faster the stronger, and stops there.
public class SpringPosition : IgnoreTimeScale
{
	public delegate void OnFinished(SpringPosition spring);

	public Vector3 target = Vector3.zero;
	public float strength = 10f;
	public bool worldSpace;
	public bool ignoreTimeScale;
	public GameObject eventReceiver;
	public string callWhenFinished;
	public OnFinished onFinished;

	float mThreshold;

	void Update()
	{
		float delta = ignoreTimeScale ? UpdateRealTimeDelta() : Time.deltaTime;
		Vector3 current = worldSpace ? transform.position : transform.localPosition;
		if (mThreshold == 0f)
			mThreshold = (target - current).magnitude * 0.001f;
		float step = 1f - (float)System.Math.Exp(-strength * delta);
		current = Vector3.Lerp(current, target, step);
		bool arrived = mThreshold >= (target - current).magnitude;
		if (arrived)
			current = target;
		if (worldSpace)
			transform.position = current;
		else
			transform.localPosition = current;
		if (!arrived)
			return;
		enabled = false;
		if (onFinished != null)
			onFinished(this);
		if (eventReceiver != null && !string.IsNullOrEmpty(callWhenFinished))
			eventReceiver.SendMessage(callWhenFinished, this, SendMessageOptions.DontRequireReceiver);
	}

	public static SpringPosition Begin(GameObject go, Vector3 pos, float strength)
	{
		SpringPosition sp = go.GetComponent<SpringPosition>();
		if (sp == null)
			sp = go.AddComponent<SpringPosition>();
		sp.target = pos;
		sp.strength = strength;
		sp.onFinished = null;
		if (!sp.enabled)
		{
			sp.mThreshold = 0f;
			sp.enabled = true;
		}
		return sp;
	}
}
