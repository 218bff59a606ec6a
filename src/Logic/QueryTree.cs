namespace BelsaRia.SqlExpressProfiler.Logic {
	public enum QueryTreeChangedType {
		NodeAdded,
		NodeUpdated
	}

	public delegate void QueryTreeChangedEventHandler(IQueryTreeNode node, QueryTreeChangedType changeType);

	/// <summary>
	/// The nodes report every change here; a view listens to Changed to add or refresh a node.
	/// </summary>
	public class QueryTree {
		public event QueryTreeChangedEventHandler Changed;

		public void OnChange(IQueryTreeNode node, QueryTreeChangedType changeType) {
			QueryTreeChangedEventHandler handler = Changed;
			if (handler != null)
				handler(node, changeType);
		}
	}
}
