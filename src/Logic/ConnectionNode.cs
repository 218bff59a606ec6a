/*
 * Builds the node for one connection, grouping its trace rows into QueryNode children keyed by
 * exact statement text. Counts bubble upward: creating a QueryNode raises CommandCount here and on
 * the parent ProcessNode, and each started execution raises ExecutionCount along the same chain.
 * Timing and I/O figures are always null at this level. Every new node and every imported row is
 * reported to the QueryTree.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using SqlServerTools.Data;
namespace BelsaRia.SqlExpressProfiler.Logic {
	/// <summary>
	/// (node) SPID information, most of the operation logic is stored here.
	/// </summary>
	public class ConnectionNode : IQueryTreeNode {
		QueryTree _queryTree;
		ProcessNode _process;
		public ConnectionNode(QueryTree queryTree, ProcessNode process) {
			_queryTree = queryTree;
			_process = process;
			// The node announces itself to the tree as soon as it is built, before any row is
			// imported.
			queryTree.OnChange(this, QueryTreeChangedType.NodeAdded);

			process.IncreaseConnectionCount();
		}

		// Properties
		public string Name { get; set; }
		public ProcessNode ParentProcess {
			get {
				return _process;
			}
		}
		public TimeSpan? ExecutionTime { get { return null; } }
		public DateTime? StartTime { get { return null; } }
		public DateTime? EndTime { get { return null; } }
		public int? Reads { get { return null; } }
		public int? Writes { get { return null; } }
		public int? CPU { get { return null; } }
		public int CommandCount { get; set; }
		public int ExecutionCount { get; set; }

		private Dictionary<string, QueryNode> _queries = new Dictionary<string, QueryNode>();
		public string SPID { get; set; }

		

		/// <summary>
		/// Collects execution information.
		/// </summary>
		public void ImportRow(DataRow traceRow) {
			// Name is rebuilt on every row from SPID and that row's login, so SPID should be set
			// before the first import.
			Name = string.Format("Connection {0} (Username: {1})", SPID, traceRow[TraceField.LoginName.ToString()]);
			string textData = Convert.ToString(traceRow[TraceField.TextData.ToString()]);
			// Statements are matched by exact text, so a change in whitespace or case makes a
			// separate child. Creating the child also counts a new command through its
			// constructor.
			if (!_queries.ContainsKey(textData))
				_queries.Add(textData, new QueryNode(_queryTree, this) { Name = textData });
			_queries[textData].ImportRow(traceRow);
			// Raised after the child has taken the row, so listeners see the updated figures.
			_queryTree.OnChange(this, QueryTreeChangedType.NodeUpdated);
		}

		// Child accessors
		public bool HasChildren {
			get {
				return _queries.Count > 0;
			}
		}

		public IEnumerable Children {
			get {
				return _queries.Values;
			}
		}


		/// <summary>
		/// Called by child queries so the count stays in step at every level.
		/// </summary>
		public void IncreaseExecutionCount() {
			ExecutionCount++;
			_process.IncreaseExecutionCount();
		}

		public void IncreaseCommandCount() {
			CommandCount++;
			_process.IncreaseCommandCount();
		}
	}
}
