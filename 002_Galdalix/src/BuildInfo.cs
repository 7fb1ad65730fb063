namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "89dedeee844aaf9ed17845f80cf393f316bab9783bb0d24ea3eced221f3460c6";
    }
}
