/*
 * Tests a query tree that is fed trace rows through a server node, and a file-size formatter. The
 * helpers build trace tables and rows in memory, so the test can replay starts and completions on
 * two client processes. It then checks the counts, the averages, the order of runs and the change
 * events raised while importing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaRia.SqlExpressProfiler.Logic;
using SqlServerTools.Data;
using Xunit;

namespace BelsaRia.SqlExpressProfiler.Tests {
	public class QueryTreeTests {
		/// <summary>
		/// Adds one text column per TraceField value, named after the enum member, so rows can be
		/// indexed by field name.
		/// </summary>
		internal static DataTable NewTrace() {
			DataTable trace = new DataTable();
			foreach (TraceField field in Enum.GetValues(typeof(TraceField)))
				trace.Columns.Add(field.ToString());
			return trace;
		}

		/// <summary>
		/// Builds a row that starts at 10:00 plus the given second; duration is in ticks and is
		/// also added to the start time to give the end time.
		/// </summary>
		internal static DataRow Row(DataTable trace, int eventClass, string process, string spid, string text, int second, int duration = 0, int reads = 0) {
			DataRow row = trace.NewRow();
			row[TraceField.EventClass.ToString()] = eventClass;
			row[TraceField.ClientProcessID.ToString()] = process;
			row[TraceField.SPID.ToString()] = spid;
			row[TraceField.LoginName.ToString()] = "sa";
			row[TraceField.TextData.ToString()] = text;
			row[TraceField.StartTime.ToString()] = new DateTime(2026, 1, 1, 10, 0, second);
			row[TraceField.EndTime.ToString()] = new DateTime(2026, 1, 1, 10, 0, second).AddTicks(duration);
			row[TraceField.Duration.ToString()] = duration;
			row[TraceField.Reads.ToString()] = reads;
			// Writes and CPU are fixed multiples of reads, so each average can be checked from the
			// reads alone.
			row[TraceField.Writes.ToString()] = 2 * reads;
			row[TraceField.CPU.ToString()] = 3 * reads;
			return row;
		}

		[Fact]
		public void ImportedRowsBuildTheTreeRollUpCountsAndAverageRuns() {
			DataTable trace = NewTrace();
			QueryTree queryTree = new QueryTree();
			List<Tuple<IQueryTreeNode, QueryTreeChangedType>> changes = new List<Tuple<IQueryTreeNode, QueryTreeChangedType>>();
			queryTree.Changed += (node, changeType) => changes.Add(Tuple.Create(node, changeType));
			ServerNode server = new ServerNode(queryTree) { Name = "localhost" };

			server.ImportRow(Row(trace, 12, "100", "51", "SELECT 1", 0, 10000000, 4)); // no open run: dropped
			server.ImportRow(Row(trace, 11, "100", "51", "SELECT 1", 1));
			server.ImportRow(Row(trace, 11, "100", "51", "SELECT 1", 2));
			server.ImportRow(Row(trace, 12, "100", "51", "SELECT 1", 3, 10000000, 10));
			server.ImportRow(Row(trace, 12, "100", "51", "SELECT 1", 4, 30000000, 20));
			server.ImportRow(Row(trace, 11, "200", "52", "UPDATE t SET a = 1", 5));

			// The three executions are the three event-11 starts: two of SELECT 1 on connection 51
			// and one UPDATE on connection 52.
			Assert.Equal(new[] { 2, 2, 2, 3 }, new[] { server.ProcessCount, server.ConnectionCount, server.CommandCount, server.ExecutionCount });
			ProcessNode process = server.Children.Cast<ProcessNode>().First();
			ConnectionNode connection = process.Children.Cast<ConnectionNode>().Single();
			Assert.Equal("Connection 51 (Username: sa)", connection.Name);
			QueryNode query = connection.Children.Cast<QueryNode>().Single();
			Assert.Equal(2, query.ExecutionCount);
			// The durations of 10,000,000 and 30,000,000 ticks are 1 and 3 seconds, which average
			// to 2 seconds.
			Assert.Equal(TimeSpan.FromSeconds(2), query.ExecutionTime);
			// Reads of 10 and 20 average to 15, so writes average 30 and CPU averages 45.
			Assert.Equal(new int?[] { 15, 30, 45 }, new[] { query.Reads, query.Writes, query.CPU });
			List<QueryInstanceNode> runs = query.Children.Cast<QueryInstanceNode>().ToList();
			// The run completed later, with 20 reads, is listed first.
			Assert.Equal(new int?[] { 20, 10 }, runs.Select(run => run.Reads));

			Assert.Contains(changes, change => change.Item1 == connection && change.Item2 == QueryTreeChangedType.NodeAdded);
			Assert.Contains(changes, change => change.Item1 == server && change.Item2 == QueryTreeChangedType.NodeUpdated);
		}

		[Theory]
		[InlineData(1023L, "1023 bytes")]
		[InlineData(1536L, "1.5 KB")]
		[InlineData(5L * 1024 * 1024 * 1024, "5 GB")]
		public void ToFileSizeStepsThroughTheUnits(long size, string expected) {
			// A comma is swapped for a point, so cultures that use a comma as the decimal
			// separator still match, as in 1536 / 1024 = 1.5 KB.
			Assert.Equal(expected, size.ToFileSize().Replace(',', '.'));
		}
	}
}
