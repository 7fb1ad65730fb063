/*
 * Lowercase hex SHA-256 that Setup.Extract compares with the digest of the embedded payload before
 * unpacking anything.
 */
namespace Galdalix
{
    internal static class BuildInfo
    {
        internal const string PayloadSha256 =
            "ad97e7a575598de6a9454f4e31eea13cf85ffcc72dfad795ca0e6f9f62e2719f";
    }
}
