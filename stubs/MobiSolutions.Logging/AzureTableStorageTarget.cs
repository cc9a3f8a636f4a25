// Stand-in for the maker's logging library (not served by any registry): the NLog target that writes
// log events, with their properties, as rows of an Azure table.
using Azure.Data.Tables;
using NLog;
using NLog.Targets;
using System;

namespace MobiSolutions.Logging
{
    public class AzureTableStorageTarget : TargetWithLayout
    {
        private readonly TableClient tableClient;

        public AzureTableStorageTarget(string tableUrl, string tableName, string accountName, string accountKey)
        {
            var endpoint = new Uri(tableUrl ?? ("https://" + accountName + ".table.core.windows.net/"));
            var service = new TableServiceClient(endpoint, new TableSharedKeyCredential(accountName, accountKey));
            service.CreateTableIfNotExists(tableName);
            tableClient = service.GetTableClient(tableName);
        }

        protected override void Write(LogEventInfo logEvent)
        {
            var entity = new TableEntity(logEvent.LoggerName ?? "", (DateTime.MaxValue.Ticks - logEvent.TimeStamp.ToUniversalTime().Ticks).ToString("d19") + "_" + Guid.NewGuid().ToString("N"))
            {
                ["Level"] = logEvent.Level.Name,
                ["Message"] = logEvent.FormattedMessage,
                ["LogTimeStamp"] = logEvent.TimeStamp.ToUniversalTime(),
                ["Exception"] = logEvent.Exception?.ToString()
            };
            foreach (var property in logEvent.Properties)
            {
                entity[property.Key.ToString()] = property.Value?.ToString();
            }
            tableClient.AddEntity(entity);
        }
    }
}
