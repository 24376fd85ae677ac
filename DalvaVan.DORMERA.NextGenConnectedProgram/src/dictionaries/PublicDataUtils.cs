namespace DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.dictionaries
{
    /// <summary>
    /// Turns public data values, as the card holds them, into the text the card data model keeps.
    /// </summary>
    public static class PublicDataUtils
    {
        public static string RemoveCommas(string value)
        {
            return value?.Replace(",", "");
        }

        /// <summary>
        /// M and F become Male and Female; any other code is kept as it is.
        /// </summary>
        public static string GetSex(string code)
        {
            switch (code)
            {
                case "M": return "Male";
                case "F": return "Female";
                default: return code;
            }
        }
    }
}
