/*
 * Copies the data described by a SqlDataSourceInfo from SQL Server into one SQLite file.
 * ExportToSqlite reads the SQL Server column schema of the tables the queries touch and writes a
 * temporary SQLite file per query, all with the same tables. It fills each file from a generated
 * SELECT, merges the extra files into the first one, drops the helper unique indexes, vacuums the
 * file and moves it into place. The column map from ExtractQueryTableColumns is shared and changed
 * as it goes: BuildCreateTableQuery expands all-column entries and the INSERT builder stamps
 * parameter names on them, so tables must be created before any SELECT or INSERT text is built.
 */
using DevExpress.Data.Filtering;
using MobiSolutions.Logging;
using TELVANEX.Server.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TELVANEX.Server
{
    /// <summary>
    /// The class has no fields. All working data lives in the locals of ExportToSqlite and in the
    /// objects passed in, some of which these methods change, such as SqlTableColumn parameter
    /// names and the column dictionaries.
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// Runs the whole export and does nothing when the data source has no queries. A maxRecords
        /// of 0 or less adds no TOP clause. sqlTimeoutInMinutes is turned into seconds for
        /// CommandTimeout. createIndexes only controls copying SQL Server's non-primary indexes;
        /// the UIDXALL helper index is built either way. The folder of sqliteDb also holds the
        /// working folder, which is named after the data source. Any failure is logged under one
        /// trace id per call and rethrown.
        /// </summary>
        public static void ExportToSqlite(string sqlConnectionString, SqlDataSourceInfo dataSourceInfo, string sqliteDb, long maxRecords = 0, int sqlTimeoutInMinutes = 0, bool createIndexes = true)
        {
            if (dataSourceInfo.Queries.Count > 0)
            {
                // One id ties together all trace and error log entries of this export run, so the
                // log lines of concurrent exports can be told apart.
                string logTraceId = Guid.NewGuid().ToString();
                Logger.Trace("Start exporting to sqlite", null, logTraceId);

                // Declared outside the try block so the finally block at the end can dispose it
                // even when opening or a later step throws.
                SqlConnection sqlConnection = null;

                try
                {
                    // Open sql connection
                    sqlConnection = new SqlConnection(sqlConnectionString);
                    // This connection stays open for the whole export. It serves the schema reads,
                    // the index lookups inside BuildCreateTableQuery and the data SELECT of each
                    // query, and it is disposed in the outer finally.
                    sqlConnection.Open();
                    // Read the sql schema of every table used by the queries
                    Dictionary<string, SqlTableInfo> sqlDataSchemas = new Dictionary<string, SqlTableInfo>();
                    // Keys are real table names with aliases resolved, and values map column names
                    // to SqlTableColumn. The map covers all SelectQuery queries at once, so each
                    // per-query SQLite file gets the same set of tables, which the INSERT OR
                    // REPLACE ... SELECT * merge further down depends on.
                    Dictionary<string, Dictionary<string, SqlTableColumn>> queryTableColumns = ExtractQueryTableColumns(dataSourceInfo);
                    foreach (var schemaQueryTable in queryTableColumns)
                    {
                        // Fetches each table's SQL Server column list once. Later steps index
                        // sqlDataSchemas by real table name to read DATA_TYPE for type mapping,
                        // sortability and null defaults.
                        AddTableDataSchema(schemaQueryTable.Key, sqlConnection, sqlDataSchemas);
                    }

                    for (var qIdx = 0; qIdx < dataSourceInfo.Queries.Count; qIdx++)
                    {
                        var query = dataSourceInfo.Queries[qIdx];

                        // Create database
                        DirectoryInfo queryRootDir = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(sqliteDb), dataSourceInfo.Name));
                        // The working folder sits beside the final file and is named after the
                        // data source. It is created on the first query if it is missing and
                        // removed at the end of a successful export.
                        if (!queryRootDir.Exists)
                            queryRootDir.Create();

                        // Each query writes into its own file named after the query: a query named
                        // Orders produces Orders.db inside the working folder. Two queries with
                        // the same name would share one file.
                        string sqliteQueryDestDb = Path.Combine(queryRootDir.FullName, query.Name + ".db");
                        // Open and create sqlite database
                        using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + sqliteQueryDestDb + ";Version=3;"))
                        {
                            // Opening a System.Data.SQLite connection to a path that does not
                            // exist creates an empty database file there.
                            connection.Open();
                            // Create sqlite schema
                            SQLiteTransaction transaction = null;

                            try
                            {
                                // The CREATE TABLE and CREATE INDEX statements for this file run
                                // in one transaction, so a failing statement leaves no half-built
                                // schema behind.
                                transaction = connection.BeginTransaction();

                                // Iterates over all tables collected from all queries, not only
                                // the tables this query reads. This keeps the table lists of the
                                // per-query files identical.
                                foreach (var schemaQueryTable in queryTableColumns)
                                {
                                    var sqlTableName = schemaQueryTable.Key;

                                    SqlTableInfo sqlTableInfo = sqlDataSchemas[sqlTableName];

                                    using (SQLiteCommand createTableCommand = connection.CreateCommand())
                                    {
                                        // Passing the shared column dictionary lets
                                        // BuildCreateTableQuery replace an all-columns entry with
                                        // the table's real schema columns. The INSERT builder and
                                        // the all-columns SELECT path below then read those
                                        // expanded entries.
                                        var sbCreateTable = BuildCreateTableQuery(sqlTableName, sqlTableInfo.DataSchema, queryTableColumns[sqlTableName], sqlConnection, createIndexes);

                                        createTableCommand.CommandText = sbCreateTable.ToString();

                                        Logger.Trace("Creating sqlite table", null, logTraceId, null, null, null, null, sbCreateTable, "Raw", "Command text");
                                        createTableCommand.ExecuteNonQuery();
                                    }
                                }

                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                // Rolls back the schema transaction before rethrowing, so the file
                                // is not left with only some of its tables. The exception still
                                // ends the whole export through the outer handlers.
                                if (transaction != null)
                                    transaction.Rollback();

                                Logger.Error(ex.Message, ex, logTraceId);
                                throw;
                            }
                            finally
                            {
                                if (transaction != null) transaction.Dispose();
                            }
                            // Query sql
                            try
                            {
                                // The dataset view with the query's name supplies the output field
                                // list. If the view is missing or has no fields, the
                                // null-conditional comparison is false and the file keeps its
                                // empty tables.
                                var dataSetView = dataSourceInfo.DataSet.Views.Where(v => v.Name == query.Name).FirstOrDefault();
                                if (dataSetView?.Fields?.Count > 0)
                                {
                                    // Only SelectQuery queries are filled with rows. Files of
                                    // other query types keep empty tables but still take part in
                                    // the merge below.
                                    if (query.Type == "SelectQuery")
                                    {
                                        // The first table of the query becomes the FROM table. The
                                        // other tables enter the statement only through the JOIN
                                        // clauses from GetJoinString.
                                        var queryTable = query.Tables.First();
                                        // selectTableColumns holds, per real table name, the
                                        // columns the view asks for, keyed by output alias.
                                        // addedTableColumns holds the columns the SQLite table
                                        // needs that the view does not ask for, keyed by their
                                        // select text. insertCommandCache holds one reusable
                                        // parameterized INSERT per table and is disposed in the
                                        // finally below.
                                        var selectTableColumns = new Dictionary<string, Dictionary<string, SqlTableColumn>>();
                                        var addedTableColumns = new Dictionary<string, List<KeyValuePair<string, SqlTableColumn>>>();// string is the name so we know which column was altered
                                                                                                                                     // a dictionary for all of the inserts that are valid
                                        var insertCommandCache = new Dictionary<string, SQLiteCommand>();

                                        try
                                        {
                                            // Keys use the table's real name, so a table listed
                                            // twice under different aliases shares one entry in
                                            // all three dictionaries.
                                            foreach (var t in query.Tables)
                                            {
                                                var tableName = t.Name;
                                                if (!selectTableColumns.ContainsKey(tableName))
                                                {
                                                    selectTableColumns.Add(tableName, new Dictionary<string, SqlTableColumn>());
                                                    addedTableColumns.Add(tableName, new List<KeyValuePair<string, SqlTableColumn>>());
                                                    // The command starts without a connection or text.
                                                    // The text is set once the column list is known, and
                                                    // the connection is set just before each insert.
                                                    insertCommandCache.Add(tableName, new SQLiteCommand());
                                                }
                                            }

                                            // Begin select query
                                            StringBuilder sqlQuerySelect = new StringBuilder();
                                            sqlQuerySelect.Append("SELECT ");

                                            // A positive maxRecords limits the SQL Server result:
                                            // 500 gives SELECT TOP 500. Rows numbered above 1 and
                                            // all-null rows are later skipped per table, so a
                                            // table may receive fewer than 500 rows.
                                            if (maxRecords > 0)
                                            {
                                                sqlQuerySelect.Append("TOP ");
                                                sqlQuerySelect.Append(maxRecords);
                                                sqlQuerySelect.Append(" ");
                                            }

                                            // Collects, per table reference, the sortable columns
                                            // added to the SELECT so far, each followed by a
                                            // comma. Each non-empty list later becomes one
                                            // ROW_NUMBER column that is used to skip repeated
                                            // rows.
                                            Dictionary<string, StringBuilder> partitionByColumnList = new Dictionary<string, StringBuilder>();

                                            // Tells AppendSelectColumnString and the later direct
                                            // appends whether a comma must go before the next
                                            // select item.
                                            bool hasQueryColumns = false;

                                            // fieldCount walks query.Columns while i walks the
                                            // view's fields. Fields backed by column expressions
                                            // advance only i, so the configured columns are
                                            // matched to the remaining view fields by position.
                                            int fieldCount = 0;
                                            for (int i = 0; i < dataSetView.Fields.Count; i++)
                                            {
                                                var field = dataSetView.Fields[i];

                                                // A view field whose name is the alias of a column
                                                // expression is not selected directly. Only the
                                                // columns that the expression references are added
                                                // further down.
                                                if (query.ColumnExpressions == null || !query.ColumnExpressions.Where(ce => ce.Alias == field.Name).Any())
                                                {
                                                    // Indexing by position assumes query.Columns has at
                                                    // least as many entries as the view has
                                                    // non-expression fields. Otherwise this line throws.
                                                    var queryColumn = query.Columns[fieldCount];

                                                    var queryTableName = queryColumn.TableName;
                                                    // A column may name its table by real name or by
                                                    // alias. First throws if neither matches any table
                                                    // of the query.
                                                    var columnTable = query.Tables.First(t => t.Name == queryTableName || t.Alias == queryTableName);

                                                    if (!partitionByColumnList.ContainsKey(queryTableName))
                                                    {
                                                        partitionByColumnList.Add(queryTableName, new StringBuilder());
                                                    }

                                                    // An all-columns entry stands for a run of
                                                    // consecutive view fields. The loop below takes
                                                    // fields from i onward until one matches a
                                                    // configured column by alias or name, and treats
                                                    // each field before that as a column of this table.
                                                    if (queryColumn.AllColumns)
                                                    {
                                                        // Find column with the same schmea
                                                        var innerLoopFound = false;
                                                        var innerLoopFieldIndex = i;

                                                        while (!innerLoopFound && innerLoopFieldIndex < dataSetView.Fields.Count)
                                                        {
                                                            var allColumnField = dataSetView.Fields[innerLoopFieldIndex];
                                                            if (query.Columns.Where(c => c.Alias == allColumnField.Name || c.Name == allColumnField.Name).Any())
                                                                innerLoopFound = true;
                                                            else
                                                            {
                                                                // Dataset field that is not a configured query column
                                                                var columnName = allColumnField.Name;
                                                                string columnFullName;
                                                                // Take table Orders referenced without an alias.
                                                                // Field Orders_Id gives column Id, alias Orders_Id
                                                                // and select text [Orders].[Id]. Field Total gives
                                                                // column and alias Total. The prefix test uses the
                                                                // real table name, while the select text uses the
                                                                // reference the column was configured with.
                                                                var tablePrefix = columnTable.Name + "_";
                                                                string columnAlias;
                                                                if (allColumnField.Name.StartsWith(tablePrefix))
                                                                {
                                                                    columnName = allColumnField.Name.Substring(tablePrefix.Length);
                                                                    columnAlias = allColumnField.Name;
                                                                    columnFullName = "[" + queryTableName + "].[" + columnName + "]";
                                                                }
                                                                else
                                                                {
                                                                    columnName = allColumnField.Name;
                                                                    columnAlias = columnName;
                                                                    columnFullName = "[" + queryTableName + "].[" + columnName + "]";
                                                                }

                                                                // Aliases must be unique within a table, because
                                                                // they key selectTableColumns and are the reader
                                                                // column names read back for each row.
                                                                if (selectTableColumns[columnTable.Name].ContainsKey(columnAlias))
                                                                {
                                                                    throw new ApplicationException("'" + columnAlias + "' allready exists in query: " + query.Name);
                                                                }

                                                                // The field is looked up among the entries
                                                                // BuildCreateTableQuery left in queryTableColumns,
                                                                // which for an all-columns table are the table's
                                                                // schema columns. A field with no such column stops
                                                                // the export.
                                                                var dtRow = queryTableColumns[columnTable.Name].Values.Where(c => c.Name == columnName).FirstOrDefault();
                                                                if (dtRow == null)
                                                                {
                                                                    throw new ApplicationException("Invalid column name: " + columnName);
                                                                }
                                                                selectTableColumns[columnTable.Name].Add(columnAlias, new SqlTableColumn() { Alias = columnAlias, Name = columnName, TableName = queryTableName });
                                                                AppendSelectColumnString(sqlQuerySelect, columnFullName, columnAlias, hasQueryColumns);
                                                                // Only columns whose SQL Server type passes
                                                                // SqlColumnInfo.IsSortableType enter the ROW_NUMBER
                                                                // partition list. Here the list is keyed by the
                                                                // column's own table reference.
                                                                if (sqlDataSchemas.ContainsKey(columnTable.Name) && sqlDataSchemas[columnTable.Name].DataSchemaColumns.ContainsKey(dtRow.Name))
                                                                {
                                                                    if (sqlDataSchemas[columnTable.Name].DataSchemaColumns[dtRow.Name].IsSortableType())
                                                                    {
                                                                        partitionByColumnList[queryTableName].Append(columnFullName);
                                                                        partitionByColumnList[queryTableName].Append(",");
                                                                    }
                                                                }
                                                                hasQueryColumns = true;
                                                                innerLoopFieldIndex++;
                                                            }
                                                        }
                                                        // Steps back one so the for loop's increment lands
                                                        // on the field that ended the run. If the field at i
                                                        // already matched, no field is used up, and the same
                                                        // field is tried again against the next configured
                                                        // column because fieldCount still advances.
                                                        i = innerLoopFieldIndex - 1;
                                                    }
                                                    else
                                                    {

                                                        // Full name and alias come from SqlTableColumn. The
                                                        // alias becomes the reader column name that this
                                                        // column's value is read from for each row.
                                                        var columnFullName = queryColumn.GetFullName();

                                                        var columnAlias = queryColumn.GetColumnAlias();

                                                        // Same uniqueness rule as in the all-columns path: a
                                                        // repeated alias within one table stops the export.
                                                        if (selectTableColumns[columnTable.Name].ContainsKey(columnAlias))
                                                        {
                                                            throw new ApplicationException("'" + columnAlias + "' allready exists in query: " + query.Name);
                                                        }

                                                        selectTableColumns[columnTable.Name].Add(columnAlias, queryColumn);
                                                        AppendSelectColumnString(sqlQuerySelect, columnFullName, columnAlias, hasQueryColumns);
                                                        if (sqlDataSchemas.ContainsKey(columnTable.Name) && sqlDataSchemas[columnTable.Name].DataSchemaColumns.ContainsKey(queryColumn.Name))
                                                        {
                                                            if (sqlDataSchemas[columnTable.Name].DataSchemaColumns[queryColumn.Name].IsSortableType())
                                                            {
                                                                // The partition key follows the table reference used
                                                                // in the SELECT, the alias when set and otherwise
                                                                // the name. This matches the key the read loop
                                                                // builds when it looks up the _ROWNUM column.
                                                                if (string.IsNullOrEmpty(columnTable.Alias))
                                                                {
                                                                    if (!partitionByColumnList.ContainsKey(columnTable.Name))
                                                                    {
                                                                        partitionByColumnList.Add(columnTable.Name, new StringBuilder());
                                                                    }
                                                                    partitionByColumnList[columnTable.Name].Append(columnFullName);
                                                                    partitionByColumnList[columnTable.Name].Append(",");
                                                                }
                                                                else
                                                                {
                                                                    if (!partitionByColumnList.ContainsKey(columnTable.Alias))
                                                                    {
                                                                        partitionByColumnList.Add(columnTable.Alias, new StringBuilder());
                                                                    }
                                                                    partitionByColumnList[columnTable.Alias].Append(columnFullName);
                                                                    partitionByColumnList[columnTable.Alias].Append(",");
                                                                }
                                                            }
                                                        }

                                                        hasQueryColumns = true;
                                                    }
                                                    fieldCount++;
                                                }
                                            }
                                            // We setup the insert to  the sqlite database for each table that has a select column
                                            // And we add the column to the sqllist
                                            foreach (var selectTable in selectTableColumns)
                                            {
                                                // Second pass, once per table with at least one
                                                // requested column: build its INSERT, then add to
                                                // the SELECT each column the SQLite table needs that
                                                // the view did not ask for.
                                                var selectedTableName = selectTable.Key;
                                                var tableColumns_Selected = selectTable.Value;

                                                // The key is a real table name, so this finds the
                                                // first table entry with that name, whose alias is
                                                // used for the added select items.
                                                var queryTable_Selected = query.Tables.FirstOrDefault(t => t.Name == selectedTableName || t.Alias == selectedTableName);
                                                //Setup the sql and sqllite inserts

                                                StringBuilder sqliteInsertTextBuilder = new StringBuilder();
                                                sqliteInsertTextBuilder.Append("INSERT INTO [");
                                                sqliteInsertTextBuilder.Append(selectedTableName);
                                                sqliteInsertTextBuilder.Append("] (");

                                                StringBuilder sqliteCommandValues = new StringBuilder();

                                                var valueIdx = 0;
                                                // The INSERT lists all columns of the SQLite table
                                                // from queryTableColumns, not only the requested
                                                // ones. The added columns below supply values for
                                                // the rest.
                                                foreach (var selectColumn in queryTableColumns[selectedTableName])
                                                {
                                                    if (valueIdx > 0)
                                                    {
                                                        sqliteInsertTextBuilder.Append(",");
                                                        sqliteCommandValues.Append(",");
                                                    }
                                                    // Stamps the parameter name on the shared
                                                    // SqlTableColumn object, where
                                                    // SetInsertCommandParameterValue finds it again. A
                                                    // table with columns Id and Name gets INSERT INTO
                                                    // [T] ([Id],[Name]) VALUES (@p0,@p1);
                                                    selectColumn.Value.SetSqlParameterName($"@p{valueIdx}");

                                                    sqliteInsertTextBuilder.Append("[");
                                                    sqliteInsertTextBuilder.Append($"{selectColumn.Value.Name}");
                                                    sqliteInsertTextBuilder.Append("]");

                                                    sqliteCommandValues.Append(selectColumn.Value.GetSqlParameterName());

                                                    insertCommandCache[selectedTableName].Parameters.Add(new SQLiteParameter(selectColumn.Value.GetSqlParameterName()) { SourceColumn = selectColumn.Value.Name });

                                                    valueIdx++;
                                                }
                                                sqliteInsertTextBuilder.Append(")");

                                                sqliteInsertTextBuilder.Append(" VALUES ");
                                                sqliteInsertTextBuilder.Append("(");
                                                sqliteInsertTextBuilder.Append(sqliteCommandValues);
                                                sqliteInsertTextBuilder.Append(")");
                                                sqliteInsertTextBuilder.Append(";");

                                                insertCommandCache[selectedTableName].CommandText = sqliteInsertTextBuilder.ToString();

                                                foreach (var selectColumn in queryTableColumns[selectedTableName])
                                                {
                                                    var queryTableColumn = selectColumn.Value;

                                                    // Matches by column name, not alias, so a column
                                                    // requested under any alias counts as present and is
                                                    // not selected a second time.
                                                    bool isTableSelected = tableColumns_Selected.Values.Where(c => c.Name == queryTableColumn.Name).Any();

                                                    // If we dont find the "runtime" selected column in the configured (allowed) querytablecolumns we add the column 
                                                    if (!isTableSelected)
                                                    {
                                                        // We need to add the missing column sql query (select)
                                                        var selectAddedColumn = $"[{(string.IsNullOrEmpty(queryTable_Selected.Alias) ? queryTable_Selected.Name : queryTable_Selected.Alias )}].[{queryTableColumn.Name}]";
                                                        // An added column uses its bracketed select text as
                                                        // its alias too, for example [o].[CustomerId] AS
                                                        // '[o].[CustomerId]'. That same text is the key in
                                                        // addedTableColumns and the reader column name it is
                                                        // read from.
                                                        if (hasQueryColumns)
                                                        {
                                                            sqlQuerySelect.Append(",");
                                                        }
                                                        sqlQuerySelect.Append(selectAddedColumn);
                                                        sqlQuerySelect.Append(" AS ");
                                                        sqlQuerySelect.Append("'");
                                                        sqlQuerySelect.Append(selectAddedColumn);
                                                        sqlQuerySelect.Append("'");

                                                        addedTableColumns[selectedTableName].Add(new KeyValuePair<string, SqlTableColumn>(selectAddedColumn, queryTableColumn));

                                                        // Sortability is checked in the schema of the real
                                                        // table name, while the partition key is the
                                                        // alias-or-name reference used in the SELECT.
                                                        if (sqlDataSchemas.ContainsKey(queryTable_Selected.Name) && sqlDataSchemas[queryTable_Selected.Name].DataSchemaColumns.ContainsKey(queryTableColumn.Name))
                                                        {
                                                            if (sqlDataSchemas[queryTable_Selected.Name].DataSchemaColumns[queryTableColumn.Name].IsSortableType())
                                                            {
                                                                if (string.IsNullOrEmpty(queryTable_Selected.Alias))
                                                                {
                                                                    if (!partitionByColumnList.ContainsKey(queryTable_Selected.Name))
                                                                    {
                                                                        partitionByColumnList.Add(queryTable_Selected.Name, new StringBuilder());
                                                                    }
                                                                    partitionByColumnList[queryTable_Selected.Name].Append(selectAddedColumn);
                                                                    partitionByColumnList[queryTable_Selected.Name].Append(",");
                                                                }
                                                                else
                                                                {
                                                                    if (!partitionByColumnList.ContainsKey(queryTable_Selected.Alias))
                                                                    {
                                                                        partitionByColumnList.Add(queryTable_Selected.Alias, new StringBuilder());
                                                                    }
                                                                    partitionByColumnList[queryTable_Selected.Alias].Append(selectAddedColumn);
                                                                    partitionByColumnList[queryTable_Selected.Alias].Append(",");
                                                                }

                                                            }

                                                        }
                                                    }
                                                }

                                                List<string> sqlColExpressions;
                                                // Gathers the text of this query's column
                                                // expressions and its filter, so that columns they
                                                // reference for the current table are selected even
                                                // when the view does not ask for them. The list is
                                                // rebuilt for each table.
                                                if (query.ColumnExpressions?.Count > 0)
                                                    sqlColExpressions = new List<string>(query.ColumnExpressions.Select(ce => ce.Expression));
                                                else
                                                    sqlColExpressions = new List<string>();

                                                // Columns used only in the filter are selected as
                                                // well, so their values also reach the SQLite table.
                                                if (!string.IsNullOrEmpty(query.Filter))
                                                {
                                                    sqlColExpressions.Add(query.Filter);
                                                }

                                                // Add the columns used by expressions and the filter to the sql select
                                                foreach (string ce in sqlColExpressions)
                                                {
                                                    if (!string.IsNullOrEmpty(ce))
                                                    {
                                                        // ExtractSqlColumns only recognises the
                                                        // [Table.Column] form: [o.Total] yields table o and
                                                        // column Total. References to other tables are
                                                        // skipped here and handled in their own table's
                                                        // pass.
                                                        var sqlColumns = ExtractSqlColumns(ce).Where(t => t.TableName == queryTable_Selected.Name || t.TableName == queryTable_Selected.Alias);
                                                        foreach (var sqlColumn in sqlColumns)
                                                        {
                                                            var addedtOrSelected = tableColumns_Selected.Values.Where(c => c.Name == sqlColumn.Name).Any();
                                                            if (!addedtOrSelected)
                                                            {
                                                                var isInAddedTable = addedTableColumns[selectedTableName].Where(c => c.Value.Name == sqlColumn.Name).Any();
                                                                if (!isInAddedTable)
                                                                {
                                                                    // The select text comes from GetFullName of the
                                                                    // parsed reference, so it keeps the table reference
                                                                    // that the expression itself used.
                                                                    var selectAddedColumn = sqlColumn.GetFullName();
                                                                    if (hasQueryColumns)
                                                                    {
                                                                        sqlQuerySelect.Append(",");
                                                                    }
                                                                    sqlQuerySelect.Append(selectAddedColumn);
                                                                    sqlQuerySelect.Append(" AS ");
                                                                    sqlQuerySelect.Append("'");
                                                                    sqlQuerySelect.Append(selectAddedColumn);
                                                                    sqlQuerySelect.Append("'");

                                                                    addedTableColumns[selectedTableName].Add(new KeyValuePair<string, SqlTableColumn>(selectAddedColumn, sqlColumn));

                                                                    // Same partition rule as above: a sortable column
                                                                    // joins the ROW_NUMBER list under this table's
                                                                    // alias-or-name key.
                                                                    if (sqlDataSchemas.ContainsKey(queryTable_Selected.Name) && sqlDataSchemas[queryTable_Selected.Name].DataSchemaColumns.ContainsKey(sqlColumn.Name))
                                                                        if (sqlDataSchemas[queryTable_Selected.Name].DataSchemaColumns[sqlColumn.Name].IsSortableType())
                                                                        {
                                                                            if (string.IsNullOrEmpty(queryTable_Selected.Alias))
                                                                            {
                                                                                if (!partitionByColumnList.ContainsKey(queryTable_Selected.Name))
                                                                                {
                                                                                    partitionByColumnList.Add(queryTable_Selected.Name, new StringBuilder());
                                                                                }
                                                                                partitionByColumnList[queryTable_Selected.Name].Append(selectAddedColumn);
                                                                                partitionByColumnList[queryTable_Selected.Name].Append(",");
                                                                            }
                                                                            else
                                                                            {
                                                                                if (!partitionByColumnList.ContainsKey(queryTable_Selected.Alias))
                                                                                {
                                                                                    partitionByColumnList.Add(queryTable_Selected.Alias, new StringBuilder());
                                                                                }
                                                                                partitionByColumnList[queryTable_Selected.Alias].Append(selectAddedColumn);
                                                                                partitionByColumnList[queryTable_Selected.Alias].Append(",");
                                                                            }
                                                                        }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Each table reference with sortable columns gets a
                                            // ROW_NUMBER counted within groups of equal values of
                                            // those columns. The read loop keeps only rows
                                            // numbered 1, so a table row repeated by joins is
                                            // inserted once. The list '[o].[Id],[o].[Total],'
                                            // loses its trailing comma and becomes ROW_NUMBER()
                                            // OVER(PARTITION BY [o].[Id],[o].[Total] ORDER BY
                                            // [o].[Id],[o].[Total]) AS 'o_ROWNUM'.
                                            foreach (var pcl in partitionByColumnList)
                                            {
                                                if (pcl.Value.Length > 0)
                                                {
                                                    sqlQuerySelect.Append(", ROW_NUMBER() OVER(PARTITION BY ");
                                                    sqlQuerySelect.Append(pcl.Value.ToString(0, pcl.Value.Length - 1));
                                                    sqlQuerySelect.Append(" ORDER BY ");
                                                    sqlQuerySelect.Append(pcl.Value.ToString(0, pcl.Value.Length - 1));
                                                    sqlQuerySelect.Append(") AS '");
                                                    sqlQuerySelect.Append(pcl.Key);
                                                    sqlQuerySelect.Append("_ROWNUM'");
                                                }
                                            }

                                            // FROM names only the query's first table, followed by
                                            // its alias if it has one. The JOIN clauses for the
                                            // other tables follow.
                                            sqlQuerySelect.Append(" FROM [");
                                            sqlQuerySelect.Append(queryTable.Name);
                                            sqlQuerySelect.Append("]");

                                            if (!string.IsNullOrEmpty(queryTable.Alias))
                                            {
                                                sqlQuerySelect.Append(" [");
                                                sqlQuerySelect.Append(queryTable.Alias);
                                                sqlQuerySelect.Append("]");
                                            }

                                            // GetJoinString returns an empty builder when the
                                            // query has no table relations, in which case nothing
                                            // is appended.
                                            StringBuilder joinSelectStrBuilder = GetJoinString(query);
                                            if (joinSelectStrBuilder.Length > 0)
                                            {
                                                sqlQuerySelect.Append(" ");
                                                sqlQuerySelect.Append(joinSelectStrBuilder);
                                            }

                                            // The WHERE clause is the DevExpress filter translated
                                            // by GetFilterString. An empty translation, for
                                            // example when the only condition used a removed
                                            // expression parameter, leaves the statement without a
                                            // WHERE clause.
                                            if (!string.IsNullOrEmpty(query.Filter))
                                            {
                                                StringBuilder whereFilter = GetFilterString(query);
                                                if (whereFilter.Length > 0)
                                                {
                                                    sqlQuerySelect.Append("WHERE ");
                                                    sqlQuerySelect.Append(whereFilter);
                                                }
                                            }
                                            sqlQuerySelect.Append(" ");

                                            SqlCommand queryCommand = null;
                                            SqlDataReader queryReader = null;
                                            SQLiteTransaction sqliteTransaction = null;
                                            try
                                            {
                                                queryCommand = sqlConnection.CreateCommand();
                                                queryCommand.CommandText = sqlQuerySelect.ToString();
                                                queryCommand.CommandType = CommandType.Text;
                                                // CommandTimeout is in seconds. The default of 0
                                                // minutes gives 0, which SqlCommand treats as no
                                                // time limit.
                                                queryCommand.CommandTimeout = sqlTimeoutInMinutes * 60;

                                                Logger.Trace("Executing Sql command", null, logTraceId, null, null, null, null, sqlQuerySelect, "Raw", "Command text");

                                                // The reader streams the result while the SQLite
                                                // inserts run, so both connections stay busy until
                                                // the loop ends.
                                                queryReader = queryCommand.ExecuteReader();

                                                // Begin sqlite transaction
                                                sqliteTransaction = connection.BeginTransaction();
                                                // For each result row, each table with requested
                                                // columns may get one insert. All inserts of this
                                                // query go into the SQLite transaction begun just
                                                // above.
                                                while (queryReader.Read())
                                                {
                                                    foreach (var atc in selectTableColumns)
                                                    {
                                                        // The _ROWNUM column is looked up under the table's
                                                        // alias, or its name when there is none. ROW_NUMBER
                                                        // returns bigint on SQL Server, which is why it is
                                                        // cast to long.
                                                        var keyTable = query.Tables.Where(t => t.Name == atc.Key).Select(t => string.IsNullOrEmpty(t.Alias) ? t.Name : t.Alias).First();
                                                        var rowNum = (long)queryReader[keyTable + "_ROWNUM"];
                                                        // A row numbered above 1 repeats an earlier
                                                        // combination of this table's sortable values and is
                                                        // skipped for this table only. Other tables in the
                                                        // same result row may still be inserted.
                                                        if (rowNum == 1)
                                                        {
                                                            var tableName = atc.Key;
                                                            var tableColumns = atc.Value;
                                                            SQLiteCommand insertCommand = insertCommandCache[tableName];

                                                            // validData turns true once any requested or added
                                                            // column of the table is non-null. A row whose
                                                            // values for this table are all null, as an
                                                            // unmatched outer join produces, is not inserted.
                                                            var validData = false;
                                                            foreach (var colInfo in tableColumns)
                                                            {
                                                                // Requested columns are read by alias, which is the
                                                                // key of tableColumns. The SQLite column is found by
                                                                // the underlying column name, and a name missing
                                                                // from queryTableColumns throws here.
                                                                object dbValue = queryReader[colInfo.Key];
                                                                var tableColumn = queryTableColumns[tableName][colInfo.Value.Name];
                                                                if (!validData) validData = dbValue != null && dbValue != DBNull.Value;
                                                                // A null is replaced by a default for the column's
                                                                // SQL Server type before it is assigned: a null int
                                                                // becomes 0 and a null nvarchar an empty string.
                                                                SetInsertCommandParameterValue(insertCommand, dbValue, tableColumn, sqlDataSchemas[tableName].DataSchemaColumns[tableColumn.Name].DATA_TYPE);
                                                            }

                                                            var addedColumnInfo = addedTableColumns[tableName];
                                                            foreach (var colInfo in addedColumnInfo)
                                                            {
                                                                // Added columns are read back by their bracketed
                                                                // select text, which is the key stored in
                                                                // addedTableColumns.
                                                                object dbValue = queryReader[colInfo.Key];
                                                                var tableColumn = queryTableColumns[tableName][colInfo.Value.Name];
                                                                if (!validData) validData = dbValue != null && dbValue != DBNull.Value;
                                                                SetInsertCommandParameterValue(insertCommand, dbValue, tableColumn, sqlDataSchemas[tableName].DataSchemaColumns[tableColumn.Name].DATA_TYPE);
                                                            }
                                                            if (validData)
                                                            {
                                                                // The cached command was created without a
                                                                // connection, so it is attached here before it runs.
                                                                insertCommand.Connection = connection;
                                                                insertCommand.ExecuteNonQuery();
                                                            }

                                                        }
                                                    }
                                                }

                                                // The commit happens only after the reader is
                                                // exhausted. An exception during reading or
                                                // inserting rolls back all of this query's rows.
                                                sqliteTransaction.Commit();
                                            }
                                            catch (System.Exception)
                                            {
                                                if (sqliteTransaction != null)
                                                    sqliteTransaction.Rollback();
                                                throw;
                                            }
                                            finally
                                            {
                                                if (sqliteTransaction != null)
                                                    sqliteTransaction.Dispose();

                                                if (queryCommand != null)
                                                    queryCommand.Dispose();

                                                if (queryReader != null)
                                                    queryReader.Dispose();
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            Logger.Error(ex.Message, ex, logTraceId);
                                            throw;
                                        }
                                        finally
                                        {
                                            // Disposes the per-table INSERT commands whether the
                                            // query succeeded or failed.
                                            foreach (var ic in insertCommandCache.Values)
                                            {
                                                ic.Dispose();
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Closes this query's file before the merge step opens the files
                                // again.
                                connection.Close();
                            }
                        }
                    }

                    //Create Indexes and other sqlite performance improvements
                    DirectoryInfo queryRootDir2 = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(sqliteDb), dataSourceInfo.Name));
                    // The first query's file becomes the merge target and, after the move, the
                    // final database. Its table list from sqlite_master also fits the other files,
                    // because all were built from the same column map.
                    string sqliteQueryDb = Path.Combine(queryRootDir2.FullName, dataSourceInfo.Queries[0].Name + ".db");
                    List<string> sqliteTableNames = GetSqliteTableNames(sqliteQueryDb);
                    // Open and create sqlite database
                    using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + sqliteQueryDb + ";Version=3;"))
                    {
                        connection.Open();

                        // Merge databases
                        if (dataSourceInfo.Queries.Count > 1)
                        {
                            // Queries after the first are merged one at a time: attach the query's
                            // file, copy each table, detach it and delete the file.
                            for (int i = 1; i < dataSourceInfo.Queries.Count; i++)
                            {
                                string sqliteQueryDestDb = Path.Combine(queryRootDir2.FullName, dataSourceInfo.Queries[i].Name + ".db");
                                string queryDatabaseAlias = Path.GetFileNameWithoutExtension(sqliteQueryDestDb);
                                // Attach database
                                using (SQLiteCommand attachCmd = connection.CreateCommand())
                                {
                                    // The file path is passed as a parameter, while the schema
                                    // alias is the file name without extension, for example Orders
                                    // for Orders.db. The alias is bracket-quoted because an
                                    // identifier cannot be a parameter.
                                    attachCmd.CommandText = "ATTACH DATABASE @databaseFile AS [" + queryDatabaseAlias + "];";
                                    attachCmd.Parameters.AddWithValue("@databaseFile", sqliteQueryDestDb);
                                    attachCmd.ExecuteNonQuery();
                                }

                                // Copy the databases
                                foreach (string tableName in sqliteTableNames)
                                {
                                    using (SQLiteCommand copy = connection.CreateCommand())
                                    {
                                        // INSERT OR REPLACE works with the UIDXALL unique index
                                        // over the table's sortable columns: a row equal in all
                                        // those columns to one already copied replaces it instead
                                        // of adding a duplicate. SELECT * fits because both files
                                        // have the same column order.
                                        copy.CommandText = "INSERT OR REPLACE INTO [" + tableName + "] SELECT * FROM [" + queryDatabaseAlias + "].[" + tableName + "];";
                                        copy.ExecuteNonQuery();
                                    }
                                }

                                // Detach database
                                using (SQLiteCommand detachCmd = connection.CreateCommand())
                                {
                                    detachCmd.CommandText = "DETACH DATABASE [" + queryDatabaseAlias + "];";
                                    detachCmd.ExecuteNonQuery();
                                }

                                // Remove temp database
                                File.Delete(sqliteQueryDestDb);
                            }
                        }
                        // The UIDXALL indexes are dropped after the merge. Indexes copied from SQL
                        // Server stay in place.
                        foreach (string tableName in sqliteTableNames)
                        {
                            // Drop indexes
                            using (SQLiteCommand dropCommand = connection.CreateCommand())
                            {
                                dropCommand.CommandText = "DROP INDEX IF EXISTS [UIDXALL_" + tableName + "];";
                                dropCommand.ExecuteNonQuery();
                            }
                        }

                        // Run vaccum to free space
                        using (SQLiteCommand vacuumCommand = connection.CreateCommand())
                        {
                            // VACUUM rebuilds the file and gives back the space freed by the
                            // dropped indexes and replaced rows.
                            vacuumCommand.CommandText = "VACUUM;";
                            vacuumCommand.ExecuteNonQuery();
                        }
                    }

                    // Move database to real location
                    if (sqliteDb != sqliteQueryDb)
                    {
                        // The file is moved only when the target path differs. File.Move throws if
                        // a file already exists at sqliteDb.
                        File.Move(sqliteQueryDb, sqliteDb);
                    }

                    // DirectoryInfo.Delete with no arguments removes only an empty folder and
                    // throws otherwise.
                    DirectoryInfo queryRootDir3 = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(sqliteDb), dataSourceInfo.Name));
                    // Delete sqlite trasit files
                    queryRootDir3.Delete();
                }
                catch (SqlException sex)
                {
                    // SqlException and all other exceptions are logged under the run's trace id
                    // and rethrown unchanged.
                    Logger.Error(sex.Message, sex, logTraceId);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex, logTraceId);
                    throw;
                }
                finally
                {
                    // The SQL Server connection is disposed on every path out of the export,
                    // including after errors.
                    if (sqlConnection != null)
                        sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets the cached INSERT's parameter for tableColumn, found by the name stamped while the
        /// INSERT was built. null and DBNull are first swapped for the default of sqlDataType.
        /// </summary>
        private static void SetInsertCommandParameterValue(SQLiteCommand insertCommand, object dbValue, SqlTableColumn tableColumn, string sqlDataType)
        {
            if (dbValue == null || dbValue == DBNull.Value)
            {
                dbValue = GetSqliteDefaultNullValue(sqlDataType);
            }
            insertCommand.Parameters[tableColumn.GetSqlParameterName()].Value = dbValue;
        }

        /// <summary>
        /// Returns the value written in place of a null for a SQL Server type name, matched after
        /// ToLower: INT gives 0, NVARCHAR an empty string and BIT false. The CLR type of each
        /// result matters because it becomes the SQLite parameter value. A type not listed, such as
        /// money, throws, so a null in such a column stops the export.
        /// </summary>
        private static object GetSqliteDefaultNullValue(string sqlDataType)
        {
            switch (sqlDataType.ToLower())
            {
                case "tinyint":
                case "smallint":
                case "int":
                case "mediumint":
                case "unsignedbigint":
                case "int2":
                case "int8":
                case "integer": return 0;
                case "bigint": return 0L;
                case "nvarchar":
                case "varchar":
                case "text":
                case "ntext":
                case "nchar":
                case "xml": return string.Empty;
                case "uniqueidentifier":
                case "guid": return Guid.Empty;
                case "char": return '\0';
                case "blob":
                case "sql_variant":
                case "image": return new byte[0];
                case "float":
                case "real": return (float)0;
                case "double": return (double)0;
                case "decimal": return (decimal)0;
                case "numeric":
                case "timestamp":
                case "time": return (long)0;
                case "datetime":
                // datetime, datetime2 and date share one fixed early DateTime value rather than
                // DateTime.MinValue.
                case "datetime2": return new DateTime(1753, 1, 1);
                case "date": return new DateTime(1753, 1, 1);
                case "bit": return false;
            }
            throw new ApplicationException("Unsupported sqlDataType found (" + sqlDataType + ")");
        }

        /// <summary>
        /// Opens its own connection to the file and lists the rows of type table in sqlite_master;
        /// indexes and views are not included.
        /// </summary>
        private static List<string> GetSqliteTableNames(string sqliteDb)
        {
            List<string> sqliteTableNames = new List<string>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + sqliteDb + ";Version=3;"))
            {
                connection.Open();

                using (SQLiteCommand selectCommand = connection.CreateCommand())
                {
                    selectCommand.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
                    using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string name = reader[0] as string;
                            sqliteTableNames.Add(name);
                        }
                    }
                }
            }
            return sqliteTableNames;
        }

        /// <summary>
        /// Caches one SqlTableInfo per table name, holding the raw COLUMNS schema table and a
        /// COLUMN_NAME to SqlColumnInfo map. The restriction array filters only on table name,
        /// leaving catalog, owner and column null. A table already in the cache is not queried
        /// again.
        /// </summary>
        private static void AddTableDataSchema(string sqlTableName, SqlConnection sqlConnection, Dictionary<string, SqlTableInfo> dataSchemas)
        {
            if (!dataSchemas.ContainsKey(sqlTableName))
            {
                DataTable dataSchemaTable = sqlConnection.GetSchema("COLUMNS", new string[] { null, null, sqlTableName, null });
                var tableInfo = new SqlTableInfo() { DataSchema = dataSchemaTable };
                dataSchemas.Add(sqlTableName, tableInfo);

                for (int i = 0; i < dataSchemaTable.Rows.Count; i++)
                {
                    var col = dataSchemaTable.Rows[i];
                    var colInfo = new SqlColumnInfo()
                    {
                        COLUMN_NAME = (string)col[dataSchemaTable.Columns["COLUMN_NAME"]],
                        DATA_TYPE = (string)col[dataSchemaTable.Columns["DATA_TYPE"]]
                    };
                    tableInfo.DataSchemaColumns.Add(colInfo.COLUMN_NAME, colInfo);
                }
            }
        }

        /// <summary>
        /// Builds, for all SelectQuery queries together, the set of columns each real table needs
        /// in SQLite. That set is the requested columns, the join key columns, and the columns
        /// referenced by column expressions and by the filter. When several queries use one table
        /// their columns are merged, and the first entry for each name is kept.
        /// </summary>
        private static Dictionary<string, Dictionary<string, SqlTableColumn>> ExtractQueryTableColumns(SqlDataSourceInfo dataSourceInfo)
        {
            Dictionary<string, Dictionary<string, SqlTableColumn>> queryTableColumns = new Dictionary<string, Dictionary<string, SqlTableColumn>>();

            foreach (var selectQuery in dataSourceInfo.Queries)
            {
                if (selectQuery.Type == "SelectQuery")
                {
                    foreach (var qt in selectQuery.Tables)
                    {
                        if (!queryTableColumns.ContainsKey(qt.Name))
                        {
                            queryTableColumns.Add(qt.Name, new Dictionary<string, SqlTableColumn>());
                        }
                        var tableColumns = queryTableColumns[qt.Name];

                        // useFullName false keys columns by bare name, so [o].[Id] and
                        // [Orders].[Id] both land under Id.
                        var queryTableColumn = GetTableColumns(selectQuery, qt, false);

                        foreach (var tc in queryTableColumn)
                        {
                            if (!tableColumns.ContainsKey(tc.Key))
                            {
                                tableColumns.Add(tc.Key, tc.Value);
                            }
                        }
                    }

                    if (selectQuery.ColumnExpressions != null)
                    {
                        foreach (var ce in selectQuery.ColumnExpressions)
                        {
                            if (!string.IsNullOrEmpty(ce.Expression))
                            {
                                List<SqlTableColumn> columns = ExtractSqlColumns(ce.Expression);
                                foreach (var sqlCol in columns)
                                {
                                    // An expression reference that names an alias is stored under
                                    // the table's real name. An unknown name is kept as written
                                    // and becomes a table of its own, with its own schema read and
                                    // CREATE TABLE.
                                    var tableName = selectQuery.Tables.Where(t => t.Alias == sqlCol.TableName).FirstOrDefault()?.Name ?? sqlCol.TableName;
                                    if (!queryTableColumns.ContainsKey(tableName))
                                    {
                                        queryTableColumns.Add(tableName, new Dictionary<string, SqlTableColumn>());
                                    }
                                    var tableColumns = queryTableColumns[tableName];
                                    if (!tableColumns.ContainsKey(sqlCol.Name))
                                    {
                                        tableColumns.Add(sqlCol.Name, sqlCol);
                                    }
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(selectQuery.Filter))
                    {
                        List<SqlTableColumn> columns = ExtractSqlColumns(selectQuery.Filter);
                        foreach (var sqlCol in columns)
                        {
                            var tableName = sqlCol.TableName;
                            // Filter references are resolved by name first, then by alias. Unlike
                            // the expression references above, a reference to no table of the
                            // query is dropped.
                            var queryTable = selectQuery.Tables.Where(t => t.Name == tableName).FirstOrDefault();
                            if (queryTable == null)
                            {
                                queryTable = selectQuery.Tables.Where(t => t.Alias == tableName).FirstOrDefault();
                                if (queryTable == null)
                                    tableName = null;
                                else
                                    tableName = queryTable.Name;
                            }

                            if (tableName != null)
                            {
                                if (!queryTableColumns.ContainsKey(tableName))
                                {
                                    queryTableColumns.Add(tableName, new Dictionary<string, SqlTableColumn>());
                                }
                                var tableColumns = queryTableColumns[tableName];
                                if (!tableColumns.ContainsKey(sqlCol.Name))
                                {
                                    tableColumns.Add(sqlCol.Name, sqlCol);
                                }
                            }
                        }
                    }
                }
            }

            //Add select all columns
            foreach (var queryTableColumn in queryTableColumns)
            {
                var tableName = queryTableColumn.Key;
                var columns = queryTableColumn.Value;

                // A table with an all-columns entry, meaning AllColumns is set or the name ends in
                // *, keeps only that entry: {*, Id} becomes {*}. BuildCreateTableQuery later fills
                // in the table's full column list.
                var allColumn = columns.Values.Where(c => c.AllColumns || c.Name.EndsWith("*")).FirstOrDefault();
                if (allColumn != null)
                {
                    columns.Clear();
                    columns.Add(allColumn.Name ?? "*", allColumn);
                }
            }

            return queryTableColumns;
        }

        /// <summary>
        /// Appends one select item such as [o].[Id] AS 'Id', with a comma in front when hasColumns
        /// says an item already exists.
        /// </summary>
        private static void AppendSelectColumnString(StringBuilder queryTextBuilder, string columnFullName, string columnAlias, bool hasColumns)
        {
            if (hasColumns)
            {
                queryTextBuilder.Append(",");
            }
            queryTextBuilder.Append(columnFullName);
            queryTextBuilder.Append(" AS ");
            queryTextBuilder.Append("'");
            queryTextBuilder.Append(columnAlias);
            queryTextBuilder.Append("'");
        }

        /// <summary>
        /// Returns the query's columns that belong to sqlTable, matched by name or alias and keyed
        /// by full name or by bare name, with * for a nameless entry. ToDictionary throws on a
        /// repeated key, so two columns with the same key fail here.
        /// </summary>
        public static Dictionary<string, SqlTableColumn> GetTableColumns(SqlQuery query, SqlTable sqlTable, bool useFullName = true)
        {
            var querySqlColumns = query.Columns.Where(c => c.TableName == sqlTable.Name || c.TableName == sqlTable.Alias).ToList();
            Dictionary<string, SqlTableColumn> tableSqlColumns;
            if (useFullName)
                tableSqlColumns = querySqlColumns.Select(c => c).ToDictionary((c) => c.GetFullName());
            else
                tableSqlColumns = querySqlColumns.Select(c => c).ToDictionary((c) => c.Name ?? "*");

            // With an all-columns entry the whole table is exported anyway, so join keys are not
            // added.
            bool hasAllColumn = querySqlColumns.Where(c => c.AllColumns == true).Any();
            if (!hasAllColumn)
            {
                if (query.TableRelations?.Count > 0)
                {

                    // Relations where this table is the nested side add their nested key columns.
                    // A relation Orders.CustomerId = Customers.Id adds CustomerId to Orders.
                    foreach (var tr in query.TableRelations.Where(tr => tr.Nested == sqlTable.Name || tr.Nested == sqlTable.Alias))
                    {
                        foreach (var kc in tr.KeyColumns)
                        {
                            // Add the table name in the name, It is on purpose because we are getting a SqlTableColumn object that has both column and table name
                            var sqlColumn = new SqlTableColumn() { Name = kc.Nested, TableName = sqlTable.Name };

                            string columnName;
                            if (useFullName)
                            {
                                columnName = sqlColumn.GetFullName();
                            }
                            else
                            {
                                columnName = kc.Nested;
                            }
                            if (!tableSqlColumns.ContainsKey(columnName))
                            {
                                tableSqlColumns.Add(columnName, sqlColumn);
                            }
                        }
                    }

                    // Relations where this table is the parent add the parent key columns, which
                    // adds Id to Customers in the same example.
                    foreach (var tr in query.TableRelations.Where(tr => tr.Parent == sqlTable.Name || tr.Parent == sqlTable.Alias))
                    {
                        foreach (var kc in tr.KeyColumns)
                        {
                            // Add the table name in the name, It is on purpose because we are getting a SqlTableColumn object that has both column and table name
                            var sqlColumn = new SqlTableColumn() { Name = kc.Parent, TableName = sqlTable.Name };

                            string columnName;
                            if (useFullName)
                            {
                                columnName = sqlColumn.GetFullName();
                            }
                            else
                            {
                                columnName = kc.Parent;
                            }
                            if (!tableSqlColumns.ContainsKey(columnName))
                            {
                                tableSqlColumns.Add(columnName, sqlColumn);
                            }
                        }
                    }
                }
            }

            return tableSqlColumns;
        }
        /// <summary>
        /// Returns the SQLite DDL for one table: CREATE TABLE, a unique UIDXALL index over its
        /// sortable columns and, when createIndexes is set, copies of the table's non-primary SQL
        /// Server indexes. Without a connection no index metadata is read, so no PRIMARY KEY or
        /// copied index is written. columns is changed: an all-columns entry is replaced by the
        /// schema's columns.
        /// </summary>
        public static StringBuilder BuildCreateTableQuery(string tableName, DataTable schemaTable, Dictionary<string, SqlTableColumn> columns, SqlConnection sqlConnection, bool createIndexes = true)
        {
            var indexInfoTable = new List<SqlIndexInfo>();
            if (sqlConnection != null)
            {
                var indexQuery = sqlConnection.CreateCommand();
                // Returns one row per index column, ordered by index name so the rows of one index
                // are adjacent. Heaps (index_id 0) and hypothetical indexes are left out.
                indexQuery.CommandText = @"SELECT i.name AS 'INDEX_NAME',i.type_desc AS 'TYPE_DESC',is_unique AS 'IS_UNIQUE',ds.type_desc AS 'FILEGROUP_OR_PARTITION_SCHEME',ds.name AS 'FILEGROUP_OR_PARTITION_SCHEME_NAME',ignore_dup_key AS 'IGNORE_DUP_KEY',is_primary_key AS 'IS_PRIMARY_KEY',is_unique_constraint AS 'IS_UNIQUE_CONSTRAINT',fill_factor AS 'FILL_FACTOR',is_padded AS 'IS_PADDED',is_disabled AS 'IS_DISABLED',allow_row_locks AS 'ALLOW_ROW_LOCKS',allow_page_locks AS 'ALLOW_PAGE_LOCKS',COL_NAME(ic.object_id,ic.column_id) AS 'COLUMN_NAME',ic.index_column_id AS 'INDEX_COLUMN',ic.is_descending_key AS 'IS_DESCENDING_KEY',ic.key_ordinal AS 'KEY_ORDINAL',ic.is_included_column AS 'IS_INCLUDED_COLUMN' FROM sys.indexes AS i INNER JOIN sys.data_spaces AS ds ON i.data_space_id = ds.data_space_id INNER JOIN sys.index_columns AS ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id WHERE is_hypothetical = 0 AND i.index_id <> 0 AND i.object_id = OBJECT_ID(@tableName) ORDER BY i.name";
                indexQuery.Parameters.AddWithValue("@tableName", tableName);

                indexQuery.CommandType = CommandType.Text;
                using (SqlDataReader reader = indexQuery.ExecuteReader())
                {
                    SqlIndexInfo currentSqlIndexInfo = null;
                    while (reader.Read())
                    {
                        var indexNameValue = (string)reader["INDEX_NAME"];
                        // A new SqlIndexInfo starts whenever the index name differs from the
                        // previous row's. Every row, the first included, then adds its column to
                        // the current index.
                        if (indexNameValue != currentSqlIndexInfo?.INDEX_NAME)
                        {
                            currentSqlIndexInfo = new SqlIndexInfo();
                            currentSqlIndexInfo.INDEX_NAME = (string)reader["INDEX_NAME"];
                            currentSqlIndexInfo.TYPE_DESC = (string)reader["TYPE_DESC"];
                            currentSqlIndexInfo.IS_UNIQUE = (bool)reader["IS_UNIQUE"];
                            currentSqlIndexInfo.FILEGROUP_OR_PARTITION_SCHEME = (string)reader["FILEGROUP_OR_PARTITION_SCHEME"];
                            currentSqlIndexInfo.FILEGROUP_OR_PARTITION_SCHEME_NAME = (string)reader["FILEGROUP_OR_PARTITION_SCHEME_NAME"];
                            currentSqlIndexInfo.IGNORE_DUP_KEY = (bool)reader["IGNORE_DUP_KEY"];
                            currentSqlIndexInfo.IS_PRIMARY_KEY = (bool)reader["IS_PRIMARY_KEY"];
                            currentSqlIndexInfo.IS_UNIQUE_CONSTRAINT = (bool)reader["IS_UNIQUE_CONSTRAINT"];
                            currentSqlIndexInfo.FILL_FACTOR = (byte)reader["FILL_FACTOR"];
                            currentSqlIndexInfo.IS_PADDED = (bool)reader["IS_PADDED"];
                            currentSqlIndexInfo.IS_DISABLED = (bool)reader["IS_DISABLED"];
                            currentSqlIndexInfo.ALLOW_ROW_LOCKS = (bool)reader["ALLOW_ROW_LOCKS"];
                            currentSqlIndexInfo.ALLOW_PAGE_LOCKS = (bool)reader["ALLOW_PAGE_LOCKS"];
                            indexInfoTable.Add(currentSqlIndexInfo);
                        }

                        var columnName = (string)reader["COLUMN_NAME"];
                        var column = new SqlIndexColumnInfo();
                        column.COLUMN_NAME = columnName;
                        column.INDEX_COLUMN = (int)reader["INDEX_COLUMN"];
                        column.IS_DESCENDING_KEY = (bool)reader["IS_DESCENDING_KEY"];
                        column.KEY_ORDINAL = (byte)reader["KEY_ORDINAL"];
                        column.IS_INCLUDED_COLUMN = (bool)reader["IS_INCLUDED_COLUMN"];
                        currentSqlIndexInfo.Columns.Add(column);

                    }
                }
            }

            StringBuilder sbc = new StringBuilder();
            StringBuilder sbi = new StringBuilder("CREATE UNIQUE INDEX IF NOT EXISTS [UIDXALL_");
            sbi.Append(tableName);
            sbi.Append("] ON [");
            sbi.Append(tableName);
            sbi.Append("] (");
            sbc.Append("CREATE TABLE IF NOT EXISTS [" + tableName + "] (\n");


            // An all-columns entry empties the dictionary, which is then refilled below with the
            // schema columns in schema order.
            var addAllColumns = columns.Where(c => c.Value.AllColumns).Any();
            if (addAllColumns)
            {
                columns.Clear();
            }
            // isFirst becomes true once a column has been written and from then on puts a comma
            // before each further column. isFirstUniqueIndex does the same for the index column
            // list.
            bool isFirst = false;
            bool isFirstUniqueIndex = false;
            int cIdx = 0;
            for (int i = 0; i < schemaTable.Rows.Count; i++)
            {
                var row = schemaTable.Rows[i];
                var columnName = (string)row[schemaTable.Columns["COLUMN_NAME"]];

                if (!string.IsNullOrEmpty(columnName))
                {
                    if (addAllColumns || columns.ContainsKey(columnName))
                    {
                        if (isFirst)
                        {
                            sbc.Append(",\n");
                        }

                        sbc.Append("\t[" + columnName + "]" + "\t");

                        var dataType = (string)row[schemaTable.Columns["DATA_TYPE"]];
                        // The type text comes from MapToSqliteType, which throws for SQL Server
                        // types it does not list and so stops the table's creation.
                        sbc.Append(MapToSqliteType(dataType));

                        if (sqlConnection != null)
                        {
                            // PRIMARY KEY is written only for a single-column primary key whose
                            // column is already a key in columns at this point and equals the
                            // current column. A composite key gets no PRIMARY KEY clause.
                            var primaryIndex = indexInfoTable.Where(si => si.IS_PRIMARY_KEY).FirstOrDefault();
                            if (primaryIndex?.Columns.Count == 1)
                            {
                                var primaryColumn = primaryIndex.Columns.First();
                                if (columns.ContainsKey(primaryColumn.COLUMN_NAME))
                                {
                                    var haveColumn = primaryIndex.Columns.Where(ci => ci.COLUMN_NAME == columnName).FirstOrDefault();
                                    if (haveColumn != null)
                                    {
                                        sbc.Append(" PRIMARY KEY");
                                    }
                                }
                            }
                        }

                        // Sortable columns join UIDXALL_<table>: columns Id and Name give CREATE
                        // UNIQUE INDEX IF NOT EXISTS [UIDXALL_T] ON [T] ([Id],[Name]);
                        if (SqlColumnInfo.IsSortableType(dataType))
                        {
                            if (isFirstUniqueIndex)
                            {
                                sbi.Append(",");
                            }

                            sbi.Append("[" + columnName + "]");
                            isFirstUniqueIndex = true;
                        }
                        isFirst = true;

                        if (addAllColumns && !columns.ContainsKey(columnName))
                        {
                            // For an all-columns table the schema column is registered under its
                            // name, so the INSERT builder and the SELECT code find it later.
                            columns.Add(columnName, new SqlTableColumn() { Name = columnName, TableName = tableName });
                        }

                        cIdx++;
                    }
                }
            }

            // The index statement is appended after the table statement, so both run in the single
            // ExecuteNonQuery call made by the caller.
            sbc.Append(");\n");
            sbi.Append(");\n");

            sbc.Append(sbi);

            if (sqlConnection != null && createIndexes)
            {
                // Create create indexes
                foreach (var si in indexInfoTable.Where(si => si.Columns.Where(ci => !ci.IS_INCLUDED_COLUMN).Count() > 0))
                {
                    if (!si.IS_PRIMARY_KEY)
                    {
                        // An index is copied only if each of its key columns exists in the SQLite
                        // table. The copy keeps the SQL Server name and orders columns by
                        // INDEX_COLUMN, but carries no uniqueness and no sort direction.
                        var indexFound = true;
                        foreach (var index in si.Columns.Where(sindex => !sindex.IS_INCLUDED_COLUMN))
                        {
                            if (!columns.ContainsKey(index.COLUMN_NAME))
                            {
                                indexFound = false;
                            }
                        }

                        if (indexFound)
                        {
                            sbc.Append("CREATE INDEX IF NOT EXISTS [");
                            sbc.Append(si.INDEX_NAME);
                            sbc.Append("] ON [");
                            sbc.Append(tableName);
                            sbc.Append("] (");

                            int idx = 0;
                            foreach (var index in si.Columns.Where(sindex => !sindex.IS_INCLUDED_COLUMN).OrderBy(c => c.INDEX_COLUMN))
                            {
                                if (idx > 0)
                                {
                                    sbc.Append(",");
                                }
                                sbc.Append("[");
                                sbc.Append(index.COLUMN_NAME);
                                sbc.Append("]");

                                idx++;
                            }
                            sbc.Append(");\n");
                        }


                    }
                }
            }

            return sbc;
        }

        /// <summary>
        /// Produces the SQL Server WHERE text for query.Filter, or an empty builder when there is
        /// no filter. Conditions on parameters typed DevExpress.DataAccess.Expression are removed,
        /// and other parameters are written in as literals. The text is then parsed as a DevExpress
        /// criteria string, rendered for MS SQL, and its quoted "table.column" names are turned
        /// into [table].[column].
        /// </summary>
        public static StringBuilder GetFilterString(SqlQuery query)
        {
            StringBuilder sqlFilterStr = new StringBuilder();
            // A null query or an empty filter returns an empty builder, which callers treat as
            // having no WHERE clause.
            if (!String.IsNullOrEmpty(query?.Filter))
            {
                string parsedFilter = query?.Filter;
                if (query.Parameters != null)
                {
                    foreach (var param in query.Parameters)
                    {
                        if (param.Type == "DevExpress.DataAccess.Expression")
                        {
                            parsedFilter = SqlRegexRemoveSqlFilterParms(parsedFilter, param.Name);
                        }
                        else
                        {
                            parsedFilter = SqlRegexReplaceSqlFilterParms(parsedFilter, param.Name, param.Value, param.Type);
                        }
                    }
                }


                CriteriaOperator criteria = CriteriaOperator.Parse(parsedFilter);

                string sqlq = CriteriaToWhereClauseHelper.GetMsSqlWhere(criteria);
                // A rendered "o.Total" becomes [o].[Total], the same bracket style the SELECT
                // uses.
                string whereFilter = SqlRegexReplaceQuotedColumns(sqlq);
                if (!string.IsNullOrEmpty(whereFilter))
                {
                    sqlFilterStr.Append(whereFilter);
                }

            }
            return sqlFilterStr;
        }

        /// <summary>
        /// Returns a table and column pair for each [Table.Column] reference: '[o.Total] &gt;
        /// [o.Paid]' gives (o, Total) and (o, Paid). A match with no dot, such as [Total], or with
        /// more than one dot is ignored. The brackets are matched lazily, so [o].[Total] gives two
        /// matches without a dot and no pair.
        /// </summary>
        private static List<SqlTableColumn> ExtractSqlColumns(string expressionString)
        {
            string pattern = @"\[.*?\.?.*?\]";
            List<SqlTableColumn> columns = new List<SqlTableColumn>();
            foreach (Match m in Regex.Matches(expressionString, pattern))
            {
                string[] exprStrParts = m.Value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (exprStrParts?.Length == 2)
                {
                    SqlTableColumn sqlColumn = new SqlTableColumn() { TableName = exprStrParts[0].Trim('['), Name = exprStrParts[1].Trim(']') };
                    columns.Add(sqlColumn);
                }
            }
            return columns;
        }

        private static string SqlRegexReplaceQuotedColumns(string input)
        {
            // The lazy groups split at the first dot, so "o.Total" becomes [o].[Total].
            string pattern = "\"(.*?)\\.(.*?)\"";
            string replacement = "[$1].[$2]";

            return Regex.Replace(input, pattern, replacement);
        }

        /// <summary>
        /// Replaces each ?name placeholder with the parameter value written as a SQL literal. The
        /// trailing \b stops ?Cust from matching inside ?CustId. String, DateTime, char and Guid
        /// values are single-quoted with inner quotes doubled, so O'Brien becomes 'O''Brien', and a
        /// null string becomes ''. bool becomes 1 for true in any case and 0 otherwise; other types
        /// are inserted as given.
        /// </summary>
        private static string SqlRegexReplaceSqlFilterParms(string filterString, string parameterName, string parameterValue, string parameterType)
        {
            string pattern = @"\?(" + parameterName + @")\b";

            string replacement = parameterValue;
            if (parameterType == typeof(string).FullName || parameterType == typeof(DateTime).FullName || parameterType == typeof(char).FullName || parameterType == typeof(Guid).FullName)
                replacement = "'" + replacement?.Replace("'", "''") + "'";
            else if (parameterType == typeof(bool).FullName)
                replacement = parameterValue?.Equals("true", StringComparison.InvariantCultureIgnoreCase) == true ? "1" : "0";

            return Regex.Replace(filterString, pattern, replacement);
        }


        /// <summary>
        /// Deletes conditions comparing a [Table.Column] with ?name, including In (?name), then
        /// strips an and or or left dangling. '[O.A] = ?p1 And [O.B] &gt; 5' becomes ' And [O.B]
        /// &gt; 5', the leading rule removes ' And', and Trim leaves '[O.B] &gt; 5'. In the middle,
        /// '[O.B] &gt; 5 And [O.A] = ?p1 And [O.C] = 1' leaves 'And  And', and the rule for and
        /// followed by two or more spaces drops one.
        /// </summary>
        private static string SqlRegexRemoveSqlFilterParms(string filterString, string parameterName)
        {
            string pattern = @"(\[(\w*)\.(\w*)\] (<=|>=|<>|[=><]|(?i)In)? [\(]?\?(" + parameterName + @")[\)]?)";
            string replacement = @"";

            string result = Regex.Replace(filterString, pattern, replacement);

            result = Regex.Replace(result, "^ (?i)and", replacement);
            result = Regex.Replace(result, "(?i)and $", replacement);
            result = Regex.Replace(result, "^ (?i)or", replacement);
            result = Regex.Replace(result, "(?i)or $", replacement);
            result = Regex.Replace(result, "(?i)and {2,}", replacement);
            result = Regex.Replace(result, "(?i)or {2,}", replacement);

            result = result.Trim();
            return result;
        }

        /// <summary>
        /// Maps a SQL Server DATA_TYPE name, case-insensitively, to the declared SQLite type.
        /// Text-like types and uniqueidentifier become TEXT COLLATE NOCASE, so SQLite compares them
        /// ignoring ASCII case, which also applies to UIDXALL uniqueness and the merge. A type not
        /// listed, such as money or varbinary, throws and stops table creation.
        /// </summary>
        public static string MapToSqliteType(string sqlType)
        {
            switch (sqlType.ToLower())
            {
                case "tinyint":
                case "smallint":
                case "int":
                case "mediumint":
                case "unsignedbigint":
                case "int2":
                case "int8":
                case "integer": return "INTEGER";
                case "bigint": return "BIGINT";
                case "nvarchar":
                case "varchar":
                case "text":
                case "ntext":
                case "nchar":
                case "uniqueidentifier":
                case "guid":
                case "xml": return "TEXT COLLATE NOCASE";
                case "char": return "CHAR";
                case "blob":
                case "sql_variant":
                case "image": return "BLOB";
                case "float":
                case "real": return "REAL";
                case "double": return "DOUBLE";
                case "decimal": return "DECIMAL";
                case "numeric":
                case "timestamp":
                case "time": return "NUMERIC";
                case "datetime":
                case "datetime2": return "DATETIME";
                case "date": return "DATE";
                case "bit": return "BOOLEAN";
            }
            throw new ApplicationException("Unsupported sqlType found (" + sqlType + ")");
        }
        /// <summary>
        /// Builds the JOIN clauses for the tables reached through table relations, ordered so that
        /// each joined table comes after the parent tables its ON condition names. The result is
        /// empty when the query has no relations.
        /// </summary>
        public static StringBuilder GetJoinString(SqlQuery query)
        {
            StringBuilder tblQueryTextBuilder = new StringBuilder();
            // Process table relations
            if (query.TableRelations?.Count > 0)
            {
                Dictionary<string, SqlTable> tableAdded = new Dictionary<string, SqlTable>();
                List<JoinStatement> joinStatements = new List<JoinStatement>();
                foreach (var qt in query.Tables)
                {
                    ProcessJoinTable(query, qt, joinStatements, tableAdded);
                }

                foreach (var jstmt in joinStatements)
                {
                    jstmt.WriteStatement(tblQueryTextBuilder);
                }
            }
            return tblQueryTextBuilder;
        }

        private static void ProcessJoinTable(SqlQuery query, SqlTable table, List<JoinStatement> joinStatements, Dictionary<string, SqlTable> processedTables)
        {
            // Tables are tracked by alias, falling back to name, which is also the form relations
            // use in Nested and Parent.
            string tableAlias = !string.IsNullOrEmpty(table.Alias) ? table.Alias : table.Name;
            if (!processedTables.ContainsKey(tableAlias))
            {
                // Only a table that is the nested side of some relation gets a JOIN. A table that
                // appears only as a parent produces no statement and is not marked as processed.
                var relations = query.TableRelations.Where(tr => tr.Nested == tableAlias);
                if (relations.Any())
                {
                    List<string> dependentTables = new List<string>();
                    List<JoinColumnCriteria> columnCriterias = new List<JoinColumnCriteria>();
                    string joinType = null;

                    foreach (var tr in relations)
                    {
                        // When several relations share this nested table, the last relation's type
                        // is used, and all their key pairs are ANDed into one ON clause.
                        joinType = tr.Type;

                        foreach (var kc in tr.KeyColumns)
                        {
                            var criteria = new JoinColumnCriteria() { Table = tr.Nested, Column = kc.Nested, TableParent = tr.Parent, ColumnParent = kc.Parent };
                            columnCriterias.Add(criteria);
                            if (!criteria.TableParent.Equals(tableAlias, StringComparison.InvariantCultureIgnoreCase))
                            {
                                dependentTables.Add(criteria.TableParent);
                            }
                        }
                    }

                    // The table is marked before the recursion, so relations that refer back in a
                    // cycle stop instead of recursing without end.
                    processedTables.Add(tableAlias, table);

                    foreach (var dependentTableName in dependentTables)
                    {
                        var dependentTable = query.Tables.Where(t => t.Alias == dependentTableName || t.Name == dependentTableName).FirstOrDefault();
                        // Parent tables are processed first, so their JOINs are written earlier.
                        // With B nested in A and C nested in B, processing C first visits B, which
                        // visits A (no statement), adds B's JOIN, and then C's JOIN is added.
                        ProcessJoinTable(query, dependentTable, joinStatements, processedTables);
                    }

                    var joinStmt = new JoinStatement(table.Name, tableAlias, joinType, columnCriterias);
                    joinStatements.Add(joinStmt);
                }
            }
        }

        /// <summary>
        /// One JOIN clause: the joined table, the alias its ON conditions refer to, the join kind
        /// and the column equalities.
        /// </summary>
        public class JoinStatement
        {
            public string TableName { get; set; }
            public string TableAlias { get; set; }
            public string JoinType { get; set; }

            public List<JoinColumnCriteria> ColumnCriterias { get; set; }

            public JoinStatement(string tableName, string tableAlias, string joinType, List<JoinColumnCriteria> columnCriteria)
            {
                TableName = tableName;
                TableAlias = !string.IsNullOrEmpty(tableAlias) ? tableAlias : TableName;// if alias is null assign name
                JoinType = joinType;
                ColumnCriterias = columnCriteria;
            }

            /// <summary>
            /// Writes, for example, INNER JOIN [Orders] [o]  ON ([o].[CustomerId] = [c].[Id]) with
            /// conditions joined by AND. Any JoinType other than LeftOuter is written as an inner
            /// join. The alias is always written, repeating the name when there is none.
            /// </summary>
            public void WriteStatement(StringBuilder strBuilder)
            {
                if (JoinType == "LeftOuter")
                {
                    strBuilder.Append("LEFT OUTER JOIN ");
                }
                else
                {
                    strBuilder.Append("INNER JOIN ");
                }

                strBuilder.Append("[");
                strBuilder.Append(TableName);
                strBuilder.Append("] ");

                strBuilder.Append("[");
                strBuilder.Append(TableAlias);
                strBuilder.Append("] ");

                strBuilder.Append(" ON (");

                for (int i = 0; i < ColumnCriterias.Count; i++)
                {
                    ColumnCriterias[i].WriteStatement(strBuilder);
                    if (i + 1 < ColumnCriterias.Count)
                    {
                        strBuilder.Append(" AND ");
                    }
                }

                strBuilder.Append(") ");
            }
        }

        /// <summary>
        /// One equality in an ON clause, between a column of the joined table and a column of its
        /// parent. Both tables are named in the alias-or-name form taken from the relation.
        /// </summary>
        public class JoinColumnCriteria
        {
            public string Table { get; set; }
            public string Column { get; set; }

            public string TableParent { get; set; }
            public string ColumnParent { get; set; }

            /// <summary>
            /// Writes [Table].[Column] = [TableParent].[ColumnParent] with no outer spaces or
            /// parentheses; JoinStatement.WriteStatement adds those and the AND between conditions.
            /// </summary>
            public void WriteStatement(StringBuilder strBuilder)
            {
                strBuilder.Append("[");
                strBuilder.Append(Table);
                strBuilder.Append("].[");
                strBuilder.Append(Column);
                strBuilder.Append("]");
                strBuilder.Append(" = ");
                strBuilder.Append("[");
                strBuilder.Append(TableParent);
                strBuilder.Append("].[");
                strBuilder.Append(ColumnParent);
                strBuilder.Append("]");
            }
        }
    }
}
