/*
 * Declares the service contract for exporting SQL data sources into SQLite database files that are
 * returned compressed, either at once or prepared in the background under a dashboard or report
 * name. A client starts a Prepare call, polls the matching Exist call, then fetches the files with
 * the GetPrepared call.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace TELVANEX.Server.Services
{
	[ServiceContract(Namespace = "http://www.brirerio.com/services/gateway")]
	public interface ISqlService
	{
		[OperationContract]
		ServicePingResult Ping();

		/// <summary>
		/// Exports every given data source in one call and keeps no files on the server afterwards.
		/// </summary>
		[OperationContract]
		List<DashboardDataSetResult> GetDashboardDataSet_Compressed(List<SqlDataSourceInfo> datasourceInfos);

		[OperationContract]
		ServiceResult PrepareDashboardDataSet_Compressed(string dashboardName, List<SqlDataSourceInfo> datasourceInfos);

		[OperationContract]
		List<DashboardDataSetResult> GetPreparedDashboardDataSet_Compressed(string dashboardName);

		[OperationContract]
		ServiceResult PreparedDashboardDataSetExist(string dashboardName);

		[OperationContract]
		ReportDataSetResult GetReportDataSet_Compressed(SqlDataSourceInfo dataSourceInfo);

		[OperationContract]
		ServiceResult PrepareReportDataSet_Compressed(string dashboardName, List<SqlDataSourceInfo> datasourceInfos);

		[OperationContract]
		ReportDataSetResult GetPreparedReportDataSet_Compressed(string reportName);

		[OperationContract]
		ServiceResult PreparedReportDataSetExist(string reportName);
	}
}
