using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using BelsaRia.SqlExpressProfiler.Controls;
using Microsoft.Reporting.WinForms;
using Xunit;

namespace BelsaRia.SqlExpressProfiler.Tests {
	/// <summary>Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port.</summary>
	public sealed class SqlServerStandIn : IDisposable {
		readonly Process _server;
		public readonly string ConnectionString;

		public SqlServerStandIn() {
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Profiler.slnx")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			_server = Process.Start(new ProcessStartInfo("dotnet", "stubs/SqlServer/bin/SqlServer.dll " + port) {
				WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true
			});
			_server.StandardOutput.ReadLine();
			ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=none;Application Name=DashboardTests";
			// The working directory was set to the root only for starting the process. It is reset
			// here so that relative paths used later resolve from the test output folder.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
		}

		public void Dispose() {
			_server.Kill();
		}
	}

	public class DashboardTests : IClassFixture<SqlServerStandIn> {
		readonly SqlServerStandIn _server;

		public DashboardTests(SqlServerStandIn server) {
			_server = server;
		}

		static DataTable Data(LocalReport report) {
			return (DataTable)report.DataSources.Single().Value;
		}

		static string Parameter(string name, string type, string value) {
			return "<ReportParameter Name='" + name + "'><DataType>" + type + "</DataType>" +
				(value == null ? "" : "<DefaultValue><Values><Value>" + value + "</Value></Values></DefaultValue>") + "</ReportParameter>";
		}

		[Fact]
		public void TheDashboardShowsTheSessionsAndDrillsThroughToOne() {
			using (Form window = new Form()) {
				DashboardViewControl dashboard = new DashboardViewControl { ConnectionString = _server.ConnectionString };
				window.Controls.Add(dashboard);
				window.Show();
				dashboard.ShowDashboard();

				// These tests rely on the viewer being the dashboard's first control, and on the
				// stub's scrolling panel being the viewer's first control.
				ReportViewer viewer = (ReportViewer)dashboard.Controls[0];
				DataTable sessions = Data(viewer.LocalReport);
				DataRow own = sessions.Rows.Cast<DataRow>().Single(row => (string)row["program_name"] == "DashboardTests");

				DataGridView grid = viewer.Controls[0].Controls.OfType<DataGridView>().Single();
				// OnCellClick is protected, so it is invoked through reflection to raise CellClick
				// without a mouse. The row index is taken from the table, which assumes the grid
				// shows the rows unsorted.
				typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid,
					new object[] { new DataGridViewCellEventArgs(grid.Columns["session_id"].Index, sessions.Rows.IndexOf(own)) });

				Assert.EndsWith("session_details.rdlc", viewer.LocalReport.ReportPath);
				DataRow details = Data(viewer.LocalReport).Rows.Cast<DataRow>().Single();
				Assert.Equal(own["session_id"], details["session_id"]);
				Assert.Equal("DashboardTests", details["program_name"]);
			}
		}

		[Fact]
		public void ATextQueryGetsEveryValuedParameterConvertedAndNoneWithoutAValue() {
			string path = Path.Combine(Path.GetTempPath(), "binding.rdlc");
			File.WriteAllText(path, "<Report xmlns='http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition'><ReportParameters>" +
				Parameter("flag", "Boolean", "true") + Parameter("day", "DateTime", "2026-01-02") + Parameter("ratio", "Float", "1.5") +
				Parameter("count", "Integer", "7") + Parameter("name", "String", "abc") + Parameter("unset", "String", null) +
				"</ReportParameters><DataSets><DataSet Name='bound'><Query><CommandText>SELECT @flag AS flag, @day AS day, @ratio AS ratio, " +
				"@count AS count, @name AS name</CommandText></Query></DataSet><DataSet Name='unbound'><Query><CommandText>SELECT @unset" +
				"</CommandText></Query></DataSet></DataSets></Report>");
			LocalReport report = new LocalReport { ReportPath = path };

			// LoadDataSources is private and static. Invoking it through reflection wraps its
			// exception in a TargetInvocationException, so the message is read from
			// InnerException.
			Exception error = Assert.Throws<TargetInvocationException>(() => typeof(DashboardViewControl)
				.GetMethod("LoadDataSources", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { report, _server.ConnectionString }));
			Assert.Contains("@unset", error.InnerException.Message);
			Assert.Equal(new object[] { 1L, "2026-01-02 00:00:00.000", 1.5, 7L, "abc" }, Data(report).Rows[0].ItemArray);
		}
	}
}
