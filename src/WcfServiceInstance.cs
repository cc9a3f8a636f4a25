/*
 * Describes one WCF service to host: the organization it belongs to, its implementation and
 * contract types with their names, the service bus credentials, and the REST and sub-organization
 * flags. It also holds a host and public address, which callers can assign after construction.
 */
using MobiSolutions.Cloud.Api.MobiManagement;
using System;
using System.ServiceModel.Description;

namespace TELVANEX.Server
{
    public class WcfServiceInstance
    {
        public CloudWcfServiceHost CloudWcfServiceHost { get; set; }

        /// <summary>
        /// Every instance made this way gets a fresh Id.
        /// </summary>
        public WcfServiceInstance()
        {
            this.Id = Guid.NewGuid();
        }

        /// <summary>
        /// Copies the arguments and derives the assembly and type-name strings from serviceType and
        /// contractType. Both types must be non-null, or a NullReferenceException is thrown; no
        /// other argument is checked.
        /// </summary>
        public WcfServiceInstance(MobiSolutions.Cloud.Api.MobiManagement.OrganizationInfo organization, string name, Type serviceType, Type contractType, string servicebusName, string servicebusIssuer, string servicebusKey, bool isSubOrganization, bool isRestService)
        {
            this.Organization = organization;
            this.Name = name;
            this.ServiceType = serviceType;
            this.ServiceContractType = contractType;
            this.AssemblyName = serviceType.Assembly.FullName;
            this.AssemblyQualifiedName = serviceType.AssemblyQualifiedName;
            this.ServiceContractTypeName = contractType.FullName;
            this.ServiceContractAssemblyQualifiedName = contractType.AssemblyQualifiedName;
            this.ServicebusName = servicebusName;
            this.ServicebusIssuer = servicebusIssuer;
            this.ServicebusKey = servicebusKey;
            this.IsRestService = isRestService;
            this.IsSubOrganization = isSubOrganization;
        }

        /// <summary>
        /// The setter is private, so the organization can only be given through the full
        /// constructor.
        /// </summary>
        public MobiSolutions.Cloud.Api.MobiManagement.OrganizationInfo Organization { get; private set; }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Type ServiceType { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyQualifiedName { get; set; }

        public Type ServiceContractType { get; set; }
        public string ServiceContractAssemblyQualifiedName { get; set; }
        public string ServiceContractTypeName { get; set; }

        public string ServicebusName { get; set; }
        public string ServicebusIssuer { get; set; }
        public string ServicebusKey { get; set; }

        public bool IsRestService { get; set; }
        public bool IsSubOrganization { get; set; }

        /// <summary>
        /// Neither constructor sets this, so it stays null until a caller assigns it.
        /// </summary>
        public Uri PublicUrl { get; set; }
    }
}
