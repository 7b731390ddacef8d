// The player's hands and eyes: the commands read by the host (tap, send, drag, key, contact, leave, wait, screen, quit), each
// printing what it did, and the screen as the renderer would show it (the menus' panels and the popups, with their
// visible labels and their buttons).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Hosting;

public static class Commands
{
	// Pixels a drag moves each frame, as a finger would.
	private const float DragSpeed = 40f;

	private static readonly Stopwatch clock = Stopwatch.StartNew();

	// Off in tests: the frames run as fast as they can, and requests come back before the next frame.
	public static bool realTime = true;
	public static TextWriter output = Console.Out;

	// Runs one command; false on quit.
	public static bool Execute(string in_line)
	{
		string[] words = in_line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return true;
		try
		{
			switch (words[0])
			{
				case "tap":
					Tap(Rest(in_line, 1));
					break;
				case "send":
					Send(words);
					break;
				case "drag":
					Drag(words);
					break;
				case "key":
					Key(words[1]);
					break;
				case "contact":
					Contact(words[1], words[2], true);
					break;
				case "leave":
					Contact(words[1], words[2], false);
					break;
				case "wait":
					Wait(Number(words[1]));
					break;
				case "screen":
					output.Write(Screen());
					break;
				case "quit":
					return false;
				default:
					output.WriteLine("unknown command: " + words[0] + " (tap, send, drag, key, contact, leave, wait, screen, quit)");
					break;
			}
		}
		catch (IndexOutOfRangeException)
		{
			output.WriteLine(words[0] + ": missing argument");
		}
		catch (FormatException e)
		{
			output.WriteLine(words[0] + ": " + e.Message);
		}
		return !Player.quitRequested;
	}

	// Runs frames for that much game time, no faster than real time.
	public static void Wait(float in_seconds)
	{
		float end = Time.realtimeSinceStartup + in_seconds;
		long startMilliseconds = clock.ElapsedMilliseconds;
		float startTime = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup < end - 1e-4f && !Player.quitRequested)
		{
			Player.Frame();
			if (!realTime)
			{
				// As fast as the frames can run, but the network answers in no game time.
				Stopwatch answer = Stopwatch.StartNew();
				while (Player.networkBusy && answer.ElapsedMilliseconds < 10000)
					Thread.Sleep(1);
				continue;
			}
			int ahead = (int)((Time.realtimeSinceStartup - startTime) * 1000f - (clock.ElapsedMilliseconds - startMilliseconds));
			if (ahead > 0)
				Thread.Sleep(ahead);
		}
	}

	private static string Rest(string in_line, int in_wordIndex)
	{
		string rest = in_line.Trim();
		for (int i = 0; i < in_wordIndex; i++)
		{
			int space = rest.IndexOfAny(new char[] { ' ', '\t' });
			if (space < 0)
				throw new IndexOutOfRangeException();
			rest = rest.Substring(space).Trim();
		}
		return rest;
	}

	private static float Number(string in_word)
	{
		float value;
		if (!float.TryParse(in_word, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			throw new FormatException("not a number: " + in_word);
		return value;
	}

	#region Tap, send, drag, key, contact

	// A UI object is tapped through NGUI; a world object, or a point of the screen given as X,Y, with the finger.
	private static void Tap(string in_name)
	{
		Vector2 point;
		if (TryPoint(in_name, out point))
		{
			FingerTap(point);
			output.WriteLine("tap: at " + point.x + "," + point.y);
			return;
		}
		string note;
		GameObject target = Find(in_name, true, out note);
		if (target == null)
		{
			output.WriteLine("tap: " + note);
			return;
		}
		if (!IsUI(target))
		{
			if (!ScreenPointOf(target, out point))
			{
				output.WriteLine("tap: no main camera sees " + Path(target));
				return;
			}
			FingerTap(point);
			output.WriteLine("tap: " + target.name + " (" + Path(target) + ") at " + Mathf.Round(point.x) + "," + Mathf.Round(point.y) + note);
			return;
		}
		Collider collider = target.GetComponent<Collider>();
		if (collider == null || !collider.enabled)
		{
			output.WriteLine("tap: " + Path(target) + (collider == null ? " has no collider: it is not a touch target" : "'s collider is off: it takes no touch"));
			return;
		}
		if (!UICamera.Tap(target))
		{
			output.WriteLine("tap: " + Path(target) + " can't be touched: no enabled UI camera sees its layer (is a popup in front?)");
			return;
		}
		output.WriteLine("tap: " + target.name + " (" + Path(target) + ")" + note);
		Player.Frame();
	}

	private static void Send(string[] in_words)
	{
		string note;
		GameObject target = Find(in_words[1], false, out note);
		if (target == null)
		{
			output.WriteLine("send: " + note);
			return;
		}
		string message = in_words[2];
		object argument = null;
		if (in_words.Length > 3)
		{
			float number;
			bool flag;
			if (float.TryParse(in_words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				argument = number;
			else if (bool.TryParse(in_words[3], out flag))
				argument = flag;
			else
				argument = in_words[3];
		}
		bool received = HasReceiver(target, message);
		target.SendMessage(message, argument, SendMessageOptions.DontRequireReceiver);
		output.WriteLine("send: " + message + "(" + (argument != null ? Convert.ToString(argument, CultureInfo.InvariantCulture) : string.Empty) + ") to " + Path(target) + note + (received ? string.Empty : ": nothing there answers it"));
		Player.Frame();
	}

	private static bool HasReceiver(GameObject in_target, string in_message)
	{
		foreach (MonoBehaviour behaviour in in_target.GetComponents<MonoBehaviour>())
		{
			for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (method.Name == in_message)
						return true;
				}
			}
		}
		return false;
	}

	// A UI object is dragged through NGUI; a world object, or a point of the screen given as X,Y, with the finger. The
	// finger moves by DX DY, or to the screen point X,Y.
	private static void Drag(string[] in_words)
	{
		Vector2 destination = Vector2.zero;
		bool toPoint = in_words.Length == 3 && TryPoint(in_words[2], out destination);
		Vector2 delta = toPoint ? Vector2.zero : new Vector2(Number(in_words[2]), Number(in_words[3]));
		Vector2 point;
		if (TryPoint(in_words[1], out point))
		{
			if (toPoint)
				delta = destination - point;
			Finger(point, delta);
			output.WriteLine("drag: from " + point.x + "," + point.y + " by " + delta.x + "," + delta.y);
			return;
		}
		string note;
		GameObject target = Find(in_words[1], true, out note);
		if (target == null)
		{
			output.WriteLine("drag: " + note);
			return;
		}
		if (IsUI(target))
		{
			if (!UICamera.BeginTouch(target))
			{
				output.WriteLine("drag: " + Path(target) + " can't be touched: no enabled UI camera sees its layer (is a popup in front?)");
				return;
			}
			// The finger on the UI is the one the game's scripts read too; a frame runs at each step.
			point = UICamera.currentTouch.pos;
			if (toPoint)
				delta = destination - point;
			Player.Touch(point, true);
			Player.Frame();
			int steps = UICamera.DragSteps(delta);
			for (int i = 1; i <= steps; i++)
			{
				UICamera.MoveTouch(delta / steps);
				Player.Touch(point + delta * ((float)i / steps), true);
				Player.Frame();
			}
			UICamera.EndTouch();
			Player.Touch(point + delta, false);
			Player.Frame();
		}
		else
		{
			if (!ScreenPointOf(target, out point))
			{
				output.WriteLine("drag: no main camera sees " + Path(target));
				return;
			}
			if (toPoint)
				delta = destination - point;
			Finger(point, delta);
		}
		output.WriteLine("drag: " + target.name + " (" + Path(target) + ") from " + Mathf.Round(point.x) + "," + Mathf.Round(point.y) + " by " + Mathf.Round(delta.x) + "," + Mathf.Round(delta.y) + note);
	}

	private static bool TryPoint(string in_word, out Vector2 out_point)
	{
		string[] point = in_word.Split(',');
		float x = 0f, y = 0f;
		bool parsed = point.Length == 2 && float.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
		out_point = new Vector2(x, y);
		return parsed;
	}

	// Where the main camera shows a world object (its collider's centre when it has one).
	private static bool ScreenPointOf(GameObject in_target, out Vector2 out_point)
	{
		out_point = Vector2.zero;
		Camera camera = Camera.main;
		if (camera == null)
			return false;
		Collider collider = in_target.GetComponent<Collider>();
		Vector3 screen = camera.WorldToScreenPoint(collider != null ? collider.bounds.center : in_target.transform.position);
		out_point = new Vector2(screen.x, screen.y);
		return true;
	}

	// A finger put down and lifted.
	private static void FingerTap(Vector2 in_point)
	{
		Player.Touch(in_point, true);
		Player.Frame();
		Player.Touch(in_point, false);
		Player.Frame();
	}

	// A finger put down, moved a little each frame, and lifted.
	private static void Finger(Vector2 in_start, Vector2 in_delta)
	{
		Player.Touch(in_start, true);
		Player.Frame();
		int steps = Mathf.Max(2, (int)Math.Ceiling(in_delta.magnitude / DragSpeed));
		for (int i = 1; i <= steps; i++)
		{
			Player.Touch(in_start + in_delta * ((float)i / steps), true);
			Player.Frame();
		}
		Player.Touch(in_start + in_delta, false);
		Player.Frame();
	}

	private static bool IsUI(GameObject in_target)
	{
		foreach (UICamera uiCamera in UnityEngine.Object.FindObjectsOfType<UICamera>())
		{
			Camera camera = uiCamera.GetComponent<Camera>();
			if (camera != null && (camera.cullingMask & (1 << in_target.layer)) != 0)
				return true;
		}
		return false;
	}

	private static void Key(string in_key)
	{
		KeyCode key;
		if (!Enum.TryParse<KeyCode>(in_key, true, out key))
		{
			output.WriteLine("key: unknown key " + in_key + " (" + string.Join(", ", Enum.GetNames(typeof(KeyCode))) + ")");
			return;
		}
		Player.Key(key, true);
		Player.Frame();
		Player.Key(key, false);
		Player.Frame();
		output.WriteLine("key: " + key + (key == KeyCode.Escape ? " (the back key)" : string.Empty));
	}

	// A's collider enters B's trigger, or leaves it; in a Box2D level, A's body begins touching B's.
	private static void Contact(string in_a, string in_b, bool in_enter)
	{
		string command = in_enter ? "contact: " : "leave: ";
		string noteA, noteB;
		GameObject a = Find(in_a, false, out noteA);
		GameObject b = Find(in_b, false, out noteB);
		if (a == null || b == null)
		{
			output.WriteLine(command + (a == null ? noteA : noteB));
			return;
		}
		Collider colliderA = a.GetComponentInChildren<Collider>();
		Collider colliderB = b.GetComponentInChildren<Collider>();
		if (colliderA == null || colliderB == null)
		{
			// A level in Box2D physics has bodies in place of its colliders: the two bodies begin touching.
			B2DBody bodyA = a.GetComponentInParent<B2DBody>();
			B2DBody bodyB = b.GetComponentInParent<B2DBody>();
			if (bodyA != null && bodyB != null && in_enter)
			{
				bool touching = B2DWorld.BeginContact(bodyA, bodyB);
				output.WriteLine(command + Path(bodyA.gameObject) + (touching ? " touches " : " can't touch (a body is off) ") + Path(bodyB.gameObject) + noteA + noteB);
				Player.Frame();
				return;
			}
			output.WriteLine(command + Path(colliderA == null ? a : b) + " has no collider");
			return;
		}
		if (in_enter)
			Contacts.TriggerEnter(colliderA, colliderB);
		else
			Contacts.TriggerExit(colliderA, colliderB);
		output.WriteLine(command + Path(colliderA.gameObject) + (in_enter ? " enters " : " leaves ") + Path(colliderB.gameObject) + noteA + noteB);
		Player.Frame();
	}

	#endregion

	#region Finding what is named

	// The active object of that name or path; else, for a tap, the button that a visible text belongs to. When several
	// match, the one in the front popup, then one that a UI camera can touch, then one in the current panel.
	public static GameObject Find(string in_name, bool in_byText, out string out_note)
	{
		out_note = string.Empty;
		List<GameObject> found = new List<GameObject>();
		foreach (GameObject gameObject in Player.LiveGameObjects())
		{
			if (gameObject.activeInHierarchy && (gameObject.name == in_name || (in_name.Contains("/") && ("/" + Path(gameObject)).EndsWith("/" + in_name))))
				found.Add(gameObject);
		}
		if (found.Count == 0)
		{
			foreach (GameObject gameObject in Player.LiveGameObjects())
			{
				if (gameObject.activeInHierarchy && string.Equals(gameObject.name, in_name, StringComparison.OrdinalIgnoreCase))
					found.Add(gameObject);
			}
		}
		if (found.Count == 0 && in_byText)
		{
			foreach (UILabel label in UnityEngine.Object.FindObjectsOfType<UILabel>())
			{
				if (IsVisible(label) && string.Equals(label.text.Trim(), in_name, StringComparison.OrdinalIgnoreCase))
				{
					GameObject button = ButtonOf(label);
					if (button != null && !found.Contains(button))
						found.Add(button);
				}
			}
		}
		if (found.Count == 0)
		{
			out_note = "nothing active is named '" + in_name + "'" + (in_byText ? " or shows that text" : string.Empty);
			return null;
		}
		GameObject best = found[0];
		int bestRank = Rank(best);
		int ties = 1;
		for (int i = 1; i < found.Count; i++)
		{
			int rank = Rank(found[i]);
			if (rank > bestRank)
			{
				best = found[i];
				bestRank = rank;
				ties = 1;
			}
			else if (rank == bestRank)
			{
				ties++;
			}
		}
		if (found.Count > 1)
			out_note = " [" + found.Count + " match '" + in_name + "'" + (ties > 1 ? "; took the first of " + ties + " alike" : "; took the one " + RankName(bestRank)) + "]";
		return best;
	}

	private static int Rank(GameObject in_object)
	{
		Popup popup = NGUITools.FindInParents<Popup>(in_object);
		if (popup != null && popup.gameObject.layer == PopupManager.activeLayer)
			return 3;
		if (IsTouchable(in_object))
			return 2;
		MainMenuManager mainMenu = UnityEngine.Object.FindObjectOfType<MainMenuManager>();
		if (mainMenu != null && mainMenu.currentPanel != null && in_object.transform.IsChildOf(mainMenu.currentPanel.transform))
			return 1;
		return 0;
	}

	private static string RankName(int in_rank)
	{
		switch (in_rank)
		{
			case 3:
				return "in the front popup";
			case 2:
				return "that can be touched";
			case 1:
				return "in the current panel";
			default:
				return "found first";
		}
	}

	private static bool IsTouchable(GameObject in_object)
	{
		foreach (UICamera uiCamera in UnityEngine.Object.FindObjectsOfType<UICamera>())
		{
			Camera camera = uiCamera.GetComponent<Camera>();
			if (uiCamera.enabled && camera != null && (camera.cullingMask & uiCamera.eventReceiverMask & (1 << in_object.layer)) != 0)
				return true;
		}
		return false;
	}

	// The button a text is on: the only one in the smallest group holding the text, up to its panel or popup, or none
	// when that group's own button is hidden.
	private static GameObject ButtonOf(UILabel in_label)
	{
		for (Transform node = in_label.transform; node != null; node = node.parent)
		{
			List<GameObject> buttons = Buttons(node);
			if (buttons.Count == 1)
				return buttons[0];
			if (buttons.Count > 1 || node.GetComponentsInChildren<Collider>(true).Length > 0 || node.GetComponent<BasePanel>() != null || node.GetComponent<Popup>() != null)
				return null;
		}
		return null;
	}

	// The active touch targets under the object that answer a touch (a message, a checkbox, a slider or the game's own
	// OnClick or OnPress).
	private static List<GameObject> Buttons(Transform in_root)
	{
		List<GameObject> buttons = new List<GameObject>();
		foreach (Collider collider in in_root.GetComponentsInChildren<Collider>())
		{
			GameObject gameObject = collider.gameObject;
			if (!collider.enabled || !gameObject.activeInHierarchy || buttons.Contains(gameObject))
				continue;
			bool answers = gameObject.GetComponent<UIButtonMessage>() != null || gameObject.GetComponent<UICheckbox>() != null || gameObject.GetComponent<UISlider>() != null;
			foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
			{
				if (behaviour.GetType().Assembly == typeof(GameManager).Assembly && (behaviour.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null))
					answers = true;
			}
			if (answers)
				buttons.Add(gameObject);
		}
		return buttons;
	}

	public static string Path(GameObject in_object)
	{
		return NGUITools.GetHierarchy(in_object);
	}

	#endregion

	#region The screen

	// The menus' current panel and the panels always shown, then the popups from the front one, each with its visible
	// texts and its buttons; and the level when one is loaded.
	public static string Screen()
	{
		StringBuilder text = new StringBuilder();
		MainMenuManager mainMenu = UnityEngine.Object.FindObjectOfType<MainMenuManager>();
		if (mainMenu != null && mainMenu.panelsParent != null)
		{
			if (mainMenu.currentPanel != null)
				Describe(text, "panel " + mainMenu.currentPanel.name, mainMenu.currentPanel.transform, true);
			foreach (Transform child in mainMenu.panelsParent.transform)
			{
				BasePanel panel = child.GetComponent<BasePanel>();
				if (panel != null && panel != mainMenu.currentPanel && child.gameObject.activeInHierarchy)
					Describe(text, "panel " + panel.name, panel.transform, false);
			}
		}
		List<Popup> popups = new List<Popup>();
		foreach (GameObject gameObject in Player.LiveGameObjects())
		{
			Popup popup = gameObject.GetComponent<Popup>();
			if (popup != null && gameObject.transform.parent == null && gameObject.activeInHierarchy)
				popups.Add(popup);
		}
		popups.Sort(delegate(Popup a, Popup b)
		{
			bool frontA = a.gameObject.layer == PopupManager.activeLayer;
			bool frontB = b.gameObject.layer == PopupManager.activeLayer;
			if (frontA != frontB)
				return frontA ? -1 : 1;
			return a.popupPriority.CompareTo(b.popupPriority);
		});
		foreach (Popup popup in popups)
		{
			string state = popup.gameObject.layer == PopupManager.activeLayer ? ", front" : ", waiting";
			Describe(text, "popup " + popup.name + " (" + popup.popupPriority + state + ")", popup.transform, true);
		}
		GameManager gameManager = UnityEngine.Object.FindObjectOfType<GameManager>();
		if (gameManager != null && gameManager.vehicle != null && !string.IsNullOrEmpty(gameManager.vehicle.levelName))
		{
			text.AppendLine("level " + gameManager.vehicle.levelName + " (" + gameManager.gameStatus + ", " + gameManager.vehicle.allParts.Count + " parts)");
			if (gameManager.vehicle.allParts.Count > 0)
				text.AppendLine("  parts: " + Parts(gameManager.vehicle));
			TestCameraFollower follower = gameManager.vehicle.cameraFollower;
			if (follower != null)
				text.AppendLine("  camera " + string.Join("+", follower.contextualSettings.GetContext().conditions) + (follower.enabled && follower.target != null ? ", following " + follower.target.name : ", free") + ", at " + follower.transform.position);
		}
		if (text.Length == 0)
			text.AppendLine("(nothing is shown)");
		return text.ToString();
	}

	// The vehicle's parts by type: how many beams and connectors, and each other part with its place (a wheel with its
	// drive direction too).
	private static string Parts(TestVehicleInput in_vehicle)
	{
		List<string> parts = new List<string>();
		foreach (VehiclePartType partType in in_vehicle.partTypes)
		{
			int count = 0;
			foreach (BaseVehiclePart part in in_vehicle.allParts)
			{
				if (part == null || part.GetCategoryName() != partType.name)
					continue;
				count++;
				if (part is ChassisPart || part is Connector)
					continue;
				Vector3 position = part.transform.position;
				Wheel wheel = part as Wheel;
				parts.Add(part.name + " at " + position.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + position.y.ToString("0.0", CultureInfo.InvariantCulture) + (wheel != null ? " " + wheel.wheelPower : string.Empty));
			}
			if (count > 0 && (partType.name == "Chassis" || partType.name == "Connectors"))
				parts.Add(count + " " + partType.name);
		}
		return string.Join(", ", parts);
	}

	private static void Describe(StringBuilder inout_text, string in_title, Transform in_root, bool in_always)
	{
		List<string> labels = new List<string>();
		Dictionary<GameObject, string> texts = new Dictionary<GameObject, string>();
		foreach (UILabel label in in_root.GetComponentsInChildren<UILabel>())
		{
			if (!IsVisible(label))
				continue;
			labels.Add(label.text.Replace("\n", " "));
			GameObject button = ButtonOf(label);
			if (button != null && !texts.ContainsKey(button))
				texts[button] = label.text.Replace("\n", " ");
		}
		List<string> buttons = new List<string>();
		foreach (GameObject button in Buttons(in_root))
			buttons.Add(texts.ContainsKey(button) ? button.name + " \"" + texts[button] + "\"" : button.name);
		if (!in_always && labels.Count == 0 && buttons.Count == 0)
			return;
		inout_text.AppendLine(in_title);
		if (labels.Count > 0)
			inout_text.AppendLine("  " + string.Join(" | ", labels));
		if (buttons.Count > 0)
			inout_text.AppendLine("  buttons: " + string.Join(", ", buttons));
	}

	private static bool IsVisible(UILabel in_label)
	{
		if (!in_label.enabled || !in_label.gameObject.activeInHierarchy || string.IsNullOrEmpty(in_label.text) || in_label.alpha <= 0.01f)
			return false;
		UIPanel panel = NGUITools.FindInParents<UIPanel>(in_label.gameObject);
		return panel == null || panel.alpha > 0.01f;
	}

	#endregion
}
