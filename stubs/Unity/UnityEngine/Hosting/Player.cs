// The Unity player's own part of the engine stand-in: the one scene, the messages called by name, the frame loop
// (Awake/OnEnable/Start, FixedUpdate at the fixed step, Update, coroutines, LateUpdate, end of frame, destroys),
// scene and level loading, and what the host feeds in. Not a Unity API: the host and the tests drive it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Hosting
{
	public static class Player
	{
		private static List<GameObject> gameObjects = new List<GameObject>();
		private static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		private static List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
		private static List<Coroutine> coroutines = new List<Coroutine>();
		private static List<Invocation> invocations = new List<Invocation>();
		private static List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
		private static List<GameObject> loadedDuringLoad = new List<GameObject>();
		private static ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();
		private static Dictionary<string, MethodInfo> methodCache = new Dictionary<string, MethodInfo>();
		private static List<string> pendingLevels = new List<string>();
		private static int loadDepth;
		private static float fixedAccumulator;

		// Loads a level by name into the scene (Application.LoadLevel/LoadLevelAdditive hand on to it).
		public static Action<string> levelLoader;
		// Answers a Resources.Load of a path that was not registered (null when there is nothing there).
		public static Func<string, Type, Object> resourceLoader;
		// Called at each fixed step after FixedUpdate: the physics stand-ins move their bodies there.
		public static event Action physicsStep;
		public static bool quitRequested;

		// True while an HTTP request or WWW of the game is on its way.
		public static bool networkBusy
		{
			get { return LocalNetwork.pending > 0; }
		}

		public static void Reset()
		{
			foreach (GameObject gameObject in gameObjects.ToArray())
			{
				gameObject.destroyed = true;
				foreach (Component component in gameObject.components)
					component.destroyed = true;
			}
			gameObjects = new List<GameObject>();
			behaviours = new List<MonoBehaviour>();
			pendingStart = new List<MonoBehaviour>();
			coroutines = new List<Coroutine>();
			invocations = new List<Invocation>();
			pendingDestroy = new List<KeyValuePair<Object, float>>();
			loadedDuringLoad = new List<GameObject>();
			mainThreadQueue = new ConcurrentQueue<Action>();
			pendingLevels = new List<string>();
			loadDepth = 0;
			fixedAccumulator = 0f;
			quitRequested = false;
			physicsStep = null;
			Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
			Application.lastOpenedURL = null;
			Resources.registry.Clear();
			ResetPlugIns();
			Input.Reset();
			Time.Reset();
			PlayerPrefs.Reload();
		}

		// The plug-in stand-ins' static state (events, sessions, banks...) starts anew, as in a new process: the first reset
		// notes each static field's first value, later ones put it back (a collection comes back new and empty).
		private static Dictionary<FieldInfo, object> plugInStatics;

		private static void ResetPlugIns()
		{
			if (plugInStatics == null)
			{
				plugInStatics = new Dictionary<FieldInfo, object>();
				foreach (Type type in typeof(Player).Assembly.GetTypes())
				{
					if (type.Namespace != null && type.Namespace.StartsWith("UnityEngine") || type.IsGenericTypeDefinition)
						continue;
					foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (!field.IsLiteral && !field.IsInitOnly)
							plugInStatics[field] = field.GetValue(null);
					}
				}
				return;
			}
			foreach (KeyValuePair<FieldInfo, object> pair in plugInStatics)
			{
				object value = pair.Value;
				if (value is IList || value is IDictionary)
					value = Activator.CreateInstance(value.GetType());
				pair.Key.SetValue(null, value);
			}
		}

		// Objects made between BeginLoad and EndLoad get their fields set before their Awake, as a scene's do.
		public static void BeginLoad()
		{
			loadDepth++;
		}

		public static void EndLoad()
		{
			if (--loadDepth > 0)
				return;
			List<GameObject> loaded = loadedDuringLoad;
			loadedDuringLoad = new List<GameObject>();
			foreach (GameObject gameObject in loaded)
			{
				if (gameObject.isLive && gameObject.activeInHierarchy)
					SetActiveTree(gameObject, true);
			}
		}

		public static void RegisterResource(string in_path, Object in_asset)
		{
			GameObject gameObject = in_asset as GameObject;
			if (gameObject != null)
				gameObject.isAsset = true;
			Resources.registry[in_path] = in_asset;
		}

		// An asset that no Resources path names (a prefab that a scene's objects refer to): no messages, not found.
		public static void RegisterAsset(GameObject in_asset)
		{
			in_asset.isAsset = true;
		}

		public static void RunOnMainThread(Action in_action)
		{
			mainThreadQueue.Enqueue(in_action);
		}

		// One frame of the player: the time step is the fixed step.
		public static void Frame()
		{
			Time.BeginFrame();
			LoadPendingLevels();
			RunStarts();
			fixedAccumulator += Time.deltaTime;
			while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f && Time.fixedDeltaTime > 0f)
			{
				fixedAccumulator -= Time.fixedDeltaTime;
				Time.fixedTime += Time.fixedDeltaTime;
				CallOnAll("FixedUpdate");
				if (physicsStep != null)
					physicsStep();
				ResumeCoroutines((x) => x is WaitForFixedUpdate);
			}
			Action action;
			while (mainThreadQueue.TryDequeue(out action))
				Protect(action);
			RunStarts();
			CallOnAll("Update");
			RunInvocations();
			ResumeCoroutines(IsReadyInUpdate);
			RunStarts();
			CallOnAll("LateUpdate");
			ResumeCoroutines((x) => x is WaitForEndOfFrame);
			RunDestroys();
			Input.EndFrame();
		}

		public static void Run(float in_seconds)
		{
			float end = Time.realtimeSinceStartup + in_seconds;
			while (Time.realtimeSinceStartup < end - 1e-4f && !quitRequested)
				Frame();
		}

		// Input from the host (the touch screen's part): the mouse stands in for one finger.
		public static void Touch(Vector2 in_position, bool in_down)
		{
			Input.SetMouse(in_position, in_down);
		}

		public static void Key(KeyCode in_key, bool in_down)
		{
			Input.SetKey(in_key, in_down);
		}

		public static IEnumerable<GameObject> LiveGameObjects()
		{
			foreach (GameObject gameObject in gameObjects.ToArray())
			{
				if (gameObject.isLive)
					yield return gameObject;
			}
		}

		// Every live component of a type; the inactive ones only when asked for.
		public static IEnumerable<Object> FindLive(Type in_type, bool in_includeInactive)
		{
			foreach (GameObject gameObject in LiveGameObjects())
			{
				if (!in_includeInactive && !gameObject.activeInHierarchy)
					continue;
				if (in_type.IsInstanceOfType(gameObject))
					yield return gameObject;
				foreach (Component component in gameObject.components.ToArray())
				{
					if (in_type.IsInstanceOfType(component))
						yield return component;
				}
			}
		}

		public static GameObject FindGameObject(string in_name)
		{
			string path = in_name.TrimStart('/');
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash);
			foreach (GameObject gameObject in LiveGameObjects())
			{
				if (gameObject.name != first || !gameObject.activeInHierarchy)
					continue;
				if (in_name.StartsWith("/") && gameObject.transform.parent != null)
					continue;
				if (slash < 0)
					return gameObject;
				Transform found = gameObject.transform.Find(path.Substring(slash + 1));
				if (found != null && found.gameObject.activeInHierarchy)
					return found.gameObject;
			}
			return null;
		}

		internal static Type FindType(string in_name)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type type = assembly.GetType(in_name, false);
				if (type != null)
					return type;
			}
			return null;
		}

		internal static void Register(GameObject in_gameObject)
		{
			gameObjects.Add(in_gameObject);
			if (loadDepth > 0)
				loadedDuringLoad.Add(in_gameObject);
		}

		internal static void ComponentAdded(Component in_component)
		{
			MonoBehaviour behaviour = in_component as MonoBehaviour;
			if (behaviour == null)
				return;
			Cloner.FillSerializedDefaults(behaviour, 0);
			behaviours.Add(behaviour);
			GameObject gameObject = in_component.gameObject;
			if (loadDepth > 0 && !loadedDuringLoad.Contains(gameObject))
				loadedDuringLoad.Add(gameObject);
			if (loadDepth > 0 || !gameObject.isLive || !gameObject.activeInHierarchy)
				return;
			Activate(behaviour);
		}

		private static void Activate(MonoBehaviour in_behaviour)
		{
			if (!in_behaviour.awoken)
			{
				in_behaviour.awoken = true;
				Call(in_behaviour, "Awake");
				if (!in_behaviour.started)
					pendingStart.Add(in_behaviour);
			}
			if (in_behaviour.enabledValue && !in_behaviour.enableNotified && !in_behaviour.destroyed && in_behaviour.gameObject.activeInHierarchy)
			{
				in_behaviour.enableNotified = true;
				Call(in_behaviour, "OnEnable");
			}
		}

		private static void Deactivate(MonoBehaviour in_behaviour, bool in_stopCoroutines)
		{
			if (in_stopCoroutines)
				StopCoroutines(in_behaviour);
			if (!in_behaviour.enableNotified)
				return;
			in_behaviour.enableNotified = false;
			Call(in_behaviour, "OnDisable");
		}

		// A GameObject became active or inactive in the hierarchy: the messages go down its active children, as in Unity.
		private static void SetActiveTree(GameObject in_gameObject, bool in_active)
		{
			foreach (Component component in in_gameObject.components.ToArray())
			{
				MonoBehaviour behaviour = component as MonoBehaviour;
				if (behaviour == null || behaviour.destroyed)
					continue;
				if (in_active && in_gameObject.activeInHierarchy)
					Activate(behaviour);
				else if (!in_active)
					Deactivate(behaviour, true);
			}
			foreach (Transform child in in_gameObject.transform.children.ToArray())
			{
				if (child.gameObject.activeSelf)
					SetActiveTree(child.gameObject, in_active);
			}
		}

		private static bool IsLoading(GameObject in_gameObject)
		{
			if (loadDepth == 0)
				return false;
			for (Transform t = in_gameObject.transform; t != null; t = t.parentValue)
			{
				if (loadedDuringLoad.Contains(t.gameObject))
					return true;
			}
			return false;
		}

		internal static void ActiveChanged(GameObject in_gameObject, bool in_wasActive)
		{
			bool isActive = in_gameObject.activeInHierarchy;
			if (isActive == in_wasActive || !in_gameObject.isLive || IsLoading(in_gameObject))
				return;
			SetActiveTree(in_gameObject, isActive);
		}

		internal static void EnabledChanged(Behaviour in_behaviour)
		{
			MonoBehaviour behaviour = in_behaviour as MonoBehaviour;
			if (behaviour == null || !behaviour.awoken || !behaviour.gameObject.activeInHierarchy || !behaviour.gameObject.isLive)
				return;
			if (behaviour.enabledValue)
				Activate(behaviour);
			else
				Deactivate(behaviour, false);
		}

		private static void RunStarts()
		{
			while (true)
			{
				List<MonoBehaviour> ready = new List<MonoBehaviour>();
				foreach (MonoBehaviour behaviour in pendingStart)
				{
					if (!behaviour.destroyed && behaviour.enabledValue && behaviour.gameObject.activeInHierarchy && behaviour.gameObject.isLive)
						ready.Add(behaviour);
				}
				if (ready.Count == 0)
					return;
				foreach (MonoBehaviour behaviour in ready)
				{
					pendingStart.Remove(behaviour);
					if (behaviour.started)
						continue;
					behaviour.started = true;
					Call(behaviour, "Start");
				}
			}
		}

		private static void CallOnAll(string in_methodName)
		{
			foreach (MonoBehaviour behaviour in behaviours.ToArray())
			{
				if (behaviour.started && !behaviour.destroyed && behaviour.enabledValue && behaviour.gameObject.activeInHierarchy && behaviour.gameObject.isLive)
					Call(behaviour, in_methodName);
			}
		}

		// The method of that name on the most derived type that has one, private or public.
		private static MethodInfo FindMethod(Type in_type, string in_methodName, bool in_withArgument)
		{
			string key = in_type.FullName + "." + in_methodName + (in_withArgument ? "/1" : "/0");
			MethodInfo found;
			if (methodCache.TryGetValue(key, out found))
				return found;
			for (Type type = in_type; type != null && found == null; type = type.BaseType)
			{
				MethodInfo withoutArgument = null;
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (method.Name != in_methodName || method.IsGenericMethodDefinition)
						continue;
					int count = method.GetParameters().Length;
					if (count == 1 && in_withArgument)
						found = method;
					else if (count == 0)
						withoutArgument = method;
				}
				if (found == null)
					found = withoutArgument;
			}
			methodCache[key] = found;
			return found;
		}

		// Calls a method by name like Unity's messages; an exception is logged and the frame goes on.
		internal static object Invoke(Component in_target, string in_methodName, object in_value, bool in_withArgument)
		{
			MethodInfo method = FindMethod(in_target.GetType(), in_methodName, in_withArgument);
			if (method == null)
				return null;
			object[] arguments = method.GetParameters().Length == 1 ? new object[] { in_value } : null;
			try
			{
				return method.Invoke(in_target, arguments);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
			catch (ArgumentException e)
			{
				Debug.LogException(e);
			}
			return null;
		}

		private static void Call(MonoBehaviour in_behaviour, string in_methodName)
		{
			MethodInfo method = FindMethod(in_behaviour.GetType(), in_methodName, false);
			if (method == null)
				return;
			object result = Invoke(in_behaviour, in_methodName, null, false);
			IEnumerator routine = result as IEnumerator;
			// A Start or any On... method that returns an IEnumerator is run as a coroutine; this
			// includes OnEnable, which Unity does not allow to be a coroutine.
			if (routine != null && (in_methodName == "Start" || in_methodName.StartsWith("On")))
				in_behaviour.StartCoroutine(routine);
		}

		internal static bool SendMessageTo(GameObject in_gameObject, string in_methodName, object in_value)
		{
			if (!in_gameObject.activeInHierarchy || in_gameObject.destroyed)
				return false;
			bool received = false;
			foreach (Component component in in_gameObject.components.ToArray())
			{
				if (!(component is MonoBehaviour) || component.destroyed)
					continue;
				if (FindMethod(component.GetType(), in_methodName, in_value != null) == null)
					continue;
				received = true;
				object result = Invoke(component, in_methodName, in_value, in_value != null);
				IEnumerator routine = result as IEnumerator;
				if (routine != null)
					((MonoBehaviour)component).StartCoroutine(routine);
			}
			return received;
		}

		private static void Protect(Action in_action)
		{
			try
			{
				in_action();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		// Coroutines

		internal static void StartCoroutine(Coroutine in_coroutine)
		{
			coroutines.Add(in_coroutine);
			Advance(in_coroutine);
		}

		internal static void StopCoroutines(MonoBehaviour in_owner)
		{
			foreach (Coroutine coroutine in coroutines.ToArray())
			{
				if (coroutine.owner == (object)in_owner)
				{
					coroutine.done = true;
					coroutines.Remove(coroutine);
				}
			}
		}

		private static void Advance(Coroutine in_coroutine)
		{
			while (!in_coroutine.done)
			{
				IEnumerator top = in_coroutine.stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					more = false;
					in_coroutine.stack.Clear();
					in_coroutine.stack.Push(top);
				}
				if (in_coroutine.done)
					return;
				if (!more)
				{
					in_coroutine.stack.Pop();
					if (in_coroutine.stack.Count == 0)
					{
						in_coroutine.done = true;
						coroutines.Remove(in_coroutine);
						return;
					}
					continue;
				}
				object yielded = top.Current;
				IEnumerator nested = yielded as IEnumerator;
				if (nested != null)
				{
					in_coroutine.stack.Push(nested);
					continue;
				}
				in_coroutine.waitingOn = yielded;
				in_coroutine.yieldFrame = Time.frameCount;
				WaitForSeconds seconds = yielded as WaitForSeconds;
				if (seconds != null)
					in_coroutine.resumeTime = Time.time + seconds.seconds;
				return;
			}
		}

		private static bool IsReadyInUpdate(object in_waitingOn)
		{
			if (in_waitingOn is WaitForFixedUpdate || in_waitingOn is WaitForEndOfFrame)
				return false;
			IAsyncWait wait = in_waitingOn as IAsyncWait;
			if (wait != null)
				return !wait.keepWaiting;
			Coroutine other = in_waitingOn as Coroutine;
			if (other != null)
				return other.done;
			return true;
		}

		private static void ResumeCoroutines(Predicate<object> in_ready)
		{
			foreach (Coroutine coroutine in coroutines.ToArray())
			{
				if (coroutine.done)
					continue;
				MonoBehaviour owner = coroutine.owner;
				if (owner.destroyed || !owner.gameObject.activeInHierarchy)
				{
					coroutine.done = true;
					coroutines.Remove(coroutine);
					continue;
				}
				if (!in_ready(coroutine.waitingOn))
					continue;
				if (coroutine.yieldFrame == Time.frameCount && !(coroutine.waitingOn is WaitForEndOfFrame))
					continue;
				if (coroutine.waitingOn is WaitForSeconds && Time.time < coroutine.resumeTime)
					continue;
				Advance(coroutine);
			}
		}

		// Invoke and InvokeRepeating

		internal static void AddInvocation(Invocation in_invocation)
		{
			invocations.Add(in_invocation);
		}

		internal static void CancelInvocations(MonoBehaviour in_owner, string in_methodName)
		{
			invocations.RemoveAll((x) => x.owner == (object)in_owner && (in_methodName == null || x.methodName == in_methodName));
		}

		internal static bool IsInvoking(MonoBehaviour in_owner, string in_methodName)
		{
			return invocations.Exists((x) => x.owner == (object)in_owner && x.methodName == in_methodName);
		}

		private static void RunInvocations()
		{
			foreach (Invocation invocation in invocations.ToArray())
			{
				if (invocation.owner.destroyed)
				{
					invocations.Remove(invocation);
					continue;
				}
				if (Time.time < invocation.time || !invocation.owner.gameObject.activeInHierarchy)
					continue;
				if (invocation.repeatRate > 0f)
					invocation.time += invocation.repeatRate;
				else
					invocations.Remove(invocation);
				Invoke(invocation.owner, invocation.methodName, null, false);
			}
		}

		// Destroy

		internal static void ScheduleDestroy(Object in_object, float in_delay)
		{
			pendingDestroy.Add(new KeyValuePair<Object, float>(in_object, Time.time + in_delay));
		}

		private static void RunDestroys()
		{
			foreach (KeyValuePair<Object, float> entry in pendingDestroy.ToArray())
			{
				if (entry.Value > Time.time)
					continue;
				pendingDestroy.Remove(entry);
				if (!entry.Key.destroyed)
					DestroyNow(entry.Key);
			}
		}

		internal static void DestroyNow(Object in_object)
		{
			GameObject gameObject = in_object as GameObject;
			if (gameObject != null)
			{
				DestroyGameObject(gameObject, gameObject.activeInHierarchy);
				gameObject.transform.parentValue?.children.Remove(gameObject.transform);
				gameObject.transform.parentValue = null;
				return;
			}
			Component component = in_object as Component;
			if (component is Transform)
			{
				Debug.LogError("Destroying a Transform is not permitted: " + component.name);
				return;
			}
			if (component != null)
			{
				DestroyComponent(component, component.gameObject.activeInHierarchy);
				component.gameObject.components.Remove(component);
				return;
			}
			in_object.destroyed = true;
			in_object.OnDestroyed();
		}

		private static void DestroyGameObject(GameObject in_gameObject, bool in_active)
		{
			foreach (Transform child in in_gameObject.transform.children.ToArray())
				DestroyGameObject(child.gameObject, in_active && child.gameObject.activeSelf);
			foreach (Component component in in_gameObject.components.ToArray())
				DestroyComponent(component, in_active);
			in_gameObject.destroyed = true;
			gameObjects.Remove(in_gameObject);
		}

		private static void DestroyComponent(Component in_component, bool in_active)
		{
			MonoBehaviour behaviour = in_component as MonoBehaviour;
			if (behaviour != null)
			{
				StopCoroutines(behaviour);
				CancelInvocations(behaviour, null);
				Deactivate(behaviour, false);
				if (behaviour.awoken)
					Call(behaviour, "OnDestroy");
				behaviours.Remove(behaviour);
				pendingStart.Remove(behaviour);
			}
			in_component.destroyed = true;
			in_component.OnDestroyed();
		}

		// Levels

		internal static void QueueLevel(string in_name, bool in_additive)
		{
			if (!in_additive)
			{
				foreach (GameObject gameObject in LiveGameObjects())
				{
					if (gameObject.transform.parent == null && !gameObject.dontDestroyOnLoad)
						Object.Destroy(gameObject);
				}
			}
			pendingLevels.Add(in_name);
		}

		private static void LoadPendingLevels()
		{
			while (pendingLevels.Count > 0)
			{
				string name = pendingLevels[0];
				pendingLevels.RemoveAt(0);
				if (levelLoader == null)
				{
					Debug.LogError("Level '" + name + "' couldn't be loaded: no level loader");
					continue;
				}
				Application.loadedLevelName = name;
				BeginLoad();
				try
				{
					levelLoader(name);
				}
				finally
				{
					EndLoad();
				}
			}
		}
	}
}
