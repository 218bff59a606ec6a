/*
 * Tracks every execution of one statement text. A row whose event class is 11 opens a pending
 * QueryInstanceNode. Any other row completes the oldest pending instance, moves it to the
 * completed list and refreshes the running averages. Each started execution is counted up through
 * the connection and process.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using SqlServerTools.Data;
using System.Linq;
namespace BelsaRia.SqlExpressProfiler.Logic {
	/// <summary>
	/// (node) SPID query information, most of the operation logic is stored here.
	/// </summary>
	public class QueryNode : IQueryTreeNode {
		int _overallReads = 0, _overallWrites = 0, _overallCPU = 0;
		ConnectionNode _connectionNode;
		/// <summary>
		/// Building a query node counts as one new command on its connection and its process.
		/// </summary>
		public QueryNode(QueryTree queryTree, ConnectionNode connection) {
			_connectionNode = connection;
			connection.IncreaseCommandCount();
		}

		// Properties
		public string Name { get; set; }
		public TimeSpan? ExecutionTime { get; set; }
		public DateTime? StartTime { get; set; }
		public DateTime? EndTime { get; set; }
		public int? Reads { get; set; }
		public int? Writes { get; set; }
		public int? CPU { get; set; }
		public int? CommandCount { get; set; }
		public int ExecutionCount { get; set; }

		List<QueryInstanceNode> _completedInstances = new List<QueryInstanceNode>(), _instances = new List<QueryInstanceNode>();
		TimeSpan _overallExecutionTime = TimeSpan.Zero;


		/// <summary>
		/// Collects execution information.
		/// </summary>
		public void ImportRow(DataRow traceRow) {
			// Process a starting trace row
			QueryInstanceNode query;
			if (Convert.ToInt32(traceRow[TraceField.EventClass.ToString()]) == 11) {
				query = new QueryInstanceNode() { Name = Name, StartTime = Convert.ToDateTime(traceRow[TraceField.StartTime.ToString()]) };
				_instances.Add(query);
				IncreaseExecutionCount();
				// StartTime follows the most recent start, not the first.
				StartTime = query.StartTime; // Update the start time since it has only just started
			}
			else { // Process a completed trace row
				// Completions are paired first-in, first-out with pending starts. A completion row
				// with no pending start is dropped.
				query = _instances.FirstOrDefault();
				if (query == null)
					return;
				query.CompleteWith(traceRow);
				// Inserting at index 0 keeps the newest completed run first.
				_instances.Remove(query); _completedInstances.Insert(0, query);

				// Update execution time
				int count = _completedInstances.Count;
				EndTime = query.EndTime;
				if (query.ExecutionTime.HasValue) {
					_overallExecutionTime += query.ExecutionTime.Value;
					// The average is the running total divided by the number of completed runs.
					// With runs of 10 and 30 ticks the total is 40 and the count 2, so the average
					// is 20.
					ExecutionTime = TimeSpan.FromTicks(_overallExecutionTime.Ticks / count);
				}
				if (query.Reads.HasValue) {
					_overallReads += query.Reads.Value;
					// Integer division truncates, so reads of 3 and 4 average to 3.
					Reads = _overallReads / count;
				}
				if (query.Writes.HasValue) {
					_overallWrites += query.Writes.Value;
					Writes = _overallWrites / count;
				}
				if (query.CPU.HasValue) {
					_overallCPU += query.CPU.Value;
					CPU = _overallCPU / count;
				}
			}
		}

		private void IncreaseExecutionCount() {
			ExecutionCount++;
			_connectionNode.IncreaseExecutionCount();
		}

		// Child accessors
		public bool HasChildren {
			get {
				return _instances.Count > 0 || _completedInstances.Count > 0;
			}
		}

		public IEnumerable Children {
			get {
				// Pending instances come first, then completed ones from newest to oldest. Union
				// drops repeated references.
				return _instances.Union(_completedInstances);
			}
		}
	}
}
