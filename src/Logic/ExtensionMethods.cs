namespace BelsaRia.SqlExpressProfiler.Logic {
	public static class ExtensionMethods {
		static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB" };

		/// <summary>
		/// A byte count as a readable size, e.g. 1536 gives "1.5 KB".
		/// </summary>
		public static string ToFileSize(this long size) {
			double value = size;
			int unit = 0;
			while (System.Math.Abs(value) >= 1024 && unit < Units.Length - 1) {
				value /= 1024;
				unit++;
			}
			return string.Format("{0:0.##} {1}", value, Units[unit]);
		}
	}
}
