// Stand-in for UnityEngine.Input (Unity engine): fed by the host through UnityEngine.Hosting.Player; the mouse stands in
// for one finger, as on a desktop player (no touches).
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TouchPhase
	{
		Began,
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	/// <summary>
	/// Only these few of Unity's key codes exist in this stub.
	/// </summary>
	public enum KeyCode
	{
		None = 0,
		Backspace = 8,
		Return = 13,
		Escape = 27,
		Space = 32,
		Plus = 43,
		Minus = 45,
		Equals = 61,
		A = 97,
		D = 100,
		KeypadMinus = 269,
		KeypadPlus = 270,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276
	}

	public struct Touch
	{
		public int fingerId { get; internal set; }
		public Vector2 position { get; internal set; }
		public TouchPhase phase { get; internal set; }
	}

	public static class Input
	{
		private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
		private static bool mouseHeld;
		private static bool mouseDown;
		private static bool mouseUp;

		public static Vector3 mousePosition { get; private set; }

		public static int touchCount
		{
			get { return 0; }
		}

		public static Touch[] touches
		{
			get { return new Touch[0]; }
		}

		public static Touch GetTouch(int in_index)
		{
			return touches[in_index];
		}

		public static bool GetKey(KeyCode in_key)
		{
			return held.Contains(in_key);
		}

		public static bool GetKeyDown(KeyCode in_key)
		{
			return down.Contains(in_key);
		}

		public static bool GetMouseButton(int in_button)
		{
			// Only the left button (0) is tracked here, while Unity also reports the right (1) and
			// middle (2) buttons.
			return in_button == 0 && mouseHeld;
		}

		public static bool GetMouseButtonDown(int in_button)
		{
			return in_button == 0 && mouseDown;
		}

		public static bool GetMouseButtonUp(int in_button)
		{
			return in_button == 0 && mouseUp;
		}

		internal static void SetMouse(Vector2 in_position, bool in_held)
		{
			mousePosition = in_position;
			if (in_held && !mouseHeld)
				mouseDown = true;
			if (!in_held && mouseHeld)
				mouseUp = true;
			mouseHeld = in_held;
		}

		internal static void SetKey(KeyCode in_key, bool in_held)
		{
			if (in_held && held.Add(in_key))
				down.Add(in_key);
			if (!in_held)
				held.Remove(in_key);
		}

		internal static void EndFrame()
		{
			down.Clear();
			mouseDown = false;
			mouseUp = false;
		}

		internal static void Reset()
		{
			held.Clear();
			EndFrame();
			mouseHeld = false;
			mousePosition = Vector3.zero;
		}
	}
}
