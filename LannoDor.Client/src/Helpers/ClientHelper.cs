namespace LannoDor.Client.Helpers
{
    public static class ClientHelper
    {
        /// <summary>
        /// Builds the query string of a row-version sync call: each given bound is sent as upper-case
        /// hex (startRowVersion, currentRowVersion, endRowVersion); a null bound is left out, and with
        /// no bound at all the string is empty. A non-empty result starts with '?'.
        /// </summary>
        public static string GetSyncQueryString(byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var parts = new List<string>();
            if (startRowVersion != null)
                parts.Add("startRowVersion=" + Convert.ToHexString(startRowVersion));
            if (currentRowVersion != null)
                parts.Add("currentRowVersion=" + Convert.ToHexString(currentRowVersion));
            if (endRowVersion != null)
                parts.Add("endRowVersion=" + Convert.ToHexString(endRowVersion));
            return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
        }
    }
}
