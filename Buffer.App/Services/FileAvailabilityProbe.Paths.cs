using System.IO;

namespace Buffer.App.Services;

internal static partial class FileAvailabilityProbe
{
    /// <summary>
    /// Only a fully qualified local path is checked. Network shares (\\server\share), device paths
    /// (\\.\, \\?\) and relative paths stay unchecked, so a probe never waits on the network.
    /// </summary>
    public static bool CanProbeLocal(string path) =>
        Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal);
}
