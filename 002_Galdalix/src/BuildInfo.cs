namespace Galdalix
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the embedded payload.zip. It must change whenever the payload
        /// does.
        /// </summary>
        internal const string PayloadSha256 =
            "5a87109aa8f29219a368c8e01bba8fab69415f9dfbeacfad970c191bbed64512";
    }
}
