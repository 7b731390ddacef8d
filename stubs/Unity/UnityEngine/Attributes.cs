// Stand-ins for the UnityEngine attributes the scripts carry (Unity engine): only SerializeField changes anything here
// (Instantiate copies the fields it marks).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute
	{
		public AddComponentMenu(string in_menuName)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		// The component that the editor adds with this one.
		public Type m_Type0;

		public RequireComponent(Type in_type)
		{
			m_Type0 = in_type;
		}
	}
}
