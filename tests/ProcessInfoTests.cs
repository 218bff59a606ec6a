using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelsaRia.SqlExpressProfiler.Logic;
using Xunit;

namespace BelsaRia.SqlExpressProfiler.Tests {
	public class ProcessInfoTests {
		[Fact]
		public void ANewClientProcessIsLookedUpByItsId() {
			string id = Process.GetCurrentProcess().Id.ToString();
			ServerNode server = new ServerNode(new QueryTree()) { Name = "localhost" };
			// The row names the test's own process as the client, so the lookup finds a live
			// process with real counters.
			server.ImportRow(QueryTreeTests.Row(QueryTreeTests.NewTrace(), 11, id, "51", "SELECT 1", 0));

			ProcessNode process = server.Children.Cast<ProcessNode>().Single();
			Assert.Equal(File.ReadAllText("/proc/" + id + "/comm").Trim(), process.Name);
			Assert.Equal(Environment.MachineName + "\\" + Environment.UserName, process.UserName);
			Assert.True(process.ThreadCount > 1 && process.HandleCount > 0 && process.PageFaults > 0);
			Assert.True(process.UserModeTime > TimeSpan.Zero);
			Assert.EndsWith("B", process.VirtualMemory);
			// WMI and the stand-in give PageFileUsage in KB, so the size shown is a unit above the bare number.
			long pageFileKB = long.Parse(Regex.Match(File.ReadAllText("/proc/" + id + "/status"), @"VmData:\s+(\d+)").Groups[1].Value);
			// For example, VmData 20000 kB is 20480000 bytes, which ToFileSize gives as "19.53
			// MB", so the expected suffix is " MB".
			Assert.EndsWith(" " + (pageFileKB * 1024).ToFileSize().Split(' ')[1], process.PageFileUsage);
		}

		[Fact]
		public void AFailedLookupIsNotRepeatedAndAMissingProcessIsSaid() {
			ServerNode server = new ServerNode(new QueryTree()) { Name = "localhost" };
			ProcessNode process = new ProcessNode(new QueryTree(), server) { ProcessId = "not a number" };
			process.UpdateProcessInfo();
			Assert.StartsWith("Error while getting process info: ", process.Name);
			process.ProcessId = Process.GetCurrentProcess().Id.ToString();
			process.UpdateProcessInfo();
			Assert.StartsWith("Error while getting process info: ", process.Name);

			// No /proc folder exists for this id, so the search returns an empty collection rather
			// than an error.
			ProcessNode missing = new ProcessNode(new QueryTree(), server) { ProcessId = "999999999" };
			missing.UpdateProcessInfo();
			Assert.Equal("Unable to get process info", missing.Name);
		}
	}
}
