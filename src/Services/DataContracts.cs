/*
 * Defines the messages the gateway services exchange over WCF: ping and call results, printer
 * lists and print jobs, file transfer, compressed data-set results, and a tree that describes an
 * SQL data source with its queries, tables, joins and result views. Every type is marked for both
 * binary and data-contract serialization under the shared gateway data namespace. Most types only
 * carry data, but SqlTableRelation and SqlTableColumn also build pieces of SQL text from their
 * values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TELVANEX.Server.Services
{
    /// <summary>
    /// FileService.Ping fills this with the machine name, the current UTC time, the application
    /// version, the environment and the installation name.
    /// </summary>
    [Serializable]
    [DataContract(Name = "ServicePingResult", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class ServicePingResult
    {
        [DataMember]
        public string MachineName { get; set; }
        [DataMember]
        public DateTime Time { get; set; }
        [DataMember]
        public string InstallationName { get; set; }
        [DataMember]
        public string ENVIRONMENT { get; set; }
        [DataMember]
        public string Version { get; set; }
    }

    [Serializable]
    [DataContract(Name = "ServiceResult", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class ServiceResult
    {
        [DataMember]
        public bool Result { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string MachineName { get; set; }
        [DataMember]
        public DateTime Time { get; set; }
    }

    [Serializable]
    [DataContract(Name = "PrinterInfoResult", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class PrinterInfoResult
    {
        /// <summary>
        /// The explicit DataMember names here match the property names. Renaming a property keeps
        /// the wire name, but changing the Name argument changes the contract that existing clients
        /// expect.
        /// </summary>
        [DataMember(Name = "Printers")]
        public List<PrinterInfo> Printers { get; set; }
    }

    [Serializable]
    [DataContract(Name = "PrinterInfo", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class PrinterInfo
    {
        [DataMember(Name = "IsDefault")]
        public bool IsDefault { get; set; }
        [DataMember(Name = "PrinterName")]
        public string PrinterName { get; set; }
    }

    /// <summary>
    /// A print job: the document bytes plus copies, page selection, orientation and scaling. Scale
    /// and TestPrint are nullable so a request may leave them out, while Orientation and ScaleMode
    /// always carry a value.
    /// </summary>
    [Serializable]
    [DataContract(Name = "PrintRequest", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class PrintRequest
    {
        [DataMember(Name = "PrinterName")]
        public string PrinterName { get; set; }
        [DataMember(Name = "Bytes")]
        public byte[] Bytes { get; set; }
        [DataMember(Name = "Copies")]
        public int Copies { get; set; }
        [DataMember(Name = "PageNumbers")]
        public int[] PageNumbers { get; set; }
        [DataMember(Name = "Orientation")]
        public PageOrientation Orientation { get; set; }
        [DataMember(Name = "ScaleMode")]
        public PrintScaleMode ScaleMode { get; set; }
        [DataMember(Name = "Scale")]
        public float? Scale { get; set; }
        [DataMember(Name = "TestPrint")]
        public bool? TestPrint { get; set; }
    }

    /// <summary>
    /// Consumed by FileService.GetFile. Path is taken relative to the file-service root, with
    /// forward slashes turned into backslashes. Compress asks for the content to come back through
    /// CompressionUtil.Compress.
    /// </summary>
    [Serializable]
    [DataContract(Name = "FileRequest", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class FileRequest
    {
        [DataMember(Name = "Path")]
        public string Path { get; set; }
        [DataMember(Name = "FileName")]
        public string FileName { get; set; }
        [DataMember(Name = "Compress")]
        public bool Compress { get; set; }
    }

    /// <summary>
    /// Used in both directions. SendFile writes Bytes under the root and decompresses them first
    /// when IsCompressed is true. GetFile and GetFiles fill this object and leave Bytes null when
    /// content is not requested.
    /// </summary>
    [Serializable]
    [DataContract(Name = "FileResponse", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class FileResponse
    {
        [DataMember(Name = "FileName")]
        public string FileName { get; set; }
        [DataMember(Name = "Bytes")]
        public byte[] Bytes { get; set; }
        [DataMember(Name = "Path")]
        public string Path { get; set; }
        [DataMember(Name = "IsCompressed")]
        public bool IsCompressed { get; set; }
    }

    /// <summary>
    /// Has the same members as ReportDataSetResult but a separate contract name, so the two cannot
    /// be swapped for each other on the wire.
    /// </summary>
    [Serializable]
    [DataContract(Name = "DashboardDataSetResult", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class DashboardDataSetResult
    {
        [DataMember]
        public string DataSourceName { get; set; }
        [DataMember]
        public byte[] CompressedDataSet { get; set; }
        [DataMember]
        public string DatabaseName { get; set; }
    }

    [Serializable]
    [DataContract(Name = "ReportDataSetResult", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class ReportDataSetResult
    {
        [DataMember]
        public string DataSourceName { get; set; }
        [DataMember]
        public byte[] CompressedDataSet { get; set; }
        [DataMember]
        public string DatabaseName { get; set; }
    }

    /// <summary>
    /// Root of the data-source description: connection details, the queries, and in DataSet the
    /// named views and typed fields of the data set.
    /// </summary>
    [Serializable]
    [DataContract(Name = "SqlDataSourceInfo", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlDataSourceInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ComponentName { get; set; }
        [DataMember]
        public string Connection_ProviderKey { get; set; }
        [DataMember]
        public string Connection_Name { get; set; }
        [DataMember]
        public string SqlInstanceName { get; set; }
        [DataMember]
        public string DatabaseName { get; set; }
        [DataMember]
        public bool UseIntegratedSecurity { get; set; }
        [DataMember]
        public List<SqlQuery> Queries { get; set; }
        [DataMember]
        public DataSetInfo DataSet { get; set; }
    }

    /// <summary>
    /// Carries both a structured description (tables, columns, expressions, relations, filter,
    /// parameters) and a raw CustomSql text with its flag. Nothing in this type chooses between
    /// them.
    /// </summary>
    [Serializable]
    [DataContract(Name = "SqlQuery", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlQuery
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public List<SqlTable> Tables { get; set; }
        [DataMember]
        public List<SqlTableColumn> Columns { get; set; }
        [DataMember]
        public List<SqlColumnExpression> ColumnExpressions { get; set; }
        [DataMember]
        public string Filter { get; set; }
        [DataMember]
        public List<SqlQueryParameter> Parameters { get; set; }
        [DataMember]
        public List<SqlTableRelation> TableRelations { get; set; }
        [DataMember]
        public bool IsCustomSqlQuery { get; set; }
        [DataMember]
        public string CustomSql { get; set; }
    }

    [Serializable]
    [DataContract(Name = "SqlQueryParameter", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlQueryParameter
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Value { get; set; }
    }

    [Serializable]
    [DataContract(Name = "SqlTable", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlTable
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Alias { get; set; }
    }

    [Serializable]
    [DataContract(Name = "SqlTableRelation", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlTableRelation
    {
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Nested { get; set; }
        [DataMember]
        public string Parent { get; set; }
        [DataMember]
        public List<SqlTableRelationKeyColumn> KeyColumns { get; set; }

        /// <summary>
        /// Maps Type to a join keyword using an exact, case-sensitive comparison. Only "LeftOuter"
        /// gives LEFT OUTER JOIN; anything else, including null, "leftouter" or "RightOuter", gives
        /// INNER JOIN.
        /// </summary>
        public string SqlJoinTypeText()
        {
            if (Type == "LeftOuter")
            {
                return "LEFT OUTER JOIN";
            }

            return "INNER JOIN";
        }
    }

    [Serializable]
    [DataContract(Name = "SqlTableRelationKeyColumn", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlTableRelationKeyColumn
    {
        [DataMember]
        public string Nested { get; set; }
        [DataMember]
        public string Parent { get; set; }
    }

    [Serializable]
    [DataContract(Name = "SqlTableColumn", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlTableColumn
    {
        /// <summary>
        /// This field is not a DataMember, so the data-contract serializer neither sends nor
        /// restores it. After deserialization it stays null until SetSqlParameterName is called.
        /// </summary>
        private string sqlParameterName;

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string TableName { get; set; }
        [DataMember]
        public string Alias { get; set; }
        [DataMember]
        public bool AllColumns { get; set; }

        /// <summary>
        /// Builds the column reference for SQL text. Without a TableName the bare Name is returned
        /// with no brackets. With a table, AllColumns gives a wildcard: TableName Orders gives
        /// [Orders].*, and otherwise Orders with Name Id gives [Orders].[Id].
        /// </summary>
        public string GetFullName()
        {
            if (string.IsNullOrEmpty(TableName))
            {
                return Name;
            }

            return AllColumns ? "[" + TableName + "].*" : "[" + TableName + "].[" + Name + "]";
        }

        /// <summary>
        /// Alias is used when it is non-empty; a null or empty Alias falls back to Name. For
        /// example, Name Id with Alias OrderId gives OrderId, and with no alias gives Id.
        /// </summary>
        public string GetColumnAlias()
        {
            return !string.IsNullOrEmpty(Alias) ? Alias : Name;
        }

        public string GetSqlParameterName()
        {
            return sqlParameterName;
        }

        /// <summary>
        /// Stores the value as given without checks. It lives only in this object and is lost on a
        /// data-contract round trip.
        /// </summary>
        public void SetSqlParameterName(string value)
        {
            sqlParameterName = value;
        }
    }

    [Serializable]
    [DataContract(Name = "SqlColumnExpression", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class SqlColumnExpression
    {
        [DataMember]
        public string Alias { get; set; }
        [DataMember]
        public string QueryName { get; set; }
        [DataMember]
        public string Expression { get; set; }
    }

    /// <summary>
    /// Describes the result shape as a tree: a named data set holds views, and each view holds
    /// fields with a name and a type given as a string.
    /// </summary>
    [Serializable]
    [DataContract(Name = "DataSetInfo", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class DataSetInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<DataSetViewInfo> Views { get; set; }
    }

    [Serializable]
    [DataContract(Name = "DataSetViewInfo", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class DataSetViewInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<DataSetFieldInfo> Fields { get; set; }
    }

    [Serializable]
    [DataContract(Name = "DataSetFieldInfo", Namespace = WcfHelper.DATA_NAMESPACE_GATEWAYSERVICES)]
    public class DataSetFieldInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
    }
}
