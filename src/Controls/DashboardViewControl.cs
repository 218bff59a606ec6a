/*
 * Shows a local RDLC performance dashboard in a docked ReportViewer and fetches every dataset's
 * rows itself instead of letting the viewer query. ShowDashboard points the viewer at the report
 * file, then LoadDataSources parses that file's XML, runs each DataSet's query against
 * ConnectionString with the report's current parameter values, and attaches the tables by dataset
 * name. The drillthrough handler repeats that loading for each target report, so ConnectionString
 * must be set before showing the dashboard and stays in use afterwards.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Reporting.WinForms;

namespace BelsaRia.SqlExpressProfiler.Controls
{
    public partial class DashboardViewControl : UserControl
    {
        public DashboardViewControl()
        {
            InitializeComponent();
        }

        private string _connectionString;

        /// <summary>
        /// Read on every ShowDashboard call and every drillthrough, so a change affects the next
        /// report loaded, not the one on screen.
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        public void ShowDashboard()
        {
            
            // Reset drops the previously loaded report so a repeated call starts from a fresh
            // viewer before new data sources are added.
            reportViewer.Reset();
            reportViewer.LocalReport.DataSources.Clear();
            // Resolved against the current working directory, not the executable's folder, so the
            // report is found only when that directory holds the PerformanceDashboard folder.
            string reportPath = Path.Combine(Directory.GetCurrentDirectory(), @"PerformanceDashboard\Reports\performance_dashboard_main.rdlc");            
            reportViewer.LocalReport.ReportPath = reportPath;
            // Must come after ReportPath is set, because LoadDataSources loads the file at
            // report.ReportPath and asks the report for its parameters.
            LoadDataSources(reportViewer.LocalReport, this.ConnectionString);            
            
            reportViewer.RefreshReport();                                    
        }

        /// <summary>
        /// Each DataSet gets its own connection and a DataTable named after the dataset, the name
        /// the report binds its data regions to. Only elements in the 2005/01 definition namespace
        /// are found, and a DataSet without Query/CommandText makes the lookup return null and
        /// throw.
        /// </summary>
        static void LoadDataSources(LocalReport report, string connectionString)
        {
            XmlDocument reportDefinition = new XmlDocument();
            reportDefinition.XmlResolver = null;
            reportDefinition.Load(report.ReportPath);

            ReportParameterInfoCollection reportParameters = report.GetParameters();

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(reportDefinition.NameTable);
            namespaceManager.AddNamespace("x", @"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition");
            namespaceManager.AddNamespace("rd", @"http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");            

            foreach (XmlNode dataset in reportDefinition.DocumentElement.SelectNodes("//x:DataSet", namespaceManager))
            {                
                string dataSetName = dataset.Attributes["Name"].Value;
                XmlNode commandTypeNode = dataset.SelectSingleNode(".//x:Query/x:CommandType", namespaceManager);
                bool isStoredProcedure = commandTypeNode != null && commandTypeNode.InnerText == "StoredProcedure";
                
                string commandText = dataset.SelectSingleNode(".//x:Query/x:CommandText", namespaceManager).InnerText;
                               
                var dataTable = new DataTable(dataSetName);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {                                            
                    connection.Open();                        

                    SqlCommand command = new SqlCommand(commandText, connection);                    
                    if (isStoredProcedure) command.CommandType = CommandType.StoredProcedure;

                    foreach (ReportParameterInfo reportParameter in reportParameters)
                    {
                        string sqlParameterName = "@" + reportParameter.Name;
                        // Parameters with no value are not added at all, so
                        // GetReportParameterValue's DBNull branch is reached here only for a null
                        // first value.
                        if (reportParameter.Values.Count == 0)
                        {
                            continue;
                        }
                        else
                        {
                            // For a stored procedure, a parameter is passed only if this dataset
                            // declares a QueryParameter with the same @ name, because SQL Server
                            // rejects arguments a procedure does not declare; text queries get
                            // every valued report parameter.
                            if (isStoredProcedure)
                            {
                                XmlNode queryparameter = dataset.SelectSingleNode(string.Format(".//x:Query/x:QueryParameters/x:QueryParameter[@Name='{0}']", sqlParameterName), namespaceManager);
                                if (queryparameter == null)
                                    continue;
                            }

                            command.Parameters.AddWithValue(sqlParameterName, GetReportParameterValue(reportParameter));
                        }
                    }

                    dataTable.Load(command.ExecuteReader(CommandBehavior.CloseConnection));
                }

                report.DataSources.Add(new ReportDataSource(dataSetName, dataTable));
            }
        }

        private static object GetReportParameterValue(ReportParameterInfo parameter)
        {
            // Only the first value is used. Example: a Boolean holding "True" becomes 1, Integer
            // "42" becomes int 42, Float becomes Single, and other types pass their string
            // through.
            if (parameter.Values.Count == 0 || parameter.Values[0] == null)
                return DBNull.Value;

            switch (parameter.DataType)
            {
                case ParameterDataType.Boolean:
                    return Convert.ToBoolean(parameter.Values[0]) ? 1 : 0;
                case ParameterDataType.DateTime:
                    return Convert.ToDateTime(parameter.Values[0]);
                case ParameterDataType.Float:
                    return Convert.ToSingle(parameter.Values[0]);
                case ParameterDataType.Integer:
                    return Convert.ToInt32(parameter.Values[0]);
                default:
                    return parameter.Values[0];
            }
        }

        private void reportViewer_Drillthrough(object sender, DrillthroughEventArgs e)
        {
            // The drillthrough target is a new report with its own definition and parameters, so
            // its datasets are fetched the same way with the same connection string.
            LocalReport localReport = (LocalReport)e.Report;
            LoadDataSources(localReport, ConnectionString);            
        }
    }
}
