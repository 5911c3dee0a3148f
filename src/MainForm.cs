/*
 * Runs a demo of a stand-alone HTTP analyzer against the form's own network traffic, writing every
 * result into one text box. A button click creates an analyzer, attaches it to this process and
 * starts it. It then makes three web requests and pauses capture before reading the log, so the
 * log holds only those requests. The log is summarised as time span, bytes received, error count
 * and entry count, then filtered to count text/html entries before the analyzer is stopped.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Text;
using System.Diagnostics;
using HTTPAnalyzer;
using HTTPAnalyzerStd;

namespace demo
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox infoTextBox;
		private System.Windows.Forms.Button RunDemoButton;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.CheckBox HTTPAnalyzerVisiblecbx;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.RunDemoButton = new System.Windows.Forms.Button();
			this.HTTPAnalyzerVisiblecbx = new System.Windows.Forms.CheckBox();
			this.infoTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// RunDemoButton
			// 
			this.RunDemoButton.Location = new System.Drawing.Point(8, 8);
			this.RunDemoButton.Name = "RunDemoButton";
			this.RunDemoButton.TabIndex = 0;
			this.RunDemoButton.Text = "Run Demo";
			this.RunDemoButton.Click += new System.EventHandler(this.RunDemoButton_Click);
			// 
			// HTTPAnalyzerVisiblecbx
			// 
			this.HTTPAnalyzerVisiblecbx.Location = new System.Drawing.Point(96, 8);
			this.HTTPAnalyzerVisiblecbx.Name = "HTTPAnalyzerVisiblecbx";
			this.HTTPAnalyzerVisiblecbx.Size = new System.Drawing.Size(192, 24);
			this.HTTPAnalyzerVisiblecbx.TabIndex = 1;
			this.HTTPAnalyzerVisiblecbx.Text = "HTTPAnalyzer.Visible";
			// 
			// infoTextBox
			// 
			this.infoTextBox.Location = new System.Drawing.Point(8, 40);
			this.infoTextBox.Multiline = true;
			this.infoTextBox.Name = "infoTextBox";
			this.infoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.infoTextBox.Size = new System.Drawing.Size(392, 264);
			this.infoTextBox.TabIndex = 2;
			this.infoTextBox.Text = "";
			this.infoTextBox.WordWrap = false;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(416, 318);
			this.Controls.Add(this.infoTextBox);
			this.Controls.Add(this.HTTPAnalyzerVisiblecbx);
			this.Controls.Add(this.RunDemoButton);
			this.Name = "MainForm";
			this.Text = "HTTPAnalyzer Stand-alone Edition C# Demo";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}


		/// <summary>
		/// Returns true once any response is read and false on any exception. The response body is
		/// never read; the request exists only to put traffic into the analyzer's log.
		/// </summary>
		private bool MakeWebRequest (string Method, string URL, string SendData)
		{
			HttpWebRequest objRequest = null;
			HttpWebResponse objResponse = null;
			Stream SendStream;
			byte [] bytes;

			try
			{
				objRequest = (HttpWebRequest)WebRequest.Create(new Uri(URL));
				objRequest.UserAgent = "CSharp HTTP";
				objRequest.KeepAlive = true;
				objRequest.Method = Method;
				objRequest.Timeout = 10000; // 10 seconds

				// The comparison is exact, so only uppercase "POST" sends SendData; for any other
				// method SendData is ignored.
				if("POST"==Method)
				{
					objRequest.ContentType = "application/x-www-form-urlencoded";
					bytes = Encoding.ASCII.GetBytes(SendData);//convert string to bytes.
					// ContentLength is set before GetRequestStream, because HttpWebRequest rejects
					// header changes once the request stream is open.
					objRequest.ContentLength = bytes.Length;
					SendStream = objRequest.GetRequestStream ();
					SendStream.Write (bytes, 0, bytes.Length); //Send it
					SendStream.Close ();
				}

				objResponse = (HttpWebResponse)objRequest.GetResponse();
				objResponse.Close();
				return true;
			}
			catch (Exception e)
			{
				// Any failure, including a 404 or a timeout, returns false; callers ignore the
				// result, and the request still reaches the log. An error status such as 404 still
				// carries a response, closed here too to free its kept-alive connection.
				WebException webException = e as WebException;
				if (webException != null && webException.Response != null)
					webException.Response.Close();
				return false;
			}
		}

		private void AddNewLine(string line)
		{
			// The break is prepended, so after Clear the box starts with an empty first line.
			// DoEvents lets the box repaint while the blocking requests hold the UI thread.
			infoTextBox.AppendText("\r\n" + line);
			Application.DoEvents();
		}

		private void AddNameValuePair(string name, string value)
		{
			AddNewLine(name + ":     " + value);
		}

		/// <summary>
		/// Zero in earliest means "unset", so the first entry always sets it. For example, entries
		/// 1.5–2.0 and 1.2–3.1 give 3.1 − 1.2 = 1.9. An empty log returns 0.
		/// </summary>
		private double GetLoadPageTime (ILog log)
		{
			double earliest = 0;
			double latest = 0;
			foreach (ILogEntry entry in log)
			{
				if (entry.TimeStartSecs < earliest || earliest == 0)
				{
					earliest = entry.TimeStartSecs;
				}

				if (entry.TimeEndSecs > latest)
				{
					latest = entry.TimeEndSecs;
				}

			}
			
			return latest-earliest;
		}

		private int GetNumberOfErrors (ILog log)
		{
			int errors = 0;
			foreach (ILogEntry entry in log)
			{
				// An entry that matches both conditions is still counted once.
				if (entry.HTTPStatusCode >= 400 || entry.HasError)
				{
					errors += 1;
				}
			}
			return errors;
		}

		private int GetTotalBytesReceived (ILog log)
		{
			int rcv = 0;
			foreach (ILogEntry entry in log)
			{
				// Entries with a zero or negative byte count add nothing; the total is an int.
				if (entry.BytesReceived > 0)
				{
					rcv += entry.BytesReceived;
				}
			}
			return rcv;
		}

		private void AnalyzerHTTPLog(IHTTPAnalyzer httpAnalyzer)
		{
			AddNameValuePair("Total Time of load the webpage",GetLoadPageTime(httpAnalyzer.Log).ToString() + "sec.");
			AddNameValuePair("Total Bytes received", GetTotalBytesReceived(httpAnalyzer.Log).ToString());
			AddNameValuePair("Number of errors (hasError or HTTPStatusCode>=400)", GetNumberOfErrors(httpAnalyzer.Log).ToString());
			AddNameValuePair("Total file received", httpAnalyzer.Log.Count.ToString());
		}
		
		private void MakeAndLogHTTPTraffic (IHTTPAnalyzerStandAlone httpAnalyzer)
		{
			// Capture is resumed if it is paused, so the requests below are recorded.
			if ( httpAnalyzer.IsPaused )
				httpAnalyzer.Resume();

			MakeWebRequest("GET", "http://www.testsite.example", "");
			AddNewLine("get  http://www.testsite.example");

			MakeWebRequest("POST", "http://www.testsite.example/httpanalyzer/test/post_get2.php", "name=test");
			AddNewLine("post http://www.testsite.example/httpanalyzer/test/post_get2.php  name=test");

			MakeWebRequest("GET", "http://www.testsite.example/nosuchthing.html", "");
			AddNewLine("http://www.testsite.example/nosuchthing.html is unreachable ");

			// Capture is paused before the summary, so the counts cover only the three requests
			// above.
			httpAnalyzer.Pause();

			AddNewLine("");	
			AnalyzerHTTPLog(httpAnalyzer);


			AddNewLine("");
			AddNewLine ("setFilter \"Content-type is text-html.flt\" ");
			// The filter path is relative and resolves against the process's working directory.
			// FilteredCount reflects this filter until ClearFilter restores the full log.
			httpAnalyzer.SetFilter(@"filter\06.Content-type is text-html.flt");
			AddNewLine("Total text/html file received:          " +httpAnalyzer.Log.FilteredCount);

			httpAnalyzer.ClearFilter();
		}

		private void RunDemoButton_Click(object sender, System.EventArgs e)
		{
			infoTextBox.Clear();

			// Each click builds a new analyzer, so each run's log starts from this run's traffic.
			IHTTPAnalyzerStandAlone httpAnalyzer = new HTTPAnalyzerStandAloneClass();
			httpAnalyzer.Visible = HTTPAnalyzerVisiblecbx.Checked;
			// The analyzer is attached to this process's own id, which is why MakeWebRequest's
			// traffic shows up in its log.
			httpAnalyzer.AttachProcessByID (Process.GetCurrentProcess().Id);

			httpAnalyzer.Start();

			AddNewLine("");
			MakeAndLogHTTPTraffic (httpAnalyzer);

			httpAnalyzer.Stop();

			if(!httpAnalyzer.Visible)
				httpAnalyzer = null;

		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
