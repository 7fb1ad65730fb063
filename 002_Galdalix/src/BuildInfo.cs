namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "5c9fa4b949ccf48d54772a5a33bdca9085ee37faec49fa6b88230d7e93131f77";
    }
}
