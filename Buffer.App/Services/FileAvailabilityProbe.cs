/*
 * Checks on a worker thread whether each path names an existing file or directory, returning one
 * result per path in input order; paths that CanProbeLocal rejects get "unchecked", which Label
 * shows as not checked.
 */
using System.IO;

namespace Buffer.App.Services;

internal sealed record FileAvailability(string Path, string Status)
{
    public string Label => Status switch { "exists" => "Доступен", "missing" => "Отсутствует", _ => "Не проверено" };
}

internal static partial class FileAvailabilityProbe
{
    public static async Task<IReadOnlyList<FileAvailability>> CheckAsync(IReadOnlyList<string> paths, CancellationToken token = default)
        => await Task.Run(() =>
        {
            var result = new List<FileAvailability>(paths.Count);
            foreach (var path in paths)
            {
                // The token is checked before each path, so cancellation stops the loop between
                // probes rather than mid-probe.
                token.ThrowIfCancellationRequested();
                var status = CanProbeLocal(path)
                    ? (File.Exists(path) || Directory.Exists(path) ? "exists" : "missing")
                    : "unchecked";
                result.Add(new FileAvailability(path, status));
            }
            return result;
        }, token);
}
