/*
 * Reads caller headers from an HTTP header collection: the organization and partner ids parsed
 * into Guids, the bearer token from Authorization, and the raw Application and DeviceId values.
 * Each method expects a non-null collection.
 */
using System;
using System.Net;

namespace TELVANEX.Server
{
    public static class WebHeaderCollectionExtension
    {
        /// <summary>
        /// Returns null for a missing, empty or malformed header, and for Guid.Empty, because a
        /// failed TryParse leaves Guid.Empty. GetPartnerId follows the same rule.
        /// </summary>
        public static Guid? GetOrganizationId(this WebHeaderCollection messageHeaders)
        {
            Guid? result = null;
            var organizationId = messageHeaders.Get("OrganizationId");
            if (!string.IsNullOrEmpty(organizationId))
            {
                Guid.TryParse(organizationId, out Guid _organizationId);
                if (_organizationId != Guid.Empty)
                {
                    result = _organizationId;
                }
            }

            return result;
        }

        public static Guid? GetPartnerId(this WebHeaderCollection messageHeaders)
        {
            Guid? result = null;
            var partnerId = messageHeaders.Get("PartnerId");
            if (!string.IsNullOrEmpty(partnerId))
            {
                Guid.TryParse(partnerId, out Guid _partnerId);
                if (_partnerId != Guid.Empty)
                {
                    result = _partnerId;
                }
            }

            return result;
        }

        /// <summary>
        /// Strips a case-sensitive "Bearer " prefix, so "Bearer abc123" gives "abc123". Other
        /// schemes and a lowercase "bearer" pass through unchanged, and a missing header gives
        /// null.
        /// </summary>
        public static string GetAuthorization(this WebHeaderCollection messageHeaders)
        {
            var result = messageHeaders.Get("Authorization");
            if (result != null && result.StartsWith("Bearer "))
            {
                result = result.Substring("Bearer ".Length);
            }
            return result;
        }

        public static string GetApplication(this WebHeaderCollection messageHeaders)
        {
            return messageHeaders.Get("Application");
        }

        public static string GetDeviceId(this WebHeaderCollection messageHeaders)
        {
            return messageHeaders.Get("DeviceId");
        }
    }
}
