/*
 * Tests drive the demo main form as a user would: a helper sets the analyzer checkbox, clicks Run
 * Demo and returns the report text. Each test checks counts in that report or the lines the
 * analyzer window lists. The process-wide default proxy decides where the three demo requests go;
 * with none, every request fails, while a proxy aimed at a local test site returns real responses.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
	// Clicks Run Demo as a user would and returns the report that the text box then holds.
	private static string RunDemo(bool analyzerVisible)
	{
		var form = new demo.MainForm();
		form.Show();
		((CheckBox)form.Controls["HTTPAnalyzerVisiblecbx"]).Checked = analyzerVisible;
		((Button)form.Controls["RunDemoButton"]).PerformClick();
		string report = form.Controls["infoTextBox"].Text;
		form.Close();
		return report;
	}

	[Fact]
	public void RunDemoWithNoSiteCountsEveryRequestAsAnError()
	{
		WebRequest.DefaultWebProxy = null;
		string report = RunDemo(false);
		Assert.Contains("Total file received:     3", report);
		Assert.Contains("Number of errors (hasError or HTTPStatusCode>=400):     3", report);
		Assert.Contains("Total Bytes received:     0", report);
		Assert.Contains("Total text/html file received:          0", report);
	}

	[Fact]
	public void RunDemoReportsWhatTheTestSiteServed()
	{
		// Binding to port 0 lets the system pick a free port, and the listener is stopped so the
		// test site can take it.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
		free.Stop();
		new Thread(() => testsite.Program.Main(new[] { port })) { IsBackground = true }.Start();
		// Polls every 50 ms until the test site accepts a connection, so the demo never runs
		// before the server listens.
		while (true)
			try { new TcpClient("127.0.0.1", int.Parse(port)).Close(); break; }
			catch (SocketException) { Thread.Sleep(50); }
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
		string report = RunDemo(false);
		Assert.Contains("Total file received:     3", report);
		Assert.Contains("Number of errors (hasError or HTTPStatusCode>=400):     1", report);
		// The home page (55 bytes), the page listing name=test (53) and the 404 text (28).
		Assert.Contains("Total Bytes received:     136", report);
		Assert.Contains("Total text/html file received:          2", report);
		// Takes the number before "sec." that follows "webpage:" and requires it to be above zero.
		Assert.True(double.Parse(Regex.Match(report, @"webpage:\s+(\S+)sec\.").Groups[1].Value) > 0);
	}

	[Fact]
	public void CheckedBoxLeavesTheAnalyzerWindowListingTheRequests()
	{
		RunDemo(true);
		// RunDemo has closed the main form, so the one visible form left is the analyzer window.
		Form window = Application.OpenForms.Cast<Form>().Single(form => form.Visible);
		string[] lines = ((ListBox)window.Controls[0]).Items.Cast<string>().ToArray();
		Assert.Equal(3, lines.Length);
		Assert.StartsWith("GET http://www.testsite.example/ ", lines[0]);
		Assert.StartsWith("POST http://www.testsite.example/httpanalyzer/test/post_get2.php ", lines[1]);
		Assert.StartsWith("GET http://www.testsite.example/nosuchthing.html ", lines[2]);
	}
}
