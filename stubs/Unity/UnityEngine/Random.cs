// Stand-in for UnityEngine.Random (Unity engine): the members the game's scripts use; xorshift128, seeded with a fixed default seed.
using System;

namespace UnityEngine
{
	public static class Random
	{
		private const int defaultSeed = 12345;
		private static int currentSeed;
		private static uint s0, s1, s2, s3;

		static Random()
		{
			// Each run therefore gives the same sequence, whereas Unity starts each run from a
			// different seed.
			seed = defaultSeed;
		}

		public static int seed
		{
			get { return currentSeed; }
			set
			{
				currentSeed = value;
				s0 = (uint)value;
				s1 = s0 * 1812433253u + 1u;
				s2 = s1 * 1812433253u + 1u;
				s3 = s2 * 1812433253u + 1u;
			}
		}

		public static float Range(float min, float max)
		{
			return min + (max - min) * NextValue();
		}

		public static int Range(int min, int max)
		{
			if (max <= min)
			{
				return min;
			}
			return min + (int)(NextUInt() % (uint)(max - min));
		}

		public static Vector3 insideUnitSphere
		{
			get
			{
				while (true)
				{
					Vector3 v = new Vector3(NextValue() * 2f - 1f, NextValue() * 2f - 1f, NextValue() * 2f - 1f);
					if (v.sqrMagnitude <= 1f)
					{
						return v;
					}
				}
			}
		}

		private static uint NextUInt()
		{
			uint t = s0 ^ (s0 << 11);
			s0 = s1;
			s1 = s2;
			s2 = s3;
			s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
			return s3;
		}

		private static float NextValue()
		{
			return (NextUInt() & 0x7FFFFFu) / 8388607f;
		}
	}
}
