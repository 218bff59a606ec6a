using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using SqlServerTools.Data;
namespace BelsaRia.SqlExpressProfiler.Logic {
	/// <summary>
	/// (node) Detailed information about one instance of a SPID query.
	/// </summary>
	public class QueryInstanceNode : IQueryTreeNode {
		// Properties
		public string Name { get; set; }
		public TimeSpan? ExecutionTime { get; set; }
		public DateTime? StartTime { get; set; }
		public DateTime? EndTime { get; set; }
		public int? Reads { get; set; }
		public int? Writes { get; set; }
		public int? CPU { get; set; }
		/// <summary>
		/// Each instance stands for exactly one run.
		/// </summary>
		public int ExecutionCount { get { return 1; } }

		/// <summary>
		/// Take information from completed trace event and put it in this node.
		/// </summary>
		public void CompleteWith(DataRow completedTraceRow) {
			// Duration is read as ticks of 100 ns, so 10,000,000 becomes one second. A DBNull in
			// any of these fields makes Convert throw.
			ExecutionTime = new TimeSpan(Convert.ToInt32(completedTraceRow[TraceField.Duration.ToString()]));
			Reads = Convert.ToInt32(completedTraceRow[TraceField.Reads.ToString()]);
			Writes = Convert.ToInt32(completedTraceRow[TraceField.Writes.ToString()]);
			CPU = Convert.ToInt32(completedTraceRow[TraceField.CPU.ToString()]);
			EndTime = Convert.ToDateTime(completedTraceRow[TraceField.EndTime.ToString()]);
		}

		// Child accessors
		public bool HasChildren {
			get {
				// Leaf node: a single run has no children.
				return false;
			}
		}

		public IEnumerable Children {
			get {
				return null;
			}
		}

	}
}
