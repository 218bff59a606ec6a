/*
 * Root of the trace tree for one server: groups trace rows by client process ID, creates a
 * ProcessNode the first time an ID appears, forwards each row to it, then reports itself updated
 * to the QueryTree. Its counters are advanced by its ProcessNodes, not by its own code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using SqlServerTools.Data;
using System;
using System.Windows.Forms;
using System.Management;

namespace BelsaRia.SqlExpressProfiler.Logic
{
    public class ServerNode : IQueryTreeNode
    {
        QueryTree _queryTree;
        Dictionary<string, ProcessNode> _processes = new Dictionary<string, ProcessNode>();

        public ServerNode(QueryTree queryTree)
        {            
            _queryTree = queryTree;
            queryTree.OnChange(this, QueryTreeChangedType.NodeAdded);
        }

        public string Name { get; set; }

        public int ProcessCount { get; set; }

        public int ConnectionCount { get; set; }

        public int CommandCount { get; set; }

        public int ExecutionCount { get; set; }

        public void ImportRow(DataRow traceRow)
        {
            string processId = Convert.ToString(traceRow[TraceField.ClientProcessID.ToString()]);
            // The new node increments ProcessCount from its constructor and then runs a
            // synchronous WMI lookup, so the first row of each process waits for that query; later
            // rows for the same ID skip it.
            if (!_processes.ContainsKey(processId))
            {
                var node = new ProcessNode(_queryTree, this) { ProcessId = processId };
                _processes.Add(processId, node);                
                
                node.UpdateProcessInfo();                                
            }

            _processes[processId].ImportRow(traceRow);
            // Fired only after the process and its connection node have handled the row.
            _queryTree.OnChange(this, QueryTreeChangedType.NodeUpdated);
        }

        public bool HasChildren
        {
            get
            {
                return _processes.Count > 0;
            }
        }

        public System.Collections.IEnumerable Children
        {
            get
            {
                return _processes.Values;
            }
        }

        public void IncreaseExecutionCount()
        {
            this.ExecutionCount += 1;
        }

        public void IncreaseCommandCount()
        {
            this.CommandCount += 1;
        }

        public void IncreaseConnectionCount()
        {
            this.ConnectionCount += 1;
        }

        public void IncreaseProcessCount()
        {
            this.ProcessCount += 1;
        }
    }
}
