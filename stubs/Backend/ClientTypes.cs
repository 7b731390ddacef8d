// The plain stand-in for the game's server (not the real server): the client's helper that ServerDatas.cs needs to compile here.
using System;

namespace Minority
{
	internal static class Util
	{
		internal static string TruncateName(string in_name, bool in_ellipsis, int in_maxLength)
		{
			if (in_name == null || in_name.Length <= in_maxLength)
			{
				return in_name;
			}
			return in_ellipsis ? in_name.Substring(0, Math.Max(0, in_maxLength - 3)) + "..." : in_name.Substring(0, in_maxLength);
		}
	}
}
