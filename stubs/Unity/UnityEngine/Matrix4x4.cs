// Stand-in for UnityEngine.Matrix4x4 (Unity engine): the members the game's scripts use, with real maths (mRowColumn fields, column vectors).
using System;

namespace UnityEngine
{
	public struct Matrix4x4
	{
		public float m00, m10, m20, m30;
		public float m01, m11, m21, m31;
		public float m02, m12, m22, m32;
		public float m03, m13, m23, m33;

		public static Matrix4x4 identity
		{
			get
			{
				Matrix4x4 m = new Matrix4x4();
				m.m00 = 1f;
				m.m11 = 1f;
				m.m22 = 1f;
				m.m33 = 1f;
				return m;
			}
		}

		public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
		{
			Matrix4x4 m = identity;
			Vector3 axisX = rotation * new Vector3(scale.x, 0f, 0f);
			Vector3 axisY = rotation * new Vector3(0f, scale.y, 0f);
			Vector3 axisZ = rotation * new Vector3(0f, 0f, scale.z);
			m.SetColumn(0, new Vector4(axisX.x, axisX.y, axisX.z, 0f));
			m.SetColumn(1, new Vector4(axisY.x, axisY.y, axisY.z, 0f));
			m.SetColumn(2, new Vector4(axisZ.x, axisZ.y, axisZ.z, 0f));
			m.SetColumn(3, new Vector4(position.x, position.y, position.z, 1f));
			return m;
		}

		public Vector4 GetColumn(int i)
		{
			switch (i)
			{
				case 0: return new Vector4(m00, m10, m20, m30);
				case 1: return new Vector4(m01, m11, m21, m31);
				case 2: return new Vector4(m02, m12, m22, m32);
				case 3: return new Vector4(m03, m13, m23, m33);
				default: throw new IndexOutOfRangeException("Invalid column index!");
			}
		}

		public void SetColumn(int i, Vector4 v)
		{
			switch (i)
			{
				case 0: m00 = v.x; m10 = v.y; m20 = v.z; m30 = v.w; break;
				case 1: m01 = v.x; m11 = v.y; m21 = v.z; m31 = v.w; break;
				case 2: m02 = v.x; m12 = v.y; m22 = v.z; m32 = v.w; break;
				case 3: m03 = v.x; m13 = v.y; m23 = v.z; m33 = v.w; break;
				default: throw new IndexOutOfRangeException("Invalid column index!");
			}
		}

		public Vector3 MultiplyPoint(Vector3 v)
		{
			float x = m00 * v.x + m01 * v.y + m02 * v.z + m03;
			float y = m10 * v.x + m11 * v.y + m12 * v.z + m13;
			float z = m20 * v.x + m21 * v.y + m22 * v.z + m23;
			float w = 1f / (m30 * v.x + m31 * v.y + m32 * v.z + m33);
			return new Vector3(x * w, y * w, z * w);
		}

		public Vector3 MultiplyVector(Vector3 v)
		{
			return new Vector3(
				m00 * v.x + m01 * v.y + m02 * v.z,
				m10 * v.x + m11 * v.y + m12 * v.z,
				m20 * v.x + m21 * v.y + m22 * v.z);
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
				m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
		}
	}
}
