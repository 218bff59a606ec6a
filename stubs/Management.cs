// Stand-in for WMI (System.Management), which is part of Windows and can't be had here. It answers
// the one query that ProcessNode sends, select * from win32_process where ProcessId = N, for this
// machine, reading the process from /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management {
	public class ManagementScope {
		internal readonly string Host;

		public ManagementScope(string path) {
			Host = path.TrimStart('\\').Split('\\')[0];
		}

		public void Connect() {
			if (!new[] { ".", "localhost", "127.0.0.1", Environment.MachineName }.Contains(Host, StringComparer.OrdinalIgnoreCase))
				throw new COMException("The RPC server is unavailable.");
		}
	}

	public class ObjectQuery {
		public ObjectQuery(string queryString) {
			QueryString = queryString;
		}
		public string QueryString { get; private set; }
	}

	public class ManagementObjectSearcher : IDisposable {
		static readonly Regex ProcessQuery = new Regex(@"^select \* from win32_process where ProcessId = (\d+)$", RegexOptions.IgnoreCase);
		readonly ObjectQuery _query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) {
			_query = query;
		}

		public ManagementObjectCollection Get() {
			Match match = ProcessQuery.Match(_query.QueryString);
			if (!match.Success)
				throw new NotSupportedException("Unsupported query: " + _query.QueryString);
			string folder = "/proc/" + match.Groups[1].Value + "/";
			List<ManagementObject> found = new List<ManagementObject>();
			if (Directory.Exists(folder))
				found.Add(ManagementObject.FromProc(folder));
			return new ManagementObjectCollection(found);
		}

		public void Dispose() { }
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable {
		readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(List<ManagementObject> objects) {
			_objects = objects;
		}

		public int Count { get { return _objects.Count; } }
		public IEnumerator GetEnumerator() { return _objects.GetEnumerator(); }
		public void Dispose() { }
	}

	/// <summary>
	/// A Win32_Process: times in 100 ns units, sizes in bytes except PageFileUsage in KB.
	/// </summary>
	public class ManagementObject {
		readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
		string _owner;

		public object this[string propertyName] {
			get {
				object value;
				return _properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}

		/// <summary>GetOwner fills the [user, domain] slots of args.</summary>
		public object InvokeMethod(string methodName, object[] args) {
			if (methodName != "GetOwner")
				throw new NotSupportedException(methodName);
			args[0] = _owner;
			args[1] = Environment.MachineName;
			return 0;
		}

		internal static ManagementObject FromProc(string folder) {
			string stat = File.ReadAllText(folder + "stat");
			// Fields after the name in parentheses, from field 3 (state) on.
			string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
			Func<int, long> field = number => long.Parse(fields[number - 3]);
			Dictionary<string, string> status = File.ReadAllLines(folder + "status").Select(line => line.Split(new[] { ':' }, 2))
				.ToDictionary(pair => pair[0], pair => pair[1].Trim());
			// Another user's I/O counters and descriptors may be closed to this process: WMI leaves
			// such values empty.
			Dictionary<string, long> io = Readable(() => File.ReadAllLines(folder + "io").Select(line => line.Split(':'))
				.ToDictionary(pair => pair[0], pair => long.Parse(pair[1]))) ?? new Dictionary<string, long>();
			const long TicksPerClockTick = 100000; // clock ticks of 1/100 s
			string uid = status["Uid"].Split('\t')[0];
			ManagementObject process = new ManagementObject();
			process._owner = File.ReadAllLines("/etc/passwd").Select(line => line.Split(':'))
				.Where(entry => entry.Length > 2 && entry[2] == uid).Select(entry => entry[0]).DefaultIfEmpty(uid).First();
			process._properties["Caption"] = File.ReadAllText(folder + "comm").Trim();
			process._properties["CommandLine"] = File.ReadAllText(folder + "cmdline").Replace('\0', ' ').Trim();
			process._properties["HandleCount"] = Readable(() => Directory.GetFileSystemEntries(folder + "fd"))?.Length;
			process._properties["UserModeTime"] = field(14) * TicksPerClockTick;
			process._properties["KernelModeTime"] = field(15) * TicksPerClockTick;
			process._properties["PageFaults"] = field(10) + field(12);
			process._properties["ThreadCount"] = field(20);
			process._properties["VirtualSize"] = field(23);
			string data;
			if (status.TryGetValue("VmData", out data)) // kB, as WMI gives it
				process._properties["PageFileUsage"] = long.Parse(data.Split(' ')[0]);
			long count;
			if (io.TryGetValue("rchar", out count))
				process._properties["ReadTransferCount"] = count;
			if (io.TryGetValue("wchar", out count))
				process._properties["WriteTransferCount"] = count;
			return process;
		}

		static T Readable<T>(Func<T> read) where T : class {
			try {
				return read();
			}
			catch (UnauthorizedAccessException) {
				return null;
			}
		}
	}
}
