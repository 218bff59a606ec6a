using System.Collections;
namespace BelsaRia.SqlExpressProfiler.Logic {
	/// <summary>
	/// A node of the query tree: server, process, connection, query or query instance.
	/// </summary>
	public interface IQueryTreeNode {
		string Name { get; }
		bool HasChildren { get; }
		IEnumerable Children { get; }
	}
}
