// Stand-in for UnityHTTP's HTTP.Request, Response and Headers (HTTP plug-in): real HTTP with HttpClient in the background, to loopback addresses only, and local files (file://); other hosts fail at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace HTTP
{
	public class Headers
	{
		internal readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public void Set(string name, string value)
		{
			values[name] = value;
		}
	}

	public class Response
	{
		public int status;
		public byte[] bytes = new byte[0];

		public string Text
		{
			get { return Encoding.UTF8.GetString(bytes); }
		}
	}

	public class Request : IAsyncWait
	{
		public string method = "GET";
		public Uri uri;
		public Headers headers = new Headers();
		// The body; null when there is none.
		public byte[] bytes;
		// Seconds; none when 0 or less.
		public float timeout;
		public volatile bool isDone;
		public Exception exception;
		public Response response;

		public Request(string method, string uri)
		{
			this.method = method;
			this.uri = new Uri(uri);
		}

		// A POST of the form's fields.
		public Request(string uri, WWWForm form) : this("POST", uri)
		{
			bytes = form.data;
			foreach (KeyValuePair<string, string> header in form.headers)
				headers.Set(header.Key, header.Value);
		}

		bool IAsyncWait.keepWaiting
		{
			get { return !isDone; }
		}

		public void Send()
		{
			isDone = false;
			exception = null;
			response = null;
			if (uri.IsFile)
			{
				LocalNetwork.Start(() => ReadFile(uri.LocalPath));
				return;
			}
			if (!LocalNetwork.IsReachable(uri))
			{
				exception = new HttpRequestException(LocalNetwork.NoHostMessage(uri));
				isDone = true;
				return;
			}
			HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), uri);
			if (bytes != null)
				message.Content = new ByteArrayContent(bytes);
			foreach (KeyValuePair<string, string> header in headers.values)
			{
				if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
					message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}
			TimeSpan limit = timeout > 0f ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan;
			LocalNetwork.Start(() => Run(message, limit));
		}

		private async Task ReadFile(string in_path)
		{
			try
			{
				Response result = new Response();
				result.bytes = await File.ReadAllBytesAsync(in_path);
				result.status = 200;
				response = result;
			}
			catch (Exception e)
			{
				exception = e;
			}
			finally
			{
				isDone = true;
			}
		}

		private async Task Run(HttpRequestMessage in_message, TimeSpan in_timeout)
		{
			try
			{
				using (CancellationTokenSource cancel = new CancellationTokenSource(in_timeout))
				{
					try
					{
						using (HttpResponseMessage answer = await LocalNetwork.client.SendAsync(in_message, cancel.Token))
						{
							Response result = new Response();
							result.status = (int)answer.StatusCode;
							result.bytes = await answer.Content.ReadAsByteArrayAsync(cancel.Token);
							response = result;
						}
					}
					catch (OperationCanceledException) when (cancel.IsCancellationRequested)
					{
						exception = new TimeoutException("The request to " + uri + " timed out after " + timeout + " seconds");
					}
				}
			}
			catch (Exception e)
			{
				exception = e;
			}
			finally
			{
				in_message.Dispose();
				isDone = true;
			}
		}
	}
}
