/*
 * Holds string constants for claim type names in tokens and for the party type and role values
 * those claims can carry.
 */
using System.Web;

namespace TELVANEX.Server
{
    public static class StandardClaimNames
    {
        /// <summary>
        /// ISSUER and USER_ID are the registered JWT claim names for issuer and subject.
        /// </summary>
        public const string ISSUER = "iss";
        public const string USER_ID = "sub";
        public const string USER_NAME = "name";
        public const string USER_USERNAME = "username";
        public const string EMAIL = "email";
        public const string PARTY_TYPE = "partytype";
        public const string PARTY_ID = "partyid";
        public const string PARTY_NAME = "partyname";
        public const string CLIENT_THUMB = "client_thumb";
        public const string EXPIRES_AT = "expires_at";
        public const string ROLE = "role";
        public const string ORGANIZATION = "organization";
        public const string SELECTED_ORGANIZATION = "selected_organization";
        public const string SELECTED_PARTNER = "selected_partner";

        /// <summary>
        /// These role strings are identical to the ROLE_ constants in StandardClaimValues, so
        /// comparing against either class gives the same result.
        /// </summary>
        public const string ROLE_ORGUSER = "ORGUSER";
        public const string ROLE_ORGADMIN = "ORGADMIN";
        public const string ROLE_PARTNER = "PARTNER";
        public const string ROLE_PARTNERADMIN = "PARTNERADMIN";
        public const string ROLE_MASTER = "MASTER";
        public const string ROLE_MASTERADMIN = "MASTERADMIN";
    }

    public static class StandardClaimValues
    {
        /// <summary>
        /// Party type values are lowercase while role values are uppercase; C# string equality is
        /// case-sensitive by default, so exact case matters when matching.
        /// </summary>
        public const string PARTY_TYPE_ORGANIZATION = "organization";
        public const string PARTY_TYPE_PARTNER = "partner";
        public const string PARTY_TYPE_MASTER = "master";

        public const string ROLE_ORGUSER = "ORGUSER";
        public const string ROLE_ORGADMIN = "ORGADMIN";
        public const string ROLE_PARTNER = "PARTNER";
        public const string ROLE_PARTNERADMIN = "PARTNERADMIN";
        public const string ROLE_MASTER = "MASTER";
        public const string ROLE_MASTERADMIN = "MASTERADMIN";
    }

}
