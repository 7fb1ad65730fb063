namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "99a1e0791fff89c44bf5a8d54faf05844c7680c2743ac7f5d6d408b9db3193ea";
    }
}
