namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "781485e77e7ff5c36ae15f62631e0be601f187c4283b84206375252664fe51b9";
    }
}
