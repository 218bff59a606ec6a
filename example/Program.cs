/*
 * Runs the profiler model and the dashboard control from the command line. The tree mode reads a
 * trace saved as DataSet XML and feeds each row of its first table to a ServerNode, counting the
 * QueryTree change events as it goes, then prints the tree recursively. The dashboard mode hosts a
 * DashboardViewControl in a window. Main returns 0 once a mode has run and 2 for arguments that
 * match neither mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using BelsaRia.SqlExpressProfiler.Controls;
using BelsaRia.SqlExpressProfiler.Logic;

namespace BelsaRia.SqlExpressProfiler.Example {
	/// <summary>
	/// Does the caller's part for the model and the control:
	///   tree &lt;trace.xml&gt; [server]   imports a trace saved as DataSet XML and prints the query tree.
	///   dashboard "&lt;connection string&gt;"   shows the dashboard of that server in a window.
	/// </summary>
	static class Program {
		/// <summary>
		/// Print looks these properties up by name through reflection on every node. If a node type
		/// lacks one, or its value is null, the name is left out, so one list serves every kind of
		/// node.
		/// </summary>
		static readonly string[] Figures = { "ProcessCount", "ConnectionCount", "CommandCount", "ExecutionCount",
			"UserName", "HandleCount", "ThreadCount", "KernelModeTime", "UserModeTime", "PageFaults", "PageFileUsage",
			"VirtualMemory", "ReadIO", "WriteIO", "OtherIO", "StartTime", "EndTime", "ExecutionTime", "Reads", "Writes", "CPU" };

		[STAThread]
		static int Main(string[] args) {
			// The tree mode needs a path. A third argument names the server and defaults to
			// localhost; any later arguments are ignored.
			if (args.Length >= 2 && args[0] == "tree")
				return Tree(args[1], args.Length > 2 ? args[2] : "localhost");
			if (args.Length == 2 && args[0] == "dashboard") {
				DashboardViewControl dashboard = new DashboardViewControl { Dock = DockStyle.Fill, ConnectionString = args[1] };
				Form window = new Form { Text = "Dashboard", Width = 900, Height = 500 };
				window.Controls.Add(dashboard);
				// ShowDashboard runs from the Shown event, which fires after Application.Run has
				// started the message loop and the window is on screen.
				window.Shown += delegate { dashboard.ShowDashboard(); };
				Application.Run(window);
				return 0;
			}
			Console.Error.WriteLine("usage: Example.exe tree <trace.xml> [server] | dashboard \"<connection string>\"");
			return 2;
		}

		static int Tree(string tracePath, string serverName) {
			DataSet trace = new DataSet();
			trace.ReadXml(tracePath);
			QueryTree queryTree = new QueryTree();
			int added = 0, updated = 0;
			// Every change that is not NodeAdded is counted as an update, so one row can add
			// several counts.
			queryTree.Changed += delegate(IQueryTreeNode node, QueryTreeChangedType changeType) {
				if (changeType == QueryTreeChangedType.NodeAdded) added++; else updated++;
			};
			ServerNode server = new ServerNode(queryTree) { Name = serverName };
			foreach (DataRow row in trace.Tables[0].Rows)
				server.ImportRow(row);
			Print(server, 0);
			Console.WriteLine("{0} nodes added, {1} updates", added, updated);
			return 0;
		}

		static void Print(IQueryTreeNode node, int depth) {
			List<string> figures = new List<string>();
			foreach (string name in Figures) {
				var property = node.GetType().GetProperty(name);
				object value = property == null ? null : property.GetValue(node, null);
				if (value != null)
					figures.Add(name + " " + value);
			}
			// Indentation is two spaces per level; for example, depth 3 gives six spaces before
			// the name.
			Console.WriteLine("{0}{1} [{2}]", new string(' ', 2 * depth), node.Name, string.Join(", ", figures));
			if (node.HasChildren)
				foreach (IQueryTreeNode child in node.Children)
					Print(child, depth + 1);
		}
	}
}
