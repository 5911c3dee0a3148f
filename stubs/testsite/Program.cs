// Stand-in for the web server at www.testsite.example, which can't be had: started as
// `testsite.exe PORT`, it answers the requests sent to it as to an HTTP proxy.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace testsite
{
	/// <summary>
	/// Serves one request at a time: post_get2.php lists the decoded query and body pairs, the root
	/// gives a fixed page, other paths 404.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://*:" + args[0] + "/");
			listener.Start();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string path = context.Request.Url.AbsolutePath;
				string page = "<html><body><h1>www.testsite.example</h1></body></html>";
				context.Response.ContentType = "text/html";
				if (path == "/httpanalyzer/test/post_get2.php")
				{
					string sent = context.Request.Url.Query.TrimStart('?') + "&" + new StreamReader(context.Request.InputStream).ReadToEnd();
					page = "<html><body><ul>";
					foreach (string pair in sent.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
						page += "<li>" + WebUtility.HtmlEncode(WebUtility.UrlDecode(pair)) + "</li>";
					page += "</ul></body></html>";
				}
				else if (path != "/")
				{
					context.Response.StatusCode = 404;
					context.Response.ContentType = "text/plain";
					page = "Not found: " + path;
				}
				byte[] bytes = Encoding.UTF8.GetBytes(page);
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}
	}
}
