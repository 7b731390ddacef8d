// Stand-in for UnityEngine.TextAsset (Unity engine): a text file among the assets; the host makes them with its text.
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		private readonly string content;

		public TextAsset(string text)
		{
			content = text ?? string.Empty;
		}

		public string text
		{
			get { return content; }
		}

		public byte[] bytes
		{
			get { return Encoding.UTF8.GetBytes(content); }
		}
	}
}
