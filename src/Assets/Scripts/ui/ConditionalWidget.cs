/*
 * Shows or hides a UI widget according to a condition, here whether the vehicle has run out of
 * energy. Each frame Update looks up the vehicle and editor again if they are missing, evaluates
 * the condition, and passes the result to UpdateSimpleBool.
 */
using UnityEngine;
using System.Linq;

public class ConditionalWidget : MonoBehaviour
{
		public UIWidget widget;
		public enum ValueTypes
		{
				vehicleShowIfNoEnergy
		}

		public ValueTypes valueType;

		TestVehicleInput vehicle;
		VehicleEditor editor;

		void Start ()
		{
				if (!widget) {
						widget = GetComponentInChildren<UIWidget> ();
				}
				if (!widget) {
						Debug.LogError ("Missing a widget to work with in " + name);
				}

				FetchNeededObjects ();
		}

		void FetchNeededObjects ()
		{
				if (!vehicle) {
						vehicle = FindObjectOfType (typeof(TestVehicleInput)) as TestVehicleInput;
				}
				if (!editor) {
						editor = FindObjectOfType (typeof(VehicleEditor)) as VehicleEditor;
				}
		}

		void Update ()
		{
				FetchNeededObjects ();
				switch (valueType) {
				case ValueTypes.vehicleShowIfNoEnergy:
						UpdateSimpleBool (!vehicle.HasRemainingEnergy ());
						break;
				}
		}

		void UpdateSimpleBool (bool in_value)
		{
				// Acting only when the visibility changes keeps the tweens from restarting every
				// frame. On showing, the position tween starts from the sibling anchor's local
				// position, and every tweener on the widget is reset and played forward.
				if (widget.enabled != in_value) {
						widget.enabled = in_value;
						if (in_value) {
								TweenPosition tween = widget.GetComponent<TweenPosition> ();
								UIAnchor anchor = widget.transform.parent.GetComponentInChildren<UIAnchor> ();
								tween.from = anchor.transform.localPosition;
								UITweener[] tweens = widget.GetComponents<UITweener> ();
								foreach (UITweener tweener in tweens) {
										tweener.Reset ();
										tweener.Play (true);
								}
						}
				}
		}
}
