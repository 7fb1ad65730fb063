namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "f6cc7769eff8198b8344817b2b5c514346352e5d95a886281fadf95dc948161c";
    }
}
