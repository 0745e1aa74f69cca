using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace GrepoBot.Client.Updates;

/// <summary>
/// Umhüllt eine Update-Quelle und verlangt, dass der Release-Feed ein vollständiges Release
/// auflistet. Fehlt es, wird der Abruf wie ein fehlgeschlagener Check behandelt.
/// </summary>
public sealed class VerifiedUpdateSource : IUpdateSource
{
    private readonly IUpdateSource _source;

    public VerifiedUpdateSource(IUpdateSource source)
    {
        _source = source;
    }

    /// <summary>
    /// Baut die Quelle für einen Update-Feed im Netz (http/https) oder in einem lokalen Verzeichnis.
    /// </summary>
    public static VerifiedUpdateSource Create(string urlOrPath)
    {
        // Only absolute http or https URIs use the web source; any other string, including a
        // relative path, is treated as a local directory.
        if (Uri.TryCreate(urlOrPath, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return new VerifiedUpdateSource(new SimpleWebSource(uri));
        }

        return new VerifiedUpdateSource(new SimpleFileSource(new DirectoryInfo(urlOrPath)));
    }

    public static void EnsureListsFullRelease(VelopackAssetFeed? feed, string channel)
    {
        // A null feed or a null asset list counts as unlisted, so it throws as well.
        var isListed = feed?.Assets?.Any(asset => asset.Type == VelopackAssetType.Full) ?? false;

        if (!isListed)
        {
            throw new InvalidDataException($"The update feed of channel '{channel}' lists no full release.");
        }
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string appId,
        string channel,
        Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        var feed = await _source.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease);

        // Throwing makes the update check fail, so a feed without a full release is retried and
        // then locks the bot instead of reading as no update.
        EnsureListsFullRelease(feed, channel);

        return feed;
    }

    public Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int>? progress,
        CancellationToken cancelToken = default)
    {
        return _source.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }
}
