/*
 * Checks a release server for a version newer than the running one, and limits how often that is
 * asked. LookAsync fetches JSON from the server plus a route path and checks the version and
 * download link. It returns a notice only when that release is newer by major, minor and build;
 * any error response, bad data or exception gives null. LastChecked keeps a one-line file in the
 * data directory: Record writes a round-trip timestamp, and Due reads it back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Outreach.Local.Core.Update;

public sealed record ReleaseNotice(Version Version, string DownloadUrl);

internal sealed record LatestResponse(string Version, string DownloadUrl);

/// <summary>
/// Asks the release server whether a newer version is out. Any failure reads as "nothing new".
/// </summary>
public static class UpdateCheck
{
    public const string ReleaseServer = "https://podium.syvalio.com";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The newer release, or null if there is none or it could not be found out.
    /// </summary>
    public static async Task<ReleaseNotice?> LookAsync(
        Version current,
        HttpClient client,
        string path,
        string? server = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            var url = (server ?? ReleaseServer).TrimEnd('/') + path;
            using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // 204 counts as a success status, so it is tested separately: it has no body to read
            // and means there is no release to offer.
            if (response.StatusCode == HttpStatusCode.NoContent || !response.IsSuccessStatusCode)
                return null;

            var latest = await response.Content
                .ReadFromJsonAsync<LatestResponse>(Json, cancellationToken)
                .ConfigureAwait(false);
            if (latest is null || string.IsNullOrWhiteSpace(latest.Version) || string.IsNullOrWhiteSpace(latest.DownloadUrl))
                return null;

            if (!Version.TryParse(latest.Version.Trim(), out var released))
                return null;

            // Only absolute http or https links pass, so a relative path or any other scheme
            // yields no notice.
            if (!Uri.TryCreate(latest.DownloadUrl.Trim(), UriKind.Absolute, out var download)
                || (download.Scheme != Uri.UriSchemeHttps && download.Scheme != Uri.UriSchemeHttp))
                return null;

            return IsNewer(released, current) ? new ReleaseNotice(released, download.ToString()) : null;
        }
        catch
        {
            // The bare catch also takes cancellation and timeouts, so a cancelled check returns
            // null instead of throwing.
            return null;
        }
    }

    static bool IsNewer(Version released, Version current) => Normalise(released) > Normalise(current);

    // Compares major, minor and build only; a missing build counts as 0.
    static Version Normalise(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));

    /// <summary>
    /// When the last check ran, so the server is asked at most once a day.
    /// </summary>
    public static class LastChecked
    {
        public const string FileName = "update-check.txt";

        public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

        public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

        public static bool Due(string dataDirectory, DateTimeOffset now)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

            try
            {
                var file = PathIn(dataDirectory);
                if (!File.Exists(file))
                    return true;

                // RoundtripKind reads the "O" text that Record writes, offset included. An
                // unparseable file counts as due.
                if (!DateTimeOffset.TryParse(
                        File.ReadAllText(file).Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out var last))
                    return true;

                // A time in the future means the clock moved; check rather than wait.
                return last > now || now - last >= Interval;
            }
            catch
            {
                return true;
            }
        }

        public static void Record(string dataDirectory, DateTimeOffset now)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

            try
            {
                // A failed write is swallowed, so Due keeps returning true and the server is asked
                // again on the next check.
                File.WriteAllText(PathIn(dataDirectory), now.ToString("O", CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }

    public static class Routes
    {
        public const string GarvoTix = "/api/garvotix/latest";
        public const string PodiumMobile = "/api/podium-mobile/latest";
    }
}
