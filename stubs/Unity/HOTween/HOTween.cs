// Stand-in for HOTween (Holoville tween engine): tweens run each frame on the named fields and properties of their
// target, with eases, delays, loops and callbacks, advanced by one hidden updater object.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Holoville.HOTween
{
	/// <summary>
	/// Only three ease types exist in this stub; HOTween's EaseType also has Linear and the other
	/// in, out and in-out curves.
	/// </summary>
	public enum EaseType
	{
		EaseInOutSine,
		EaseOutQuad,
		EaseOutElastic
	}

	/// <summary>
	/// HOTween's LoopType also has Incremental and YoyoInverse, which this stub lacks.
	/// </summary>
	public enum LoopType
	{
		Restart,
		Yoyo
	}

	public static class TweenDelegate
	{
		public delegate void TweenCallback();
	}

	public class TweenParms
	{
		internal readonly List<KeyValuePair<string, object>> properties = new List<KeyValuePair<string, object>>();
		internal EaseType easeType = EaseType.EaseOutQuad;
		internal float delay;
		internal int loops = 1;
		internal LoopType loopType = LoopType.Restart;
		internal TweenDelegate.TweenCallback onStart;
		internal TweenDelegate.TweenCallback onComplete;

		public TweenParms Prop(string p_propName, object p_endVal)
		{
			properties.Add(new KeyValuePair<string, object>(p_propName, p_endVal));
			return this;
		}

		public TweenParms Ease(EaseType p_easeType)
		{
			easeType = p_easeType;
			return this;
		}

		public TweenParms Delay(float p_delay)
		{
			delay = p_delay;
			return this;
		}

		public TweenParms Loops(int p_loops, LoopType p_loopType)
		{
			loops = p_loops;
			loopType = p_loopType;
			return this;
		}

		public TweenParms OnStart(TweenDelegate.TweenCallback p_function)
		{
			onStart = p_function;
			return this;
		}

		public TweenParms OnComplete(TweenDelegate.TweenCallback p_function)
		{
			onComplete = p_function;
			return this;
		}
	}

	public class Tweener : Core.ABSTweenComponent
	{
		private sealed class Plug
		{
			internal FieldInfo field;
			internal PropertyInfo property;
			internal object startValue;
			internal object endValue;
		}

		internal readonly object target;
		private readonly float duration;
		private readonly TweenParms parms;
		private readonly List<Plug> plugs = new List<Plug>();
		private float elapsed;
		private bool started;
		internal bool killed;

		internal Tweener(object in_target, float in_duration, TweenParms in_parms)
		{
			target = in_target;
			duration = in_duration;
			parms = in_parms;
		}

		private bool TargetGone
		{
			get
			{
				UnityEngine.Object unityObject = target as UnityEngine.Object;
				Component component = target as Component;
				if (!ReferenceEquals(component, null))
					return component == null || component.gameObject == null;
				return target == null || (!ReferenceEquals(unityObject, null) && unityObject == null);
			}
		}

		// Advances the tween; false once it is over.
		internal bool Update(float in_deltaTime)
		{
			if (killed)
				return false;
			if (TargetGone)
			{
				killed = true;
				return false;
			}
			elapsed += in_deltaTime;
			if (elapsed < parms.delay)
				return true;
			if (!started)
			{
				started = true;
				Startup();
				Call(parms.onStart);
				if (killed)
					return false;
			}
			float time = elapsed - parms.delay;
			if (parms.loops >= 0 && (duration <= 0f || time >= duration * Math.Max(parms.loops, 1)))
			{
				int lastLoop = Math.Max(parms.loops, 1) - 1;
				Apply(parms.loopType == LoopType.Yoyo && lastLoop % 2 == 1 ? 0f : 1f);
				killed = true;
				Call(parms.onComplete);
				return false;
			}
			if (duration <= 0f)
				return true;
			int loop = (int)(time / duration);
			float position = (time - loop * duration) / duration;
			if (parms.loopType == LoopType.Yoyo && loop % 2 == 1)
				position = 1f - position;
			Apply(Eases.Evaluate(parms.easeType, position));
			return true;
		}

		private void Startup()
		{
			Type type = target.GetType();
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			foreach (KeyValuePair<string, object> property in parms.properties)
			{
				Plug plug = new Plug();
				plug.field = type.GetField(property.Key, flags);
				if (plug.field == null)
				{
					plug.property = type.GetProperty(property.Key, flags);
					if (plug.property == null || !plug.property.CanRead || !plug.property.CanWrite)
					{
						Debug.LogWarning("HOTween: " + type.Name + " has no tweenable field or property named '" + property.Key + "'");
						continue;
					}
				}
				Type valueType = plug.field != null ? plug.field.FieldType : plug.property.PropertyType;
				try
				{
					plug.endValue = ConvertTo(property.Value, valueType);
				}
				catch (Exception)
				{
					Debug.LogWarning("HOTween: can't tween " + type.Name + "." + property.Key + " of type " + valueType.Name + " to " + property.Value);
					continue;
				}
				plug.startValue = plug.field != null ? plug.field.GetValue(target) : plug.property.GetValue(target);
				plugs.Add(plug);
			}
		}

		private static object ConvertTo(object in_value, Type in_type)
		{
			if (in_value == null || in_type.IsInstanceOfType(in_value))
				return in_value;
			if (in_value is Vector3 && in_type == typeof(Vector2))
				return (Vector2)(Vector3)in_value;
			if (in_value is Vector2 && in_type == typeof(Vector3))
				return (Vector3)(Vector2)in_value;
			return Convert.ChangeType(in_value, in_type);
		}

		private void Apply(float in_factor)
		{
			foreach (Plug plug in plugs)
			{
				object value = Interpolate(plug.startValue, plug.endValue, in_factor);
				if (plug.field != null)
					plug.field.SetValue(target, value);
				else
					plug.property.SetValue(target, value);
			}
		}

		private static object Interpolate(object in_from, object in_to, float in_factor)
		{
			if (in_to is float)
				return (float)in_from + ((float)in_to - (float)in_from) * in_factor;
			if (in_to is double)
				return (double)in_from + ((double)in_to - (double)in_from) * in_factor;
			if (in_to is int)
				return (int)Math.Round((int)in_from + ((int)in_to - (int)in_from) * (double)in_factor);
			if (in_to is Vector3)
				return (Vector3)in_from + ((Vector3)in_to - (Vector3)in_from) * in_factor;
			if (in_to is Vector2)
				return (Vector2)in_from + ((Vector2)in_to - (Vector2)in_from) * in_factor;
			if (in_to is Color)
			{
				Color from = (Color)in_from;
				Color to = (Color)in_to;
				return new Color(from.r + (to.r - from.r) * in_factor, from.g + (to.g - from.g) * in_factor, from.b + (to.b - from.b) * in_factor, from.a + (to.a - from.a) * in_factor);
			}
			// Any other value type, such as Quaternion or Rect, switches from its start to its end
			// value only once the eased factor reaches 1 here, unlike HOTween, whose plugins
			// interpolate those types.
			return in_factor >= 1f ? in_to : in_from;
		}

		private void Call(TweenDelegate.TweenCallback in_callback)
		{
			if (in_callback == null)
				return;
			try
			{
				in_callback();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	internal static class Eases
	{
		internal static float Evaluate(EaseType in_type, float in_t)
		{
			switch (in_type)
			{
				case EaseType.EaseInOutSine:
					return -0.5f * ((float)Math.Cos(Math.PI * in_t) - 1f);
				case EaseType.EaseOutElastic:
					return OutElastic(in_t);
			}
			return -in_t * (in_t - 2f);
		}

		private static float OutElastic(float in_t)
		{
			if (in_t <= 0f)
				return 0f;
			if (in_t >= 1f)
				return 1f;
			const float period = 0.3f;
			return (float)(Math.Pow(2, -10 * in_t) * Math.Sin((in_t - period / 4f) * (2 * Math.PI) / period) + 1);
		}
	}

	public static class HOTween
	{
		private sealed class Updater : MonoBehaviour
		{
			private void Update()
			{
				HOTween.Update(Time.deltaTime);
			}
		}

		private static List<Tweener> tweens = new List<Tweener>();
		private static Updater updater;
		private static bool hadUpdater;

		public static Tweener To(object p_target, float p_duration, TweenParms p_parms)
		{
			EnsureUpdater();
			Tweener tweener = new Tweener(p_target, p_duration, p_parms ?? new TweenParms());
			tweens.Add(tweener);
			return tweener;
		}

		public static int Kill(object p_target)
		{
			int count = 0;
			foreach (Tweener tweener in tweens.ToArray())
			{
				if (!ReferenceEquals(tweener.target, p_target))
					continue;
				tweener.killed = true;
				tweens.Remove(tweener);
				count++;
			}
			return count;
		}

		private static void EnsureUpdater()
		{
			if (updater != null && updater.gameObject != null)
				return;
			if (hadUpdater)
				tweens = new List<Tweener>();
			GameObject gameObject = new GameObject("HOTween");
			UnityEngine.Object.DontDestroyOnLoad(gameObject);
			updater = gameObject.AddComponent<Updater>();
			hadUpdater = true;
		}

		private static void Update(float in_deltaTime)
		{
			foreach (Tweener tweener in tweens.ToArray())
			{
				if (!tweener.Update(in_deltaTime))
					tweens.Remove(tweener);
			}
		}
	}
}

namespace Holoville.HOTween.Core
{
	/// <summary>
	/// Empty in this stub; HOTween's ABSTweenComponent carries the playback members such as Play,
	/// Pause and Kill, which the stub's tweens lack.
	/// </summary>
	public abstract class ABSTweenComponent
	{
	}
}
