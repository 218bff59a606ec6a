/*
 * Represents one client process in the trace tree, sitting under a ServerNode and holding one
 * ConnectionNode per SPID that receives every trace row for it. Creating a node announces it to
 * the QueryTree and bumps the server's process count; each imported row announces an update.
 * UpdateProcessInfo fills the descriptive properties from WMI's Win32_Process on the server's
 * machine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using SqlServerTools.Data;
using System;
using System.Windows.Forms;
using System.Management;
using System.Text.RegularExpressions;

namespace BelsaRia.SqlExpressProfiler.Logic
{
    public class ProcessNode : IQueryTreeNode
    {
        QueryTree _queryTree;
        ServerNode _server;
        Dictionary<string, ConnectionNode> _connections = new Dictionary<string, ConnectionNode>();
        /// <summary>
        /// Set after the first failed WMI lookup; from then on UpdateProcessInfo returns at once
        /// and Name keeps the error text.
        /// </summary>
        bool _unableUpdateInfo = false;
        /// <summary>
        /// Captures the quoted text after -ap; for -ap "DefaultAppPool" group 1 is DefaultAppPool.
        /// </summary>
        static readonly Regex ApplicationPoolRegex = new Regex("-ap \"([^\"]+)\"");

        public ProcessNode(QueryTree queryTree, ServerNode server)
        {           
            _server = server;
            _queryTree = queryTree;
            // Runs before ServerNode's object initializer assigns ProcessId, so listeners see this
            // node with ProcessId still null.
            queryTree.OnChange(this, QueryTreeChangedType.NodeAdded);
            server.IncreaseProcessCount();                        
        }

        public ServerNode ParentServer
        {
            get
            {
                return _server;
            }
        }

        public string ProcessId { get; set; }

        public string Name { get; set; }

        public int? HandleCount { get; set; }

        public TimeSpan? KernelModeTime { get; set; }

        public string OtherIO { get; set; }

        public int? PageFaults { get; set; }

        public string PageFileUsage { get; set; }

        public string VirtualMemory { get; set; }

        public string ReadIO { get; set; }

        public int? ThreadCount { get; set; }

        public TimeSpan? UserModeTime { get; set; }

        public string WriteIO { get; set; }

        public string UserName { get; set; }
        
        public int ConnectionCount { get; set; }

        public int CommandCount { get; set; }

        public int ExecutionCount { get; set; }

        public void UpdateProcessInfo()
		{
            try
            {
                if (_unableUpdateInfo)
                    return;

                // Connects to cimv2 on the machine named by the parent server, so Name must be a
                // host WMI can reach.
                ManagementScope pScope = new ManagementScope(@"\\" + this.ParentServer.Name + @"\root\cimv2");
                pScope.Connect();
                // int.Parse throws on an empty or non-numeric ProcessId, and the catch below
                // records that in Name.
                ObjectQuery query = new ObjectQuery("select * from win32_process where ProcessId = " + int.Parse(this.ProcessId));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(pScope, query))
                {
                    using (ManagementObjectCollection processes = searcher.Get())
                    {
                        foreach (ManagementObject proc in processes)
                        {
                            Name = Convert.ToString(proc["Caption"]); //Name
                            HandleCount = Convert.ToInt32(proc["HandleCount"]); //Handles
                            // The raw counter is used directly as TimeSpan ticks of 100
                            // nanoseconds each.
                            KernelModeTime = new TimeSpan(Convert.ToInt64(proc["KernelModeTime"])); //Kernel Mode Time;
                            OtherIO = ExtensionMethods.ToFileSize(Convert.ToInt64(proc["OtherTransferCount"])); //Other IO
                            PageFaults = Convert.ToInt32(proc["PageFaults"]); //PageFaults
                            // Example: a reading of 2048 becomes 2,097,152 bytes before
                            // formatting.
                            PageFileUsage = ExtensionMethods.ToFileSize(Convert.ToInt64(proc["PageFileUsage"]) * 1024); //Page File Usage, given in KB
                            VirtualMemory = ExtensionMethods.ToFileSize(Convert.ToInt64(proc["VirtualSize"])); //Virtual Memory
                            ReadIO = ExtensionMethods.ToFileSize(Convert.ToInt64(proc["ReadTransferCount"])); //Read IO
                            ThreadCount = Convert.ToInt32(proc["ThreadCount"]); //Threads
                            UserModeTime = new TimeSpan(Convert.ToInt64(proc["UserModeTime"])); //User Mode Time
                            WriteIO = ExtensionMethods.ToFileSize(Convert.ToInt64(proc["WriteTransferCount"])); //Write IO

                            object[] procOwnerArgs = new object[] { string.Empty, string.Empty };
                            // InvokeMethod writes the out values back into the array, user at
                            // index 0 and domain at index 1, which the format below swaps.
                            proc.InvokeMethod("GetOwner", procOwnerArgs);
                            UserName = string.Format("{1}\\{0}", procOwnerArgs); //User Name: domain\user

                            // For this executable the pool given after -ap is appended, e.g.
                            // w3wp.exe (DefaultAppPool); without a match the name stays as is.
                            if (Name == "w3wp.exe")
                            {
                                Match m = ApplicationPoolRegex.Match(Convert.ToString(proc["CommandLine"]));
                                if (m.Success)
                                    Name = Name + string.Format(" ({0})", m.Groups[1]);
                            }

                        }
                        // No matching process leaves the flag unset, so a later call queries WMI
                        // again.
                        if (processes.Count == 0)
                        {
                            Name = "Unable to get process info";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Name = "Error while getting process info: " + ex.Message;
                _unableUpdateInfo = true;
            }
		}

        public void ImportRow(DataRow traceRow)
        {            
            // The first row with an unseen SPID creates and stores its ConnectionNode; later rows
            // with that SPID reuse it.
            string spid = Convert.ToString(traceRow[TraceField.SPID.ToString()]);
            if (!_connections.ContainsKey(spid))
            {
                _connections.Add(spid, new ConnectionNode(_queryTree, this) { SPID = spid });                
            }

            _connections[spid].ImportRow(traceRow);
            _queryTree.OnChange(this, QueryTreeChangedType.NodeUpdated);
        }

        public bool HasChildren
        {
            get
            {
                return _connections.Count > 0;
            }
        }

        public System.Collections.IEnumerable Children
        {
            get
            {
                return _connections.Values;
            }
        }

        /// <summary>
        /// Each Increase method bumps this process's counter and the parent server's, so the server
        /// totals include every process's increments.
        /// </summary>
        public void IncreaseExecutionCount()
        {
            this.ExecutionCount += 1;
            _server.IncreaseExecutionCount();
        }

        public void IncreaseCommandCount()
        {
            this.CommandCount += 1;
            _server.IncreaseCommandCount();
        }

        public void IncreaseConnectionCount()
        {
            this.ConnectionCount += 1;
            _server.IncreaseConnectionCount();
        }
    }
}
