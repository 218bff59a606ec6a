// Stand-in for Microsoft's report viewer (Microsoft.Reporting.WinForms), which can't be had here.
// It renders no layout: it reads the local report definition (RDL) for its parameters and
// drillthrough actions, and shows each data source's table as a grid.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace Microsoft.Reporting.WinForms {
	public enum ParameterDataType { Boolean, DateTime, Integer, Float, String }

	public class ReportParameterInfo {
		public string Name { get; internal set; }
		public ParameterDataType DataType { get; internal set; }
		public IList<string> Values { get; internal set; }
	}

	public class ReportParameterInfoCollection : List<ReportParameterInfo> { }

	public class ReportDataSource {
		public ReportDataSource(string name, object value) {
			Name = name;
			Value = value;
		}
		public string Name { get; set; }
		public object Value { get; set; }
	}

	public class LocalReport {
		/// <summary>Parameter values handed over by a drillthrough; they replace the defaults.</summary>
		internal readonly Dictionary<string, string> PassedValues = new Dictionary<string, string>();
		readonly List<ReportDataSource> _dataSources = new List<ReportDataSource>();

		/// <summary>
		/// DisplayName, EnableExternalImages and EnableHyperlinks are only stored in this stub,
		/// whereas Microsoft's LocalReport uses them when it renders.
		/// </summary>
		public string DisplayName { get; set; }
		public bool EnableExternalImages { get; set; }
		public bool EnableHyperlinks { get; set; }
		public string ReportPath { get; set; }
		public List<ReportDataSource> DataSources { get { return _dataSources; } }

		internal XmlDocument LoadDefinition(out XmlNamespaceManager ns) {
			XmlDocument definition = new XmlDocument { XmlResolver = null };
			definition.Load(ReportPath);
			ns = new XmlNamespaceManager(definition.NameTable);
			ns.AddNamespace("x", definition.DocumentElement.NamespaceURI);
			return definition;
		}

		public ReportParameterInfoCollection GetParameters() {
			XmlNamespaceManager ns;
			XmlDocument definition = LoadDefinition(out ns);
			ReportParameterInfoCollection parameters = new ReportParameterInfoCollection();
			foreach (XmlNode parameter in definition.SelectNodes("//x:ReportParameters/x:ReportParameter", ns)) {
				string name = parameter.Attributes["Name"].Value, passed;
				List<string> values = new List<string>();
				if (PassedValues.TryGetValue(name, out passed))
					values.Add(passed);
				else
					foreach (XmlNode value in parameter.SelectNodes("x:DefaultValue/x:Values/x:Value", ns))
						values.Add(value.InnerText);
				parameters.Add(new ReportParameterInfo {
					Name = name,
					DataType = (ParameterDataType)Enum.Parse(typeof(ParameterDataType), parameter.SelectSingleNode("x:DataType", ns).InnerText),
					Values = values
				});
			}
			return parameters;
		}
	}

	public class DrillthroughEventArgs : EventArgs {
		public DrillthroughEventArgs(LocalReport report) {
			Report = report;
		}
		public LocalReport Report { get; private set; }
	}

	public delegate void DrillthroughEventHandler(object sender, DrillthroughEventArgs e);

	public class ReportViewer : UserControl {
		static readonly Regex FieldExpression = new Regex(@"^=Fields!(\w+)\.Value$");
		readonly Panel _page = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

		public ReportViewer() {
			Controls.Add(_page);
			Reset();
		}

		public LocalReport LocalReport { get; private set; }
		/// <summary>
		/// These Show properties change nothing in this stub, whereas Microsoft's viewer shows or
		/// hides those toolbar and prompt parts with them.
		/// </summary>
		public bool ShowDocumentMapButton { get; set; }
		public bool ShowPageNavigationControls { get; set; }
		public bool ShowParameterPrompts { get; set; }
		public bool ShowStopButton { get; set; }
		public event DrillthroughEventHandler Drillthrough;

		public void Reset() {
			LocalReport = new LocalReport();
			_page.Controls.Clear();
		}

		/// <summary>
		/// One grid a data source. A cell of a column that a drillthrough textbox of the data
		/// set's data region shows is a link to the target report.
		/// </summary>
		public void RefreshReport() {
			_page.Controls.Clear();
			XmlNamespaceManager ns;
			XmlDocument definition = LocalReport.LoadDefinition(out ns);
			foreach (ReportDataSource source in LocalReport.DataSources) {
				Dictionary<string, XmlNode> links = new Dictionary<string, XmlNode>();
				foreach (XmlNode textbox in definition.SelectNodes(string.Format("//x:*[x:DataSetName='{0}']//x:Textbox[x:Action/x:Drillthrough]", source.Name), ns)) {
					Match field = FieldExpression.Match(textbox.SelectSingleNode("x:Value", ns).InnerText);
					if (field.Success)
						links[field.Groups[1].Value] = textbox.SelectSingleNode("x:Action/x:Drillthrough", ns);
				}
				DataTable table = (DataTable)source.Value;
				DataGridView grid = new DataGridView {
					Name = source.Name, DataSource = table, ReadOnly = true, AllowUserToAddRows = false,
					Dock = DockStyle.Top, Height = 50 + 24 * table.Rows.Count, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
				};
				grid.DataBindingComplete += delegate {
					foreach (DataGridViewColumn column in grid.Columns)
						if (links.ContainsKey(column.DataPropertyName))
							column.DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.Blue, Font = new Font(grid.Font, FontStyle.Underline) };
				};
				grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e) {
					XmlNode drillthrough;
					if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && links.TryGetValue(grid.Columns[e.ColumnIndex].DataPropertyName, out drillthrough))
						OnDrillthrough(drillthrough, ns, ((DataRowView)grid.Rows[e.RowIndex].DataBoundItem).Row);
				};
				_page.Controls.Add(grid);
				grid.BringToFront();
			}
		}

		/// <summary>
		/// Makes the target report beside the current one with the values taken from the clicked
		/// row, lets the handler load its data, then shows it.
		/// </summary>
		void OnDrillthrough(XmlNode drillthrough, XmlNamespaceManager ns, DataRow row) {
			string path = LocalReport.ReportPath;
			LocalReport target = new LocalReport {
				ReportPath = path.Substring(0, path.LastIndexOfAny(new[] { '/', '\\' }) + 1) + drillthrough.SelectSingleNode("x:ReportName", ns).InnerText + ".rdlc"
			};
			foreach (XmlNode parameter in drillthrough.SelectNodes("x:Parameters/x:Parameter", ns)) {
				string expression = parameter.SelectSingleNode("x:Value", ns).InnerText;
				Match field = FieldExpression.Match(expression);
				object value = field.Success ? row[field.Groups[1].Value] : expression;
				target.PassedValues[parameter.Attributes["Name"].Value] = value == DBNull.Value ? null : Convert.ToString(value);
			}
			if (Drillthrough != null)
				Drillthrough(this, new DrillthroughEventArgs(target));
			LocalReport = target;
			RefreshReport();
		}
	}
}
