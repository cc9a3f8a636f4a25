namespace TELVANEX.Server
{
    public static class StringExtension
	{
        /// <summary>
        /// Classifies an account number by its first character: 1 to 6 gives "organization", 7
        /// gives "partner", 0 gives "master". A null or empty number, a non-digit first character,
        /// or 8 or 9 returns an empty string.
        /// </summary>
        public static string GetPartyType(this string accountNumber)
        {
            string partyType = string.Empty;
            int i = -1;
            if (accountNumber?.Length > 0)
            {
                // A failed parse sets i to 0, so it is set back to -1: a non-digit first
                // character gives an empty string, not the master branch.
                if (!int.TryParse(accountNumber[0].ToString(), out i)) i = -1;
            }
            if (i > 0)
            {
                if (i < 7)
                {
                    partyType = "organization";
                }
                else if (i == 7)
                {
                    partyType = "partner";
                }
            }
            else if (i == 0)
            {
                partyType = "master";
            }
            return partyType;
        }
    }
}
