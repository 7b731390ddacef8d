// Stand-in for UnityEngine.MonoBehaviour and the yield instructions (Unity engine): coroutines, Invoke and
// InvokeRepeating, run by the frame loop of UnityEngine.Hosting.Player.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float in_seconds)
		{
			seconds = in_seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	// Something a coroutine can wait on until it is done (WWW, HTTP requests, asynchronous operations).
	internal interface IAsyncWait
	{
		bool keepWaiting { get; }
	}

	public class AsyncOperation : YieldInstruction, IAsyncWait
	{
		/// <summary>
		/// A public field that starts true here, so a yield on a new AsyncOperation resumes at once
		/// unless the host clears it; in Unity isDone is a read-only property that the engine sets.
		/// </summary>
		public bool isDone = true;

		bool IAsyncWait.keepWaiting
		{
			get { return !isDone; }
		}
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object waitingOn;
		internal float resumeTime;
		internal int yieldFrame;
		internal bool done;

		internal Coroutine(MonoBehaviour in_owner, IEnumerator in_routine)
		{
			owner = in_owner;
			stack.Push(in_routine);
		}
	}

	internal sealed class Invocation
	{
		internal MonoBehaviour owner;
		internal string methodName;
		internal float time;
		internal float repeatRate;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken;
		internal bool started;
		internal bool enableNotified;

		public Coroutine StartCoroutine(IEnumerator in_routine)
		{
			Coroutine coroutine = new Coroutine(this, in_routine);
			if (gameObjectValue == null || !gameObjectValue.activeInHierarchy)
			{
				// This stub logs the inactive case as a warning and returns a Coroutine already
				// marked done; Unity logs it as an error.
				Debug.LogWarning("Coroutine couldn't be started because the game object '" + name + "' is inactive");
				coroutine.done = true;
				return coroutine;
			}
			Player.StartCoroutine(coroutine);
			return coroutine;
		}

		public Coroutine StartCoroutine(string in_methodName)
		{
			return StartCoroutine(in_methodName, null);
		}

		public Coroutine StartCoroutine(string in_methodName, object in_value)
		{
			IEnumerator routine = Player.Invoke(this, in_methodName, in_value, in_value != null) as IEnumerator;
			if (routine == null)
			{
				Debug.LogError("Coroutine '" + in_methodName + "' couldn't be started on " + name);
				return null;
			}
			return StartCoroutine(routine);
		}

		public void StopAllCoroutines()
		{
			Player.StopCoroutines(this);
		}

		public void Invoke(string in_methodName, float in_time)
		{
			Player.AddInvocation(new Invocation { owner = this, methodName = in_methodName, time = Time.time + in_time, repeatRate = -1f });
		}

		public void InvokeRepeating(string in_methodName, float in_time, float in_repeatRate)
		{
			Player.AddInvocation(new Invocation { owner = this, methodName = in_methodName, time = Time.time + in_time, repeatRate = in_repeatRate });
		}

		public void CancelInvoke()
		{
			Player.CancelInvocations(this, null);
		}

		public void CancelInvoke(string in_methodName)
		{
			Player.CancelInvocations(this, in_methodName);
		}

		public bool IsInvoking(string in_methodName)
		{
			return Player.IsInvoking(this, in_methodName);
		}
	}
}
