// Stand-in for UnityEngine.AndroidJavaObject/AndroidJavaClass (Unity engine): no Java machine here, so calls answer default values (a blank Java object when one is asked for).
using System;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		internal AndroidJavaObject()
		{
		}

		private static T Answer<T>()
		{
			if (typeof(T) == typeof(AndroidJavaObject))
				return (T)(object)new AndroidJavaObject();
			return default(T);
		}

		public ReturnType Call<ReturnType>(string methodName, params object[] args)
		{
			return Answer<ReturnType>();
		}

		public void CallStatic(string methodName, params object[] args)
		{
		}

		public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
		{
			return Answer<ReturnType>();
		}

		public FieldType GetStatic<FieldType>(string fieldName)
		{
			return Answer<FieldType>();
		}

		public void Dispose()
		{
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className)
		{
		}
	}
}
