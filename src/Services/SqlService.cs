/*
 * Exports SQL Server data sources into SQLite files in a per-name directory tree and returns their
 * bytes, either at once or after background preparation. Direct calls export into a GUID-named
 * directory and delete it when done. Prepare calls export into a temporary directory, then move
 * the finished files into the directory named after the dashboard or report; for dashboards they
 * also record start, completion, failure or timeout on the matching dashboard record. The
 * GetPrepared and Exist calls read whatever .db files that named directory holds. One service
 * instance serves all calls in parallel and keeps no fields, so calls share only files on disk.
 */
using MobiSolutions.Logging;
using MobiManagement.DataModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Services.Client;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TELVANEX.Server.Services
{
	/// <summary>
	/// Implementation of the Sql service.
	/// </summary>
	[ServiceBehavior(
		Namespace = "http://www.brirerio.com/services/gateway",
		InstanceContextMode = InstanceContextMode.Single,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		MaxItemsInObjectGraph = Int32.MaxValue)]
	public class SqlService : ISqlService
	{
		#region Dashboard operations

		/// <summary>
		/// Returns the data sets that corresponds to the given parameter in a compressed (zip) format.
		/// </summary>
		public List<DashboardDataSetResult> GetDashboardDataSet_Compressed(List<SqlDataSourceInfo> datasourceInfos)
		{
			// Missing startup parameters fall back to 0 records, 0 minutes and no indexes; with a
			// 0 timeout no Connection Timeout is added to built connection strings.
			long maxRecords = GatewayServer.Instance.ServerStartupParameter?.SQLService_MaxRecords ?? 0;
			int sqlTimeoutInMinutes = GatewayServer.Instance.ServerStartupParameter?.SQLService_SqlTimeoutInMinutes ?? 0;
			bool createIndexes = GatewayServer.Instance.ServerStartupParameter?.SQLite_CreateIndexes ?? false;

			var dataSetsList = new List<DashboardDataSetResult>();
			// A fresh GUID name gives each call its own directory, so parallel calls on the single
			// service instance never write into the same folder.
			var sqliteDbDirectory = GetSqliteDbDirectory(Guid.NewGuid().ToString(), "Dashboards");
			try
			{
				foreach (var datasourceInfo in datasourceInfos)
				{
					// Each result already holds its compressed bytes in memory, which is why the
					// files can be deleted before returning.
					DashboardDataSetResult result = ExportDashboardSqliteData(maxRecords, sqlTimeoutInMinutes, sqliteDbDirectory, datasourceInfo, createIndexes);
					dataSetsList.Add(result);
				}
			}
			finally
			{
				//Delete the database after the end of the operation.
				try
				{
					// A failed delete is only logged, so the export results, or the exception that
					// ended the loop, still reach the caller.
					sqliteDbDirectory.Delete(recursive: true);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
			}

			return dataSetsList;
		}

		/// <summary>
		/// Prepares the data sets that corresponds to the given dashboard name.
		/// This method starts preparing the data set of the given dashboard in the background.
		/// Use the PreparedDashboardDataSetExist() method to check whether the dataset is available to read.
		/// </summary>
		/// <param name="dashboardName"></param>
		/// <param name="datasourceInfos"></param>
		/// <returns></returns>
		public ServiceResult PrepareDashboardDataSet_Compressed(string dashboardName, List<SqlDataSourceInfo> datasourceInfos)
		{
			// Returned at once: the work runs later on the thread pool, and its outcome is written
			// only to the dashboard record, never to this result.
			var ret = new ServiceResult
			{
				MachineName = Environment.MachineName,
				Time = DateTime.UtcNow,
				Message = "Dataset prepare has started"
			};

			long maxRecords = GatewayServer.Instance.ServerStartupParameter?.SQLService_MaxRecords ?? 0;
			int sqlTimeoutInMinutes = GatewayServer.Instance.ServerStartupParameter?.SQLService_SqlTimeoutInMinutes ?? 0;
			bool createIndexes = GatewayServer.Instance.ServerStartupParameter?.SQLite_CreateIndexes ?? false;

			var cancellationTokenSource = new CancellationTokenSource();
			// Example: 5 minutes gives a cancel after 5 min 30 s. With 0 no cancellation is
			// scheduled, so the task can only fault or complete.
			if (sqlTimeoutInMinutes > 0)
			{
				//Wait a little longer to relay count the duration properly
				cancellationTokenSource.CancelAfter(new TimeSpan(0, sqlTimeoutInMinutes, 30));
			}
			// Captured before the task starts so every outcome handler reports the same start
			// time.
			DateTime dtBeforeRun = DateTime.UtcNow;

			Action action = () =>
			{
				// Runs inside the task, so an error while writing the running marker faults the
				// task and leads to the failure handler.
				OnDashboardStart(dashboardName, dtBeforeRun);

				//Create a temporary directory to prepare the dashboard databases
				var sqliteTempDbDirectory = GetSqliteDbDirectory($"{dashboardName}_TEMP_{Guid.NewGuid()}", "Dashboards");
				// Exports go to a unique temporary directory first, so the named directory keeps
				// its previous files until every data source has exported.
				var sqliteDbDirectory = GetSqliteDbDirectory(dashboardName, "Dashboards");

				var results = new List<DashboardDataSetResult>();
				foreach (var datasourceInfo in datasourceInfos)
				{
					DashboardDataSetResult result = ExportDashboardSqliteData(maxRecords, sqlTimeoutInMinutes, sqliteTempDbDirectory, datasourceInfo, createIndexes);
					results.Add(result);
					// The token is checked only after each data source finishes; an export already
					// running is not interrupted. Throwing with this same token ends the task as
					// Canceled rather than Faulted.
					cancellationTokenSource.Token.ThrowIfCancellationRequested();
				}

				//Move the files to the Dataset directory after the operation success only!
				foreach (var result in results)
				{
					var sourceFilePath = Path.Combine(sqliteTempDbDirectory.FullName, result.DatabaseName);
					var destinationFilePath = Path.Combine(sqliteDbDirectory.FullName, result.DatabaseName);
					try
					{
						// The old file is removed first because File.Move does not overwrite an
						// existing target. Files in the named directory whose data source is not
						// in this request stay in place.
						File.Delete(destinationFilePath);
						File.Move(sourceFilePath, destinationFilePath);
					}
					catch (Exception ex)
					{
						Logger.Error(ex.Message, ex);
						// Rethrowing faults the task, skips the temporary-directory deletion below
						// and routes to the failure handler; files already moved stay in the named
						// directory.
						throw;
					}
				}
				sqliteTempDbDirectory.Delete(recursive: true);
			};

			// Passing the token to Task.Run also ends the task as Canceled, without running the
			// action, if the cancellation fires before the task starts.
			var baseTask = Task.Run(action, cancellationTokenSource.Token);

			//Failure continuation
			baseTask.ContinueWith(t =>
			{
				// Each continuation uses an exclusive OnlyOn option, so exactly one of the three
				// handlers runs for a given outcome; errors inside a handler are only logged.
				DateTime dtAfterRun = DateTime.UtcNow;
				try
				{
					// For a faulted task t.Exception is never null, so the failure handler can
					// enumerate its inner exceptions directly.
					OnDashboardFailure(dashboardName, dtBeforeRun, dtAfterRun, t.Exception);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
			}, TaskContinuationOptions.OnlyOnFaulted);

			//Successful completion continuation
			baseTask.ContinueWith(t =>
			{
				DateTime dtAfterRun = DateTime.UtcNow;
				try
				{
					OnDashboardCompleted(dashboardName, dtBeforeRun, dtAfterRun);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
			}, TaskContinuationOptions.OnlyOnRanToCompletion);

			//Timeout completion continuation
			baseTask.ContinueWith(t =>
			{
				DateTime dtAfterRun = DateTime.UtcNow;
				try
				{
					// A task canceled through its token has a null Exception, so the timeout
					// handler then uses its fixed timed-out message.
					OnDashboardTimeout(dashboardName, dtBeforeRun, dtAfterRun, t.Exception);
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
				}
			}, TaskContinuationOptions.OnlyOnCanceled);
			return ret;
		}

		/// <summary>
		/// Marks the dashboard record as running since dtBeforeRun on this installation, using the
		/// name Primary when InstallationName is null; when no dashboard has that name nothing is
		/// written.
		/// </summary>
		private void OnDashboardStart(string dashboardName, DateTime dtBeforeRun)
		{
			Logger.Trace("Prepare DashboardDataSet started: " + dashboardName);
			MobiManagementDataModel dataModel = GatewayServer.Instance.SecurityManager.CreateDataServiceClient();

			MobiDashboard dashboard = dataModel.Dashboards.Where(d => d.Name == dashboardName).FirstOrDefault();
			if (dashboard != null)
			{
				dashboard.GW_NowRunning = dtBeforeRun;
				dashboard.GW_InstanceName = GatewayServer.Instance.InstallationName ?? "Primary";
				dataModel.UpdateObject(dashboard);
				dataModel.SaveChanges();
			}
		}

		/// <summary>
		/// Writes one line per inner exception, as name: message, to both the log and the record's
		/// text, clears the running marker and sets the Error status.
		/// </summary>
		private void OnDashboardFailure(string dashboardName, DateTime dtBeforeRun, DateTime dtAfterRun, AggregateException exception)
		{
			StringBuilder sb = new StringBuilder();
			foreach (Exception ex in exception.InnerExceptions)
			{
				sb.AppendLine($"{dashboardName}: {ex.Message}");
			}
			Logger.Error(sb.ToString(), exception);

			MobiManagementDataModel dataModel = GatewayServer.Instance.SecurityManager.CreateDataServiceClient();
			MobiDashboard dashboard = dataModel.Dashboards.Where(d => d.Name == dashboardName).FirstOrDefault();
			if (dashboard != null)
			{
				dashboard.GW_NowRunning = null;
				dashboard.GW_BeforeRun = dtBeforeRun;
				dashboard.GW_AfterRun = dtAfterRun;
				dashboard.GW_InstanceName = GatewayServer.Instance.ServerStartupParameter?.InstallationName;
				dashboard.GW_RunStatusEnum = (int)GatewayRunStatus.Error;
				dashboard.GW_Text = sb.ToString();				
				dataModel.UpdateObject(dashboard);
				dataModel.SaveChanges();
			}
		}

		/// <summary>
		/// Same record update as the failure path but with TimeoutError status; exception may be
		/// null here, in which case a fixed timed-out line is stored and logged as a warning.
		/// </summary>
		private void OnDashboardTimeout(string dashboardName, DateTime dtBeforeRun, DateTime dtAfterRun, AggregateException exception)
		{
			StringBuilder sb = new StringBuilder();
			if (exception != null)
			{
				foreach (Exception ex in exception.InnerExceptions)
				{
					sb.AppendLine($"{dashboardName}: {ex.Message}");
				}
			}
			else
			{
				sb.AppendLine($"{dashboardName}: The operation timed out.");
			}
			Logger.Warn($"Prepare DashboardDataSet timed out ({dashboardName}): " + sb.ToString(), exception);

			MobiManagementDataModel dataModel = GatewayServer.Instance.SecurityManager.CreateDataServiceClient();
			MobiDashboard dashboard = dataModel.Dashboards.Where(d => d.Name == dashboardName).FirstOrDefault();
			if (dashboard != null)
			{
				dashboard.GW_NowRunning = null;
				dashboard.GW_BeforeRun = dtBeforeRun;
				dashboard.GW_AfterRun = dtAfterRun;
				dashboard.GW_InstanceName = GatewayServer.Instance.ServerStartupParameter?.InstallationName;
				dashboard.GW_RunStatusEnum = (int)GatewayRunStatus.TimeoutError;
				dashboard.GW_Text = sb.ToString();
				dataModel.UpdateObject(dashboard);
				dataModel.SaveChanges();
			}
		}

		/// <summary>
		/// Only this path sets GW_LastCompletedTime, so that field keeps the last successful run
		/// through later failures or timeouts.
		/// </summary>
		private void OnDashboardCompleted(string dashboardName, DateTime dtBeforeRun, DateTime dtAfterRun)
		{
			Logger.Trace("Prepare DashboardDataSet completed: " + dashboardName);
			MobiManagementDataModel dataModel = GatewayServer.Instance.SecurityManager.CreateDataServiceClient();

			MobiDashboard dashboard = dataModel.Dashboards.Where(d => d.Name == dashboardName).FirstOrDefault();
			if (dashboard != null)
			{
				dashboard.GW_NowRunning = null;
				dashboard.GW_BeforeRun = dtBeforeRun;
				dashboard.GW_AfterRun = dtAfterRun;
				dashboard.GW_InstanceName = GatewayServer.Instance.ServerStartupParameter?.InstallationName;
				dashboard.GW_RunStatusEnum = (int)GatewayRunStatus.Completed;
				dashboard.GW_Text = "Dashboard data is ready";
				dashboard.GW_LastCompletedTime = dtAfterRun;
				dataModel.UpdateObject(dashboard);
				dataModel.SaveChanges();
			}
		}

		/// <summary>
		/// Returns the prepared dashboard data sets
		/// </summary>
		/// <param name="dashboardName"></param>
		/// <returns></returns>
		public List<DashboardDataSetResult> GetPreparedDashboardDataSet_Compressed(string dashboardName)
		{
			// Returns every .db file in the named directory, each compressed separately, with the
			// data source name taken from the file name without its extension.
			// GetSqliteDbDirectory creates the directory when absent, so an unknown name yields an
			// empty list and leaves an empty folder.
			var ret = new List<DashboardDataSetResult>();
			var sqliteDbDirectory = GetSqliteDbDirectory(dashboardName, "Dashboards");
			foreach (var file in sqliteDbDirectory.GetFiles("*.db"))
			{
				var dataSetResult = new DashboardDataSetResult()
				{
					DatabaseName = file.Name,
					DataSourceName = Path.GetFileNameWithoutExtension(file.Name)
				};
				dataSetResult.CompressedDataSet = CompressionUtil.Compress(File.ReadAllBytes(file.FullName));
				ret.Add(dataSetResult);
			}
			return ret;

		}

		/// <summary>
		/// Indicates if the prepared data source for the given dashboard name is available.
		/// </summary>
		/// <param name="dashboardName"></param>
		/// <returns></returns>
		public ServiceResult PreparedDashboardDataSetExist(string dashboardName)
		{
			// Result stays false and Time stays the call time when no .db file is present.
			var ret = new ServiceResult() { MachineName = Environment.MachineName, Time = DateTime.UtcNow };
			var sqliteDbDirectory = GetSqliteDbDirectory(dashboardName, "Dashboards");

			var file = sqliteDbDirectory.GetFiles("*.db")?.FirstOrDefault();
			if (file != null)
			{
				ret.Result = true;
				ret.MachineName = Environment.MachineName;
				// LastWriteTime is local time, unlike the UTC default above; the file is the first
				// one GetFiles returns, in an order the file system decides.
				ret.Time = file.LastWriteTime;
				ret.Message = file.Name;
			}

			return ret;
		}

		/// <summary>
		/// Builds one SQLite file named after the data source inside the given directory and
		/// returns its compressed bytes. A null data source yields an empty result with no names or
		/// data.
		/// </summary>
		private static DashboardDataSetResult ExportDashboardSqliteData(long maxRecords, int sqlTimeoutInMinutes, System.IO.DirectoryInfo sqliteDbDirectory, SqlDataSourceInfo dataSourceInfo, bool createIndexes = true)
		{
			DashboardDataSetResult ret = new DashboardDataSetResult();

			//Validate whether there is a matching connection string in web.config
			//if yes, then substitute the same with sql data source connection string.

			if (dataSourceInfo != null)
			{
				ret.DataSourceName = dataSourceInfo.ComponentName;

				string connectionString;
				// A connection string configured under the data source's name takes precedence;
				// otherwise one is built from the instance, database and integrated-security flag.
				if (ConfigurationManager.ConnectionStrings[dataSourceInfo.Name]?.ConnectionString != null)
				{
					//Take the connection string from the web.config file.
					connectionString = ConfigurationManager.ConnectionStrings[dataSourceInfo.Name]?.ConnectionString;
				}
				else
				{
					connectionString = $"Data Source={dataSourceInfo.SqlInstanceName};Initial Catalog={dataSourceInfo.DatabaseName};Integrated Security={(dataSourceInfo.UseIntegratedSecurity ? Boolean.TrueString : Boolean.FalseString)};";
					if (sqlTimeoutInMinutes > 0)
					{
						// The setting is in seconds: 5 minutes becomes Connection Timeout=300.
						connectionString += $"Connection Timeout={sqlTimeoutInMinutes * 60};";
					}
				}


				ret.DatabaseName = dataSourceInfo.Name + ".db";
				// A data source name that resolves outside the directory, such as one containing
				// .., throws ArgumentException before any export starts.
				var sqlitePath = GetPathInsideDirectory(sqliteDbDirectory.FullName, ret.DatabaseName);
				SqlHelper.ExportToSqlite(connectionString, dataSourceInfo, sqlitePath, maxRecords, sqlTimeoutInMinutes, createIndexes);

				// The file stays on disk after compression; the caller deletes or moves its
				// directory.
				ret.CompressedDataSet = CompressionUtil.Compress(File.ReadAllBytes(sqlitePath));

			}
			return ret;

		}

		#endregion

		#region Report Operations

		/// <summary>
		/// Returns the report data sets that corresponds to the given parameter in a compressed format.
		/// </summary>
		public ReportDataSetResult GetReportDataSet_Compressed(SqlDataSourceInfo dataSourceInfo)
		{
			long maxRecords = GatewayServer.Instance.ServerStartupParameter?.SQLService_MaxRecords ?? 0;
			int sqlTimeoutInMinutes = GatewayServer.Instance.ServerStartupParameter?.SQLService_SqlTimeoutInMinutes ?? 0;
			bool createIndexes = GatewayServer.Instance.ServerStartupParameter?.SQLite_CreateIndexes ?? false;

			// Stays null when no data source is given, so the caller then receives null rather
			// than an empty result.
			ReportDataSetResult ret = null;
			if (dataSourceInfo != null)
			{
				// Same per-call GUID directory and cleanup as the dashboard export, under Reports
				// instead of Dashboards.
				var sqliteDbDirectory = GetSqliteDbDirectory(Guid.NewGuid().ToString(), "Reports");
				try
				{
					ret = ExportReportSqliteData(maxRecords, sqlTimeoutInMinutes, sqliteDbDirectory, dataSourceInfo, createIndexes);
				}
				finally
				{
					//Delete the database after the end of the operation.
					try
					{
						sqliteDbDirectory.Delete(recursive: true);
					}
					catch (Exception ex)
					{
						Logger.Error(ex.Message, ex);
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Prepares the data sets that corresponds to the given report name.
		/// This method starts preparing the data set of the given report in the background.
		/// Use the PreparedReportDataSetExist() method to check whether the dataset is available to read.
		/// </summary>
		public ServiceResult PrepareReportDataSet_Compressed(string reportName, List<SqlDataSourceInfo> datasourceInfos)
		{
			// The same started message is returned even when no data sources are given and nothing
			// is started.
			var ret = new ServiceResult
			{
				MachineName = Environment.MachineName,
				Time = DateTime.UtcNow,
				Message = "Dataset prepare has started"
			};

			if (datasourceInfos?.Count > 0)
			{
				long maxRecords = GatewayServer.Instance.ServerStartupParameter?.SQLService_MaxRecords ?? 0;
				int sqlTimeoutInMinutes = GatewayServer.Instance.ServerStartupParameter?.SQLService_SqlTimeoutInMinutes ?? 0;
				bool createIndexes = GatewayServer.Instance.ServerStartupParameter?.SQLite_CreateIndexes ?? false;

				// Unlike the dashboard path, this task has no cancellation token and writes no
				// status to any record.
				Task task = new Task(() =>
				{
					//Create a temporary directory to prepare the report databases
					var sqliteTempDbDirectory = GetSqliteDbDirectory($"{reportName}_TEMP_{Guid.NewGuid()}", "Reports");
					var sqliteDbDirectory = GetSqliteDbDirectory(reportName, "Reports");

					var results = new List<ReportDataSetResult>();
					foreach (var dataSourceInfo in datasourceInfos)
					{
						var result = ExportReportSqliteData(maxRecords, sqlTimeoutInMinutes, sqliteTempDbDirectory, dataSourceInfo, createIndexes);
						results.Add(result);
					}

					//Move the files to the Dataset directory after the operation success only!
					foreach (var result in results)
					{
						var sourceFilePath = Path.Combine(sqliteTempDbDirectory.FullName, result.DatabaseName);
						var destinationFilePath = Path.Combine(sqliteDbDirectory.FullName, result.DatabaseName);
						try
						{
							File.Delete(destinationFilePath);
							File.Move(sourceFilePath, destinationFilePath);
						}
						catch (Exception ex)
						{
							// Move errors are only logged here, so the loop goes on with the next
							// file and the temporary directory is still deleted, together with any
							// file left unmoved.
							Logger.Error(ex.Message, ex);
						}
					}
					sqliteTempDbDirectory.Delete(recursive: true);
				});

				task.Start();
				// The span is the minutes plus 30 seconds, so a 0-minute setting gives 30 seconds.
				task.TimeoutAfter(new TimeSpan(0, sqlTimeoutInMinutes, 30));
			}

			return ret;
		}

		/// <summary>
		/// Returns the Prepared report data sets.
		/// </summary>
		public ReportDataSetResult GetPreparedReportDataSet_Compressed(string reportName)
		{
			// An empty result, not null, is returned when the directory holds no .db file.
			var ret = new ReportDataSetResult();
			var sqliteDbDirectory = GetSqliteDbDirectory(reportName, "Reports");

			foreach (var file in sqliteDbDirectory.GetFiles("*.db"))
			{
				var dataSetResult = new ReportDataSetResult()
				{
					DatabaseName = file.Name,
					DataSourceName = Path.GetFileNameWithoutExtension(file.Name)
				};
				//Don't compress this file.
				//We can compress this later if needed.
				dataSetResult.CompressedDataSet = File.ReadAllBytes(file.FullName);
				// Only the first .db file is returned, and its bytes are sent as read, without the
				// compression the dashboard path applies.
				ret = dataSetResult;
				break;
			}

			return ret;
		}

		/// <summary>
		///  Indicates if the prepared data source for the given report name is available.
		/// </summary>
		public ServiceResult PreparedReportDataSetExist(string reportName)
		{
			// Same check as the dashboard version, on the Reports directory.
			var ret = new ServiceResult() { MachineName = Environment.MachineName, Time = DateTime.UtcNow };

			var sqliteDbDirectory = GetSqliteDbDirectory(reportName, "Reports");
			var file = sqliteDbDirectory.GetFiles("*.db")?.FirstOrDefault();
			if (file != null)
			{
				ret.Result = true;
				ret.MachineName = Environment.MachineName;
				ret.Time = file.LastWriteTime;
				ret.Message = file.Name;
			}

			return ret;
		}


		private static ReportDataSetResult ExportReportSqliteData(long maxRecords, int sqlTimeoutInMinutes, DirectoryInfo sqliteDbDirectory, SqlDataSourceInfo dataSourceInfo, bool createIndexes = true)
		{
			ReportDataSetResult ret = new ReportDataSetResult();

			//Validate whether there is a matching connection string in web.config
			//if yes, then substitute the same with sql data source connection string.

			if (dataSourceInfo != null)
			{
				ret.DataSourceName = dataSourceInfo.ComponentName;

				string connectionString;
				if (ConfigurationManager.ConnectionStrings[dataSourceInfo.Name]?.ConnectionString != null)
				{
					//Take the connection string from the web.config file.
					connectionString = ConfigurationManager.ConnectionStrings[dataSourceInfo.Name]?.ConnectionString;
				}
				else
				{
					connectionString = $"Data Source={dataSourceInfo.SqlInstanceName};Initial Catalog={dataSourceInfo.DatabaseName};Integrated Security={(dataSourceInfo.UseIntegratedSecurity ? Boolean.TrueString : Boolean.FalseString)};";
					if (sqlTimeoutInMinutes > 0)
					{
						connectionString += $"Connection Timeout={sqlTimeoutInMinutes * 60};";
					}

				}

				ret.DatabaseName = dataSourceInfo.Name + ".db";
				var sqlitePath = GetPathInsideDirectory(sqliteDbDirectory.FullName, ret.DatabaseName);
				SqlHelper.ExportToSqlite(connectionString, dataSourceInfo, sqlitePath, maxRecords, sqlTimeoutInMinutes, createIndexes);

				ret.CompressedDataSet = CompressionUtil.Compress(File.ReadAllBytes(sqlitePath));

			}
			return ret;
		}

		#endregion

		#region Shared operations

		/// <summary>
		/// Pings the service.
		/// </summary>
		public ServicePingResult Ping()
		{
			// Touches no database or files; it only reports this machine and the current UTC time.
			var ret = new ServicePingResult() { MachineName = Environment.MachineName, Time = DateTime.UtcNow };
			return ret;
		}

		public static DirectoryInfo GetSqliteDbBaseDirectory()
		{
			// All exports live under sqlitedbs in the server base directory, which is created on
			// first use.
			var ret = new DirectoryInfo(Path.Combine(GatewayServer.Instance.ServerBaseDirectory, @"sqlitedbs"));
			if (!ret.Exists)
			{
				ret.Create();
			}
			return ret;

		}
		public static DirectoryInfo GetSqliteDbDirectory(string name, string entityType = "Dashboards")
		{
			var baseDirectory = GetSqliteDbBaseDirectory();
			// Resolves to base, then entityType, then name; DirectoryInfo.Create also creates a
			// missing entityType folder.
			var ret = new DirectoryInfo(GetPathInsideDirectory(Path.Combine(baseDirectory.FullName, entityType), name));
			if (!ret.Exists)
			{
				ret.Create();
			}
			return ret;
		}

		private static string GetPathInsideDirectory(string directory, string name)
		{
			// The directory is normalized to exactly one trailing separator, so the prefix check
			// cannot match a sibling folder such as Dashboards2.
			var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(Path.Combine(root, name ?? string.Empty));
			// Rejects any result outside root, and root itself, comparing case-insensitively: with
			// root C:\base\Reports\ the name ..\x resolves to C:\base\x and throws, and a null or
			// empty name resolves to root and throws too. A rooted name replaces root in
			// Path.Combine and fails unless it lies under root.
			if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || fullPath.Length == root.Length)
			{
				throw new ArgumentException($"The name '{name}' does not refer to a location inside '{root}'.", nameof(name));
			}
			return fullPath;
		}


		#endregion
	}
}
