// Stand-in for UnityEngine.LayerMask (Unity engine): the members the game's scripts use, with the project's layer names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct LayerMask
	{
		private int m_Mask;

		/// <summary>
		/// The table is fixed: unlike Unity, layer names set in the project's settings have no
		/// effect here.
		/// </summary>
		private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
		{
			{ "Default", 0 },
			{ "TransparentFX", 1 },
			{ "Ignore Raycast", 2 },
			{ "Water", 4 },
			{ "UI", 5 },
			{ "Car", 8 },
			{ "CarWheels", 9 },
			{ "CollisionHelper", 10 },
			{ "CarriedObject", 11 },
			{ "UI Limited", 12 },
			{ "UI PopUp", 13 },
			{ "UIPopUpInactive", 14 },
			{ "UI Credits", 15 },
		};

		public int value { get { return m_Mask; } set { m_Mask = value; } }

		public static int NameToLayer(string layerName)
		{
			int layer;
			return layerName != null && layers.TryGetValue(layerName, out layer) ? layer : -1;
		}

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask mask;
			mask.m_Mask = intVal;
			return mask;
		}

		public static implicit operator int(LayerMask mask)
		{
			return mask.m_Mask;
		}
	}
}
