// Stand-in for the trace column names of the SqlServerTools.Data library, which no registry
// serves: TraceField.X.ToString() is the name of a trace DataRow's column.
namespace SqlServerTools.Data {
	public enum TraceField {
		EventClass,
		SPID,
		ClientProcessID,
		LoginName,
		TextData,
		StartTime,
		EndTime,
		Duration,
		Reads,
		Writes,
		CPU
	}
}
