/*
 * Keeps one row per organization in an Azure Table named GatewayInfo, recording which installation
 * and machine serves it, when it was first and last active, and an optional public URL. The
 * parameterless Update and Remove methods handle the main organization and then its
 * sub-organizations, logging any failure and moving on, so one organization cannot stop the rest.
 * Each per-organization call builds a fresh TableClient from that organization's storage account,
 * creating the table if needed, and addresses the row by a partition key of the lowercase
 * organization GUID and a row key that adds the installation name.
 */
using Azure;
using Azure.Data.Tables;
using MobiSolutions.Cloud.Api.MobiManagement;
using MobiSolutions.Logging;
using System;
using System.Collections.Generic;

namespace TELVANEX.Server
{
    public class GatewayStorageManager
    {
        public const string TABLE_NAME = "GatewayInfo";
        public OrganizationInfo MainOrganization { get; private set; }
        public Dictionary<Guid, string> PublicUrls { get; private set; }
        public string InstallationName { get; set; }
        public string TableStorageUrl { get; set; }

        /// <summary>
        /// The publicUrls dictionary is stored by reference, so later changes by the caller are
        /// seen by UpdateGatewayInfo; null becomes an empty map. TableStorageUrl is not set here
        /// and must be assigned before the first table call if a non-default endpoint is wanted.
        /// </summary>
        public GatewayStorageManager(OrganizationInfo mainOrganization, string installationName, Dictionary<Guid, string> publicUrls)
        {
            if (mainOrganization == null) throw new ArgumentNullException("mainOrganization", "mainOrganization is required");
            if (string.IsNullOrEmpty(installationName)) throw new ArgumentNullException("installationName", "installationName is required");

            if (publicUrls == null) PublicUrls = new Dictionary<Guid, string>();
            else PublicUrls = publicUrls;

            MainOrganization = mainOrganization;
            InstallationName = installationName;
        }

        public void UpdateGatewayInfo()
        {
            try
            {
                UpdateGatewayInfo(MainOrganization);
            }
            catch (Exception ex)
            {
                Logger.Error("Error UpdateGatewayInfo for " + MainOrganization?.Name + ": " + ex.Message, ex);
            }

            // Sub-organizations are refreshed only when the main organization allows them and the
            // list is non-empty; the null-conditional makes a null list count as empty.
            if (MainOrganization.AllowSubOrganizations && MainOrganization.SubOrganizations?.Count > 0)
            {
                foreach (var subOrg in MainOrganization.SubOrganizations)
                {
                    try
                    {
                        UpdateGatewayInfo(subOrg);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error UpdateGatewayInfo for " + subOrg?.Name + ": " + ex.Message, ex);
                    }
                }
            }
        }
        public void UpdateGatewayInfo(OrganizationInfo organizationInfo)
        {
            // Organizations lacking a storage account name or key are skipped without error,
            // whereas GetTableClient would throw for them.
            if (!string.IsNullOrEmpty(organizationInfo?.StorageAccount?.Name) && !string.IsNullOrEmpty(organizationInfo?.StorageAccount?.Key))
            {
                var tableClient = GetTableClient(organizationInfo);

                var entity = GetGatewayInfo(organizationInfo, tableClient);
                if (entity != null)
                {
                    // An existing row keeps its first activity time; only a row that never had one
                    // gets it now.
                    if (!entity.InitialActivityTime.HasValue) entity.InitialActivityTime = DateTime.UtcNow.ToLocalTime();
                }
                else
                {
                    // New rows need both keys set before the upsert, built the same way
                    // GetGatewayInfo looked them up.
                    entity = new GatewayInfoEntity() { InitialActivityTime = DateTime.UtcNow.ToLocalTime() };

                    entity.PartitionKey = CreatePartitionKey(organizationInfo);
                    entity.RowKey = CreateRowKey(organizationInfo);
                }

                // Local time converted to DateTimeOffset carries this machine's UTC offset.
                entity.LatestActivityTime = DateTime.UtcNow.ToLocalTime();
                entity.InstallationName = InstallationName;
                entity.MachineName = Environment.MachineName;

                entity.OrganizationId = organizationInfo.OrganizationId;

                if (PublicUrls.ContainsKey(organizationInfo.OrganizationId))
                {
                    entity.PublicUrl = PublicUrls[organizationInfo.OrganizationId];
                }

                // Merge mode creates the row if it is missing and otherwise updates the given
                // properties, leaving other columns on the existing row in place.
                tableClient.UpsertEntity(entity, TableUpdateMode.Merge);
            }
        }

        public void RemoveGatewayInfo()
        {
            try
            {
                RemoveGatewayInfo(MainOrganization);
            }
            catch (Exception ex)
            {
                Logger.Error("Error RemoveGatewayInfo for " + MainOrganization?.Name + ": " + ex.Message, ex);
            }


            // Removal does not check AllowSubOrganizations, so rows are deleted for every listed
            // sub-organization.
            if (MainOrganization.SubOrganizations?.Count > 0)
            {
                foreach (var subOrg in MainOrganization.SubOrganizations)
                {
                    try
                    {
                        RemoveGatewayInfo(subOrg);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error RemoveGatewayInfo for " + subOrg?.Name + ": " + ex.Message, ex);
                    }
                }
            }
        }

        public void RemoveGatewayInfo(OrganizationInfo organizationInfo)
        {
            if (!string.IsNullOrEmpty(organizationInfo?.StorageAccount?.Name) && !string.IsNullOrEmpty(organizationInfo?.StorageAccount?.Key))
            {
                var tableClient = GetTableClient(organizationInfo);


                string partitionKey = CreatePartitionKey(organizationInfo);
                string rowKey = CreateRowKey(organizationInfo);

                tableClient.DeleteEntity(partitionKey, rowKey);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException when the organization has no storage account name or key,
        /// because GetTableClient does.
        /// </summary>
        public GatewayInfoEntity GetGatewayInfo(OrganizationInfo organizationInfo)
        {
            var tableClient = GetTableClient(organizationInfo);
            return GetGatewayInfo(organizationInfo, tableClient);
        }

        /// <summary>
        /// A missing row yields null, so callers treat it as "not yet recorded"; any other read
        /// failure is thrown.
        /// </summary>
        public GatewayInfoEntity GetGatewayInfo(OrganizationInfo organizationInfo, TableClient tableClient)
        {
            var partitionKey = this.CreatePartitionKey(organizationInfo);
            var rowKey = this.CreateRowKey(organizationInfo);

            GatewayInfoEntity entity = null;
            try
            {
                entity = tableClient.GetEntity<GatewayInfoEntity>(partitionKey, rowKey)?.Value;
            }
            catch (RequestFailedException ex) when (ex.Status == 404) { }

            return entity;
        }


        public TableClient GetTableClient(OrganizationInfo organizationInfo)
        {
            if (string.IsNullOrEmpty(organizationInfo?.StorageAccount?.Name)) throw new ArgumentNullException("organizationInfo.StorageAccount.Name", "StorageAccount Name on organization is required: " + organizationInfo?.Name);
            if (string.IsNullOrEmpty(organizationInfo?.StorageAccount?.Key)) throw new ArgumentNullException("organizationInfo.StorageAccount.Key", "StorageAccount Key on organization is required: " + organizationInfo?.Name);

            TableSharedKeyCredential sharedKeyCredentialTable = new TableSharedKeyCredential(organizationInfo.StorageAccount.Name, organizationInfo.StorageAccount.Key);
            TableClientOptions clientOptionsTable = new TableClientOptions(TableClientOptions.ServiceVersion.V2020_12_06);
            // When TableStorageUrl is set it is used as a format string whose {0} receives the
            // account name; otherwise the standard account table endpoint is built from the name.
            var tableClientService = new TableServiceClient(new Uri(string.IsNullOrEmpty(TableStorageUrl) ? "https://" + organizationInfo.StorageAccount.Name + ".table.core.windows.net/" : string.Format(TableStorageUrl, organizationInfo.StorageAccount.Name)), sharedKeyCredentialTable, clientOptionsTable);

            // Each call builds a new service client and sends a create-if-missing request, so
            // every Update, Remove or Get costs this extra round-trip.
            tableClientService.CreateTableIfNotExists(TABLE_NAME);
            TableClient tableClient = tableClientService.GetTableClient(TABLE_NAME);

            if (tableClient == null) throw new Exception("Create TableClient failed for table: " + TABLE_NAME);

            return tableClient;
        }


        public string CreatePartitionKey(OrganizationInfo organizationInfo)
        {
            // Guid.ToString gives the hyphenated form, so a partition key is always 36 characters.
            return organizationInfo.OrganizationId.ToString().ToLower();
        }
        public string CreateRowKey(OrganizationInfo organizationInfo)
        {
            // For installation "east" the row key is the 36-character GUID text followed by
            // "__east", so each installation gets its own row in the organization's partition.
            return (CreatePartitionKey(organizationInfo) + "__" + InstallationName);
        }
    }




    /// <summary>
    /// Row shape for the GatewayInfo table. PartitionKey, RowKey, Timestamp and ETag come from
    /// ITableEntity, with the last two filled in by the service on reads; the other public
    /// properties become columns.
    /// </summary>
    public class GatewayInfoEntity : ITableEntity
    {
        public GatewayInfoEntity() { }

        public string InstallationName { get; set; }
        public string MachineName { get; set; }
        public DateTimeOffset? LatestActivityTime { get; set; }
        public DateTimeOffset? InitialActivityTime { get; set; }

        public Guid OrganizationId { get; set; }


        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }


        /// <summary>
        /// Set from PublicUrls when the organization has an entry; otherwise a value already on the
        /// row is kept, because UpdateGatewayInfo reads the existing row and writes it back.
        /// </summary>
        public string PublicUrl { get; set; }
    }
}
