/*
 * Holds the identity built from a validated token: a ClaimsIdentity carrying the claims, plus
 * typed properties and a role list filled in by the authentication manager. Role checks look only
 * at the Roles list, not at role claims in ClaimsIdentity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;

namespace TELVANEX.Server
{
    public class CustomPrincipal : IPrincipal
    {
        public ClaimsIdentity ClaimsIdentity { get; private set; }
        /// <summary>
        /// The list is settable and is matched by exact, case-sensitive string equality in
        /// IsInRole.
        /// </summary>
        public IList<string> Roles { get; set; } = new List<string>();
        public CustomPrincipal(ClaimsIdentity identity)
        {
            ClaimsIdentity = identity;
        }
        /// <summary>
        /// Set only for MASTER or MASTERADMIN users, from the organization and partner ids sent
        /// with the request.
        /// </summary>
        public Guid? SelectedOrganizationId { get; set; } = null;
        public Guid? SelectedPartnerId { get; set; } = null;

        public IIdentity Identity
        {
            get { return ClaimsIdentity; }
        }
        public string OrganizationName { get; set; }
        public Guid? OrganizationId { get; set; }
        public string Email { get; set; }
        public string UserType { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string UserUserName { get; set; }
        public string PartyType { get; set; }
        public string PartnerName { get; set; }
        public Guid? PartnerId { get; set; }
        public bool Admin { get; set; } // indica si es administrador

        public string Department { get; set; }
        public string CertificateName { get; set; }

        public bool IsInRole(string role)
        {
            return Roles.Contains(role);
        }

        public bool IsMaster()
        {
            // True for either master role, so MASTERADMIN users also count as master.
            return IsInRole("MASTER") || IsMasterAdmin();
        }

        public bool IsMasterAdmin()
        {
            return IsInRole("MASTERADMIN");
        }

    }
}
