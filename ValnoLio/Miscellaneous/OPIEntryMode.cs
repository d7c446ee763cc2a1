namespace ValnoLio.Miscellaneous
{
    /// <summary>
    /// Turns what the terminal reports about a card payment into the codes a POS OPI interface
    /// takes: a two-digit issuer id and a two-digit entry mode.
    /// </summary>
    public static class OPIEntryMode
    {
        /// <summary>
        /// A numeric issuer id is written with at least two digits ("3" gives "03"); other text is
        /// passed on trimmed.
        /// </summary>
        public static string ConvertToOPIIssuer(string issuerId)
        {
            return int.TryParse(issuerId, out int id) ? id.ToString("00") : issuerId.Trim();
        }

        /// <summary>
        /// The entry mode follows the first letter of the terminal's capture code: C chip, L
        /// contactless, S magnetic stripe, K keyed; anything else is "09", the code the POS clients
        /// send when no card was read. The cardholder verification does not change the mode.
        /// </summary>
        public static string GetOPIEntryMode(string tcc, string cvm)
        {
            switch (string.IsNullOrEmpty(tcc) ? ' ' : char.ToUpperInvariant(tcc[0]))
            {
                case 'C':
                    return "05";
                case 'L':
                    return "07";
                case 'S':
                    return "02";
                case 'K':
                    return "01";
                default:
                    return "09";
            }
        }
    }
}
