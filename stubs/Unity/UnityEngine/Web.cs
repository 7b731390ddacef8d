// Stand-in for UnityEngine.WWW and WWWForm (Unity engine): real HTTP to loopback addresses and local files only; other hosts fail at once, as with no network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	// The one HTTP client of WWW and HTTP.Request: no proxy and no redirects, so that nothing leaves the machine.
	internal static class LocalNetwork
	{
		internal static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

		// Requests on their way; the host may let them come back before it runs more frames.
		internal static int pending;

		internal static void Start(Func<Task> in_work)
		{
			Interlocked.Increment(ref pending);
			Task.Run(async () =>
			{
				try
				{
					await in_work();
				}
				finally
				{
					Interlocked.Decrement(ref pending);
				}
			});
		}

		// Loopback only, and nothing while the device reports no network (Application.internetReachability).
		internal static bool IsReachable(Uri in_uri)
		{
			return (in_uri.Scheme == Uri.UriSchemeHttp || in_uri.Scheme == Uri.UriSchemeHttps) && in_uri.IsLoopback && Application.internetReachability != NetworkReachability.NotReachable;
		}

		internal static string NoHostMessage(Uri in_uri)
		{
			return "Could not resolve host: " + in_uri.Host + " (no network)";
		}
	}

	public sealed class WWW : IAsyncWait, IDisposable
	{
		private volatile bool done;
		private string errorValue;
		private byte[] bytesValue = new byte[0];

		public WWW(string url)
		{
			Uri uri;
			// A file path or file URI is read at once here, so isDone is already true on return;
			// Unity's WWW loads files in the background.
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.IsFile)
				ReadFile(uri != null && uri.IsFile ? uri.LocalPath : url);
			else if (LocalNetwork.IsReachable(uri))
				LocalNetwork.Start(() => Fetch(uri));
			else
				Finish(null, LocalNetwork.NoHostMessage(uri));
		}

		public bool isDone
		{
			get { return done; }
		}

		// Null when the load went well.
		public string error
		{
			get { return done ? errorValue : null; }
		}

		public byte[] bytes
		{
			get { return done ? bytesValue : new byte[0]; }
		}

		// A new texture from the data each time, sized from its image header.
		public Texture2D texture
		{
			get
			{
				Texture2D result = new Texture2D(8, 8);
				result.LoadImage(bytes);
				return result;
			}
		}

		bool IAsyncWait.keepWaiting
		{
			get { return !done; }
		}

		// The downloaded data is let go.
		public void Dispose()
		{
			bytesValue = new byte[0];
		}

		public static string EscapeURL(string s)
		{
			return s == null ? string.Empty : Uri.EscapeDataString(s).Replace("%20", "+");
		}

		private void ReadFile(string in_path)
		{
			try
			{
				Finish(File.ReadAllBytes(in_path), null);
			}
			catch (Exception e)
			{
				Finish(null, "Couldn't open file " + in_path + ": " + e.Message);
			}
		}

		private async Task Fetch(Uri in_uri)
		{
			try
			{
				using (HttpResponseMessage response = await LocalNetwork.client.GetAsync(in_uri))
				{
					byte[] content = await response.Content.ReadAsByteArrayAsync();
					int status = (int)response.StatusCode;
					Finish(content, status >= 400 ? status + " " + response.ReasonPhrase : null);
				}
			}
			catch (Exception e)
			{
				Finish(null, e.Message);
			}
		}

		private void Finish(byte[] in_bytes, string in_error)
		{
			bytesValue = in_bytes ?? new byte[0];
			errorValue = in_error;
			done = true;
		}
	}

	// Fields sent as application/x-www-form-urlencoded.
	public class WWWForm
	{
		private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public void AddField(string fieldName, string value)
		{
			fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
		}

		public void AddField(string fieldName, int i)
		{
			AddField(fieldName, i.ToString(CultureInfo.InvariantCulture));
		}

		public byte[] data
		{
			get
			{
				StringBuilder body = new StringBuilder();
				foreach (KeyValuePair<string, string> entry in fields)
				{
					if (body.Length > 0)
						body.Append('&');
					body.Append(WWW.EscapeURL(entry.Key)).Append('=').Append(WWW.EscapeURL(entry.Value));
				}
				return Encoding.UTF8.GetBytes(body.ToString());
			}
		}

		public Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> result = new Dictionary<string, string>();
				result["Content-Type"] = "application/x-www-form-urlencoded";
				return result;
			}
		}
	}
}
