// Stand-in for the maker's management API client types (not served by any registry).
using System;
using System.Collections.Generic;

namespace MobiSolutions.Cloud.Api.MobiManagement
{
    public class OrganizationInfo
    {
        public Guid OrganizationId { get; set; }
        public string Name { get; set; }
        public bool AllowSubOrganizations { get; set; }
        public List<OrganizationInfo> SubOrganizations { get; set; }
        public StorageAccountInfo StorageAccount { get; set; }
        public ServicebusInfo Servicebus { get; set; }
    }

    public class StorageAccountInfo
    {
        public string Name { get; set; }
        public string Key { get; set; }
    }

    public class ServicebusInfo
    {
        public string Name { get; set; }
        public string Issuer { get; set; }
        public string Key { get; set; }
    }
}

namespace MobiSolutions.Cloud.Api.Repository
{
    public class ApplicationDefinition
    {
        public string Name { get; set; }
        public string Environment { get; set; }
        public TableDefinition TraceLogTable { get; set; }
    }

    public class TableDefinition
    {
        public string Name { get; set; }
        public MobiManagement.StorageAccountInfo StorageAccount { get; set; }
    }
}
