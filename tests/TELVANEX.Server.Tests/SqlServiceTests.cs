using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SqlServer;
using TELVANEX.Server.Services;
using Xunit;

namespace TELVANEX.Server.Tests
{
    /// <summary>
    /// The SQL service against the SQL Server stand-in with its sample data (stubs/SqlServer/sample.sql).
    /// </summary>
    public class SqlServiceTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance keeps the databases of parallel tests apart.
        /// </summary>
        private readonly string dataDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gw_sql_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly TdsServer sqlServer;
        private readonly ManagementStandIn management = new ManagementStandIn();
        private readonly TestGateway gateway;
        private readonly ISqlService service;

        public SqlServiceTests()
        {
            SqlServer.Program.CreateSampleDatabase(Path.Combine(dataDirectory, "Sample.db"), Path.Combine(ManagementStandIn.RepositoryRoot(), "stubs", "SqlServer", "sample.sql"));
            // Port 0 lets the system choose; the chosen port is read back as sqlServer.Port when
            // the instance name is built.
            sqlServer = new TdsServer(IPAddress.Loopback, 0, dataDirectory);
            sqlServer.Start();
            gateway = new TestGateway(management.Configure);
            gateway.Server.SecurityManager.Initialize();
            service = gateway.CreateService<SqlService>(typeof(ISqlService));
            // Prepared files left by earlier tests would make PreparedDashboardDataSetExist true
            // at the start of the preparation test.
            SqlService.GetSqliteDbBaseDirectory().Delete(true);
        }

        public void Dispose()
        {
            // Pooled client connections are cleared first, so none stays open when the server is
            // disposed.
            SqlConnection.ClearAllPools();
            sqlServer.Dispose();
            gateway.Dispose();
            management.Dispose();
        }

        private static SqlTableColumn Column(string table, string name) => new SqlTableColumn { TableName = table, Name = name };

        /// <summary>
        /// Orders over 100 joined to their customers, with a column expression, and all customers.
        /// </summary>
        private SqlDataSourceInfo DataSource(string name = "SalesData", string filter = "[Orders.Amount] > ?minAmount", string ordersTable = "Orders")
        {
            // BigOrders joins the orders table to Customers on CustomerId = Id, adds Total as
            // Amount times Quantity, and keeps orders whose Amount exceeds the decimal parameter
            // 100. ordersTable and filter let a test swap in a missing table or a bad filter, and
            // the instance name uses the host,port form.
            var orders = new SqlQuery
            {
                Name = "BigOrders",
                Type = "SelectQuery",
                Tables = new List<SqlTable> { new SqlTable { Name = ordersTable }, new SqlTable { Name = "Customers" } },
                Columns = new List<SqlTableColumn> { Column(ordersTable, "OrderId"), Column(ordersTable, "OrderDate"), Column(ordersTable, "Amount"), Column("Customers", "Name") },
                ColumnExpressions = new List<SqlColumnExpression> { new SqlColumnExpression { Alias = "Total", QueryName = "BigOrders", Expression = "[" + ordersTable + ".Amount] * [" + ordersTable + ".Quantity]" } },
                TableRelations = new List<SqlTableRelation> { new SqlTableRelation { Type = "Inner", Parent = ordersTable, Nested = "Customers", KeyColumns = new List<SqlTableRelationKeyColumn> { new SqlTableRelationKeyColumn { Parent = "CustomerId", Nested = "Id" } } } },
                Filter = filter,
                Parameters = new List<SqlQueryParameter> { new SqlQueryParameter { Name = "minAmount", Type = "System.Decimal", Value = "100" } }
            };
            var customers = new SqlQuery
            {
                Name = "AllCustomers",
                Type = "SelectQuery",
                Tables = new List<SqlTable> { new SqlTable { Name = "Customers" } },
                Columns = new List<SqlTableColumn> { new SqlTableColumn { TableName = "Customers", AllColumns = true } }
            };
            // Each view lists the fields its query yields, including the Total alias.
            return new SqlDataSourceInfo
            {
                Name = name,
                ComponentName = name + "Component",
                SqlInstanceName = "127.0.0.1," + sqlServer.Port,
                DatabaseName = "Sample",
                Queries = new List<SqlQuery> { orders, customers },
                DataSet = new DataSetInfo
                {
                    Name = name,
                    Views = new List<DataSetViewInfo>
                    {
                        new DataSetViewInfo { Name = "BigOrders", Fields = new[] { "OrderId", "OrderDate", "Amount", "Name", "Total" }.Select(f => new DataSetFieldInfo { Name = f }).ToList() },
                        new DataSetViewInfo { Name = "AllCustomers", Fields = new[] { "Id", "Name", "City", "IsActive", "CreditLimit", "Level", "CustomerKey" }.Select(f => new DataSetFieldInfo { Name = f }).ToList() }
                    }
                }
            };
        }

        /// <summary>
        /// The rows of a table of an exported SQLite file, each as "column=value" joined by "|".
        /// </summary>
        private static List<string> Rows(byte[] sqliteBytes, string sql)
        {
            // The bytes are written to a temp file because SQLite opens databases by path.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, sqliteBytes);
            var rows = new List<string>();
            using (var connection = new SQLiteConnection("Data Source=" + file + ";Version=3;"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
                }
            }
            // Pools are cleared so that no pooled connection keeps the file open when it is
            // deleted.
            SQLiteConnection.ClearAllPools();
            File.Delete(file);
            return rows;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 300 rounds, about 30 seconds, then asserts once more so
            // that a timeout fails the test.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void GetDashboardDataSet_ExportsTheJoinedFilteredRows_AndAllColumnsQuery()
        {
            // One data source gives one result, named after its ComponentName, with a database
            // file named after the data source plus ".db".
            var result = Assert.Single(service.GetDashboardDataSet_Compressed(new List<SqlDataSourceInfo> { DataSource() }));
            Assert.Equal("SalesDataComponent", result.DataSourceName);
            Assert.Equal("SalesData.db", result.DatabaseName);
            var sqlite = CompressionUtil.Decompress(result.CompressedDataSet);

            // Only orders with Amount over 100 are exported: 100, 102 and 104. The table also
            // keeps Quantity and CustomerId, which the Total expression and the join use, though
            // neither is a listed column. strftime gives OrderDate one text form for comparison.
            Assert.Equal(new[] { "OrderId=100|OrderDate=2024-01-15 10:30:00|Amount=1200|Quantity=3|CustomerId=1", "OrderId=102|OrderDate=2024-02-10 14:45:00|Amount=640|Quantity=8|CustomerId=2", "OrderId=104|OrderDate=2024-03-20 16:00:00|Amount=3100|Quantity=20|CustomerId=4" },
                Rows(sqlite, "SELECT OrderId, strftime('%Y-%m-%d %H:%M:%S', OrderDate) AS OrderDate, Amount, Quantity, CustomerId FROM Orders ORDER BY OrderId"));
            // Customer 3 has no order in the result, so its row comes from AllCustomers; both
            // queries fill the one Customers table.
            Assert.Equal(new[] { "Id=1|Name=Alpha Trading|City=Oslo|IsActive=True|Level=2", "Id=2|Name=Beta Foods|City=Bergen|IsActive=True|Level=1", "Id=3|Name=Gamma Tools|City=Oslo|IsActive=False|Level=0", "Id=4|Name=Delta's Design|City=Trondheim|IsActive=True|Level=3" },
                Rows(sqlite, "SELECT Id, Name, City, IsActive, Level FROM Customers ORDER BY Id"));
        }

        [Fact]
        public void GetReportDataSet_HonoursMaxRecords()
        {
            // The limit is set on the running server's parameters, so the export holds 2 of the 3
            // matching orders.
            gateway.Server.ServerStartupParameter.SQLService_MaxRecords = 2;
            var result = service.GetReportDataSet_Compressed(DataSource());
            Assert.Equal(2, Rows(CompressionUtil.Decompress(result.CompressedDataSet), "SELECT OrderId FROM Orders").Count);
        }

        [Fact]
        public void PrepareDashboard_RunsInTheBackground_AndRecordsItsStatus()
        {
            Assert.False(service.PreparedDashboardDataSetExist("Sales").Result);
            // The call returns at once with this message while the preparation runs in the
            // background.
            Assert.Equal("Dataset prepare has started", service.PrepareDashboardDataSet_Compressed("Sales", new List<SqlDataSourceInfo> { DataSource() }).Message);

            // Status is read from the dashboard record in the management data: 1 once this
            // preparation has succeeded, and 2 below after the failed one.
            WaitFor(() => gateway.Server.SecurityManager.CreateDataServiceClient().Dashboards.Single(d => d.Name == "Sales").GW_RunStatusEnum == 1);
            var exists = service.PreparedDashboardDataSetExist("Sales");
            Assert.True(exists.Result);
            // The message carries the prepared database's file name.
            Assert.Equal("SalesData.db", exists.Message);
            var prepared = Assert.Single(service.GetPreparedDashboardDataSet_Compressed("Sales"));
            Assert.Equal(3, Rows(CompressionUtil.Decompress(prepared.CompressedDataSet), "SELECT OrderId FROM Orders").Count);
            var dashboard = gateway.Server.SecurityManager.CreateDataServiceClient().Dashboards.Single(d => d.Name == "Sales");
            Assert.Equal("Dashboard data is ready", dashboard.GW_Text);
            // No run is marked as current once the preparation has finished.
            Assert.Null(dashboard.GW_NowRunning);

            // A missing orders table makes this preparation fail; the status text then begins with
            // the dashboard name.
            service.PrepareDashboardDataSet_Compressed("Sales", new List<SqlDataSourceInfo> { DataSource(ordersTable: "NoSuchTable") });
            WaitFor(() => gateway.Server.SecurityManager.CreateDataServiceClient().Dashboards.Single(d => d.Name == "Sales").GW_RunStatusEnum == 2);
            Assert.Contains("Sales: ", gateway.Server.SecurityManager.CreateDataServiceClient().Dashboards.Single(d => d.Name == "Sales").GW_Text);
        }

        [Fact]
        public void PrepareReport_RunsInTheBackground_AndTheReportIsThenReady()
        {
            // A unique report name keeps prepared files of other runs from satisfying the wait.
            var reportName = "Report" + Guid.NewGuid().ToString("N");
            service.PrepareReportDataSet_Compressed(reportName, new List<SqlDataSourceInfo> { DataSource() });

            WaitFor(() => service.PreparedReportDataSetExist(reportName).Result);
            var prepared = service.GetPreparedReportDataSet_Compressed(reportName);
            Assert.Equal("SalesData.db", prepared.DatabaseName);
            // The prepared report's bytes are read as a SQLite file without Decompress, unlike the
            // prepared dashboard above.
            Assert.Equal(4, Rows(prepared.CompressedDataSet, "SELECT Id FROM Customers").Count);
        }

        [Fact]
        public void GetReportDataSet_ExportsAliasedTables_ParametersThatShareAPrefix_AndNullImages()
        {
            // Tables are referred to by the aliases o and c. The filter's ?min must not be
            // confused with ?minPlus, which shares its prefix, and maxQuantity, being of
            // expression type, drops its comparison, leaving Amount from 90 to 1300.
            var orders = new SqlQuery
            {
                Name = "AliasedOrders",
                Type = "SelectQuery",
                Tables = new List<SqlTable> { new SqlTable { Name = "Orders", Alias = "o" }, new SqlTable { Name = "Customers", Alias = "c" } },
                Columns = new List<SqlTableColumn> { Column("o", "OrderId"), Column("o", "Amount") },
                ColumnExpressions = new List<SqlColumnExpression> { new SqlColumnExpression { Alias = "Gross", QueryName = "AliasedOrders", Expression = "[o.Amount] * 1.25" } },
                TableRelations = new List<SqlTableRelation> { new SqlTableRelation { Type = "Inner", Parent = "o", Nested = "c", KeyColumns = new List<SqlTableRelationKeyColumn> { new SqlTableRelationKeyColumn { Parent = "CustomerId", Nested = "Id" } } } },
                Filter = "[o.Quantity] <= ?maxQuantity And [o.Amount] >= ?min And [o.Amount] <= ?minPlus",
                Parameters = new List<SqlQueryParameter>
                {
                    new SqlQueryParameter { Name = "maxQuantity", Type = "DevExpress.DataAccess.Expression" },
                    new SqlQueryParameter { Name = "min", Type = "System.Decimal", Value = "90" },
                    new SqlQueryParameter { Name = "minPlus", Type = "System.Decimal", Value = "1300" }
                }
            };
            var customers = new SqlQuery { Name = "AliasedCustomers", Type = "SelectQuery", Tables = new List<SqlTable> { new SqlTable { Name = "Customers", Alias = "c" } }, Columns = new List<SqlTableColumn> { new SqlTableColumn { TableName = "c", AllColumns = true } } };
            var dataSource = DataSource();
            dataSource.Queries = new List<SqlQuery> { orders, customers };
            dataSource.DataSet.Views = new List<DataSetViewInfo>
            {
                new DataSetViewInfo { Name = "AliasedOrders", Fields = new[] { "OrderId", "Amount", "Gross" }.Select(f => new DataSetFieldInfo { Name = f }).ToList() },
                new DataSetViewInfo { Name = "AliasedCustomers", Fields = new[] { "Id", "Name", "City", "IsActive", "CreditLimit", "Level", "CustomerKey", "Logo" }.Select(f => new DataSetFieldInfo { Name = f }).ToList() }
            };

            var sqlite = CompressionUtil.Decompress(service.GetReportDataSet_Compressed(dataSource).CompressedDataSet);
            // The table is exported under its real name Orders, not its alias. 1200, 640 and 99.99
            // lie in the range, and 99.99 passes only because the lower bound here is 90.
            Assert.Equal(new[] { "OrderId=100|Amount=1200|CustomerId=1", "OrderId=102|Amount=640|CustomerId=2", "OrderId=103|Amount=99.99|CustomerId=3" },
                Rows(sqlite, "SELECT OrderId, Amount, CustomerId FROM Orders ORDER BY OrderId"));
            // hex of a null or empty Logo is an empty string, so the null images of customers 2
            // and 3 export without error.
            Assert.Equal(new[] { "Id=1|Name=Alpha Trading|Logo=89504E47", "Id=2|Name=Beta Foods|Logo=", "Id=3|Name=Gamma Tools|Logo=", "Id=4|Name=Delta's Design|Logo=FFD8" },
                Rows(sqlite, "SELECT Id, Name, hex(Logo) AS Logo FROM Customers ORDER BY Id"));
        }

        [Fact]
        public void Export_Fails_ForAnUnknownTableOrColumn_OrABadFilter()
        {
            // A missing table may fail with any exception type.
            Assert.ThrowsAny<Exception>(() => service.GetReportDataSet_Compressed(DataSource(ordersTable: "NoSuchTable")));

            var unknownColumn = DataSource();
            // Replacing the Amount column with an unknown one brings the server's own SqlException
            // and message.
            unknownColumn.Queries[0].Columns[2] = Column("Orders", "NoSuchColumn");
            Assert.Contains("Invalid column name 'NoSuchColumn'", Assert.Throws<SqlException>(() => service.GetReportDataSet_Compressed(unknownColumn)).Message);

            // ">>" is not an operator, so parsing the filter fails.
            Assert.Contains("Syntax error in criteria", Assert.ThrowsAny<Exception>(() => service.GetReportDataSet_Compressed(DataSource(filter: "[Orders.Amount] >> 5"))).Message);
        }
    }
}
