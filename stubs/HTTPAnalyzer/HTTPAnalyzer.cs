// Stand-in for the analyzer's own interop library, which can't be had here: only the members that
// the program calls. It captures the HTTP traffic of the process it is loaded in by becoming that
// process's web proxy, and passes every request on for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace HTTPAnalyzer
{
	/// <summary>
	/// Start listens on a loopback port the system picks and makes it the default web proxy,
	/// keeping the previous proxy for Stop to restore and for forwarding. Connections go to the
	/// thread pool, where Serve reads each request line, its headers and a Content-Length body, and
	/// Forward replays the request through the previous proxy with a five-second timeout. Unless
	/// paused, the result is logged and summarised in the window's list, and the response goes back
	/// framed by Content-Length, or as 502 when none came. FilteredCount keeps entries whose
	/// response header, named before the colon on the filter file's first line, contains the text
	/// after it, ignoring case.
	/// </summary>
	public interface ILogEntry
	{
		double TimeStartSecs { get; }
		double TimeEndSecs { get; }
		int HTTPStatusCode { get; }
		bool HasError { get; }
		int BytesReceived { get; }
	}

	public interface ILog : IEnumerable
	{
		int Count { get; }
		int FilteredCount { get; }
	}

	public interface IHTTPAnalyzer
	{
		ILog Log { get; }
	}

	internal class LogEntry : ILogEntry
	{
		public string Method { get; set; }
		public string URL { get; set; }
		public double TimeStartSecs { get; set; }
		public double TimeEndSecs { get; set; }
		public int HTTPStatusCode { get; set; }
		public bool HasError { get; set; }
		public int BytesReceived { get; set; }
		public WebHeaderCollection ResponseHeaders { get; set; }
	}

	internal class Log : ILog
	{
		private readonly List<LogEntry> entries = new List<LogEntry>();
		public string FilterHeader;
		public string FilterValue;

		public void Add(LogEntry entry)
		{
			lock (entries) entries.Add(entry);
		}

		public int Count
		{
			get { lock (entries) return entries.Count; }
		}

		public int FilteredCount
		{
			get
			{
				lock (entries)
					return entries.FindAll(entry => FilterHeader == null ||
						(entry.ResponseHeaders[FilterHeader] ?? "").IndexOf(FilterValue, StringComparison.OrdinalIgnoreCase) >= 0).Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			lock (entries) return entries.ToArray().GetEnumerator();
		}
	}
}

namespace HTTPAnalyzerStd
{
	using HTTPAnalyzer;

	public interface IHTTPAnalyzerStandAlone : IHTTPAnalyzer
	{
		bool Visible { get; set; }
		bool IsPaused { get; }
		void AttachProcessByID(int processID);
		void Start();
		void Stop();
		void Pause();
		void Resume();
		void SetFilter(string fileName);
		void ClearFilter();
	}

	public class HTTPAnalyzerStandAloneClass : IHTTPAnalyzerStandAlone
	{
		private readonly Log log = new Log();
		private readonly Form window = new Form { Text = "HTTPAnalyzer" };
		private readonly ListBox entryList = new ListBox { Dock = DockStyle.Fill };
		private TcpListener listener;
		private IWebProxy upstream;

		public HTTPAnalyzerStandAloneClass()
		{
			window.Controls.Add(entryList);
			// Made now, so that the proxy's threads can post each logged entry to the window.
			IntPtr handle = window.Handle;
		}

		public ILog Log
		{
			get { return log; }
		}

		public bool Visible
		{
			get { return window.Visible; }
			set { window.Visible = value; }
		}

		public bool IsPaused { get; private set; }

		// The stand-in captures the process it is loaded in, which is the one the program attaches.
		public void AttachProcessByID(int processID)
		{
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			upstream = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			WebRequest.DefaultWebProxy = upstream;
			listener.Stop();
		}

		public void Pause()
		{
			IsPaused = true;
		}

		public void Resume()
		{
			IsPaused = false;
		}

		public void SetFilter(string fileName)
		{
			string[] filter = File.ReadAllLines(fileName)[0].Split(new[] { ':' }, 2);
			log.FilterValue = filter[1].Trim();
			log.FilterHeader = filter[0].Trim();
		}

		public void ClearFilter()
		{
			log.FilterHeader = null;
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
				}
			}
			catch
			{
				// Stop closed the listener.
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					Stream stream = client.GetStream();
					// The program keeps its connection alive, so requests follow one another on it.
					for (string requestLine; (requestLine = ReadLine(stream)) != null; )
					{
						var headers = new WebHeaderCollection();
						for (string line; !string.IsNullOrEmpty(line = ReadLine(stream)); )
							headers.Add(line);
						byte[] body = new BinaryReader(stream).ReadBytes(int.Parse(headers["Content-Length"] ?? "0"));
						string[] request = requestLine.Split(' ');
						Forward(new LogEntry { Method = request[0], URL = request[1], TimeStartSecs = Now() }, headers, body, stream);
					}
				}
				catch (IOException)
				{
					// The program closed its end.
				}
			}
		}

		private void Forward(LogEntry entry, WebHeaderCollection headers, byte[] body, Stream stream)
		{
			var forward = (HttpWebRequest)WebRequest.Create(entry.URL);
			forward.Method = entry.Method;
			forward.Proxy = upstream;
			forward.AllowAutoRedirect = false;
			// Shorter than the program's own timeout, so that a failure is logged before it gives up.
			forward.Timeout = 5000;
			forward.UserAgent = headers["User-Agent"];
			forward.ContentType = headers["Content-Type"];
			HttpWebResponse response;
			try
			{
				if (body.Length > 0)
					using (Stream send = forward.GetRequestStream())
						send.Write(body, 0, body.Length);
				response = (HttpWebResponse)forward.GetResponse();
			}
			catch (WebException e)
			{
				response = (HttpWebResponse)e.Response;
			}

			var received = new MemoryStream();
			string statusLine = "HTTP/1.1 502 Bad Gateway\r\n";
			entry.ResponseHeaders = new WebHeaderCollection();
			entry.HasError = response == null;
			if (response != null)
				using (response)
				{
					response.GetResponseStream().CopyTo(received);
					entry.HTTPStatusCode = (int)response.StatusCode;
					entry.ResponseHeaders = response.Headers;
					statusLine = "HTTP/1.1 " + entry.HTTPStatusCode + " " + response.StatusDescription + "\r\n";
				}
			entry.BytesReceived = (int)received.Length;
			entry.TimeEndSecs = Now();
			if (!IsPaused)
			{
				log.Add(entry);
				window.BeginInvoke((MethodInvoker)delegate
				{
					entryList.Items.Add(entry.Method + " " + entry.URL + " " + entry.HTTPStatusCode + " " + entry.BytesReceived);
				});
			}

			// The body is passed on whole, so its length stands in for the response's own framing.
			var passed = new WebHeaderCollection { entry.ResponseHeaders };
			passed.Remove("Transfer-Encoding");
			passed.Remove("Connection");
			passed["Content-Length"] = entry.BytesReceived.ToString();
			byte[] head = Encoding.ASCII.GetBytes(statusLine + passed);
			stream.Write(head, 0, head.Length);
			received.WriteTo(stream);
		}

		private static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			for (int next; (next = stream.ReadByte()) != '\n'; )
			{
				if (next < 0)
					return null;
				if (next != '\r')
					line.Append((char)next);
			}
			return line.ToString();
		}

		private static double Now()
		{
			return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
		}
	}
}
