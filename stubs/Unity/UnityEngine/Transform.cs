// Stand-in for UnityEngine.Transform (Unity engine): the hierarchy, local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public sealed class Transform : Component, IEnumerable
	{
		internal Transform parentValue;
		internal readonly List<Transform> children = new List<Transform>();

		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		/// <summary>
		/// Nothing in this stub ever sets this field, whereas Unity sets hasChanged to true
		/// whenever the position, rotation or scale changes.
		/// </summary>
		public bool hasChanged;

		public Transform parent
		{
			get { return parentValue; }
			set
			{
				if (parentValue == value)
					return;
				Vector3 worldPosition = position;
				Quaternion worldRotation = rotation;
				Vector3 worldScale = lossyScale;
				bool wasActive = gameObject.activeInHierarchy;
				if (parentValue != null)
					parentValue.children.Remove(this);
				parentValue = value;
				if (value != null)
					value.children.Add(this);
				position = worldPosition;
				rotation = worldRotation;
				Vector3 parentScale = value != null ? value.lossyScale : Vector3.one;
				localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
				Player.ActiveChanged(gameObject, wasActive);
			}
		}

		private static float Divide(float in_value, float in_by)
		{
			return in_by == 0f ? in_value : in_value / in_by;
		}

		public Transform root
		{
			get
			{
				Transform t = this;
				while (t.parentValue != null)
					t = t.parentValue;
				return t;
			}
		}

		public int childCount
		{
			get { return children.Count; }
		}

		public Transform GetChild(int in_index)
		{
			// An index out of range throws the list's ArgumentOutOfRangeException here, whereas
			// Unity throws its own UnityException.
			return children[in_index];
		}

		public IEnumerator GetEnumerator()
		{
			return children.ToArray().GetEnumerator();
		}

		public bool IsChildOf(Transform in_parent)
		{
			for (Transform t = this; t != null; t = t.parentValue)
			{
				if (t == in_parent)
					return true;
			}
			return false;
		}

		public Transform Find(string in_name)
		{
			Transform current = this;
			foreach (string part in in_name.Split('/'))
			{
				Transform next = null;
				foreach (Transform child in current.children)
				{
					if (child.gameObject.name == part)
					{
						next = child;
						break;
					}
				}
				if (next == null)
					return null;
				current = next;
			}
			return current;
		}

		public Transform FindChild(string in_name)
		{
			return Find(in_name);
		}

		public Vector3 position
		{
			get { return parentValue != null ? parentValue.TransformPoint(localPosition) : localPosition; }
			set { localPosition = parentValue != null ? parentValue.InverseTransformPoint(value) : value; }
		}

		public Quaternion rotation
		{
			get { return parentValue != null ? parentValue.rotation * localRotation : localRotation; }
			set { localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value; }
		}

		public Vector3 lossyScale
		{
			get
			{
				Vector3 scale = localScale;
				for (Transform t = parentValue; t != null; t = t.parentValue)
					scale = Vector3.Scale(scale, t.localScale);
				return scale;
			}
		}

		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		public Vector3 localEulerAngles
		{
			get { return localRotation.eulerAngles; }
			set { localRotation = Quaternion.Euler(value); }
		}

		public Vector3 right
		{
			get { return rotation * Vector3.right; }
			set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
		}

		public Vector3 up
		{
			get { return rotation * Vector3.up; }
			set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
		}

		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
			set { rotation = Quaternion.LookRotation(value); }
		}

		public Matrix4x4 localToWorldMatrix
		{
			// This stub builds the matrix from world position, rotation and lossyScale, so under a
			// rotated parent with non-uniform scale it drops the skew that Unity's matrix keeps,
			// since Unity's is the product of the parents' matrices.
			get { return Matrix4x4.TRS(position, rotation, lossyScale); }
		}

		public Vector3 TransformPoint(Vector3 in_position)
		{
			Vector3 result = localRotation * Vector3.Scale(localScale, in_position) + localPosition;
			return parentValue != null ? parentValue.TransformPoint(result) : result;
		}

		public Vector3 InverseTransformPoint(Vector3 in_position)
		{
			Vector3 inParent = parentValue != null ? parentValue.InverseTransformPoint(in_position) : in_position;
			Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
			return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
		}

		public Vector3 TransformDirection(Vector3 in_direction)
		{
			return rotation * in_direction;
		}

		public void Rotate(Vector3 in_eulerAngles)
		{
			localRotation = localRotation * Quaternion.Euler(in_eulerAngles);
		}

		public void Rotate(float in_x, float in_y, float in_z)
		{
			Rotate(new Vector3(in_x, in_y, in_z));
		}

		public void RotateAround(Vector3 in_axis, float in_angle)
		{
			rotation = Quaternion.AngleAxis(in_angle, in_axis) * rotation;
		}

		public void RotateAround(Vector3 in_point, Vector3 in_axis, float in_angle)
		{
			Quaternion turn = Quaternion.AngleAxis(in_angle, in_axis);
			position = in_point + turn * (position - in_point);
			rotation = turn * rotation;
		}

		public void LookAt(Vector3 in_worldPosition)
		{
			Vector3 direction = in_worldPosition - position;
			if (direction != Vector3.zero)
				rotation = Quaternion.LookRotation(direction);
		}

		public void LookAt(Transform in_target)
		{
			LookAt(in_target.position);
		}
	}
}
