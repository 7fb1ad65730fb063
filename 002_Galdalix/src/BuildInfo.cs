namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "8fbe1ef6a8978a2bccfa43c31c20555d9e69133a79e82118244d6dd2c04d60e7";
    }
}
