namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "9af702dbaac1d9d65f4dd89ce5e4860d7e67fd404f21d2d88cac091299540db3";
    }
}
