namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "b6d39edf2c758d4929f37fce5a8133ab9c60e184fb849e44c30fa2141d9848aa";
    }
}
