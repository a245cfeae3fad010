/*
 * Provides an in-memory update registry for tests. It creates a P-256 key pair, signs feed and
 * policy documents into JSON envelopes, and stores them in Files keyed by full URL. The same
 * object is the client's downloader, so every request is answered from Files or fails with an
 * HttpRequestException. Client builds an UpdateClient wired to this downloader, to a state file in
 * a temp directory and to a clock the test controls. Publish must run before a check can succeed,
 * and Dispose frees the key and deletes the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ObvoRio.Updates;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Lantanix.Prompter.Tests.Updates;

/// <summary>
/// A registry signed with a test key pair made here (never a production key),
/// served through the test's IFileDownloader, and an installed copy stood in
/// by Velopack's TestVelopackLocator.
/// </summary>
internal sealed class TestRegistry : IFileDownloader, IDisposable
{
    /// <summary>
    /// No request leaves the process: DownloadBytes looks URLs up in Files, and each served
    /// document's URL is this prefix plus a file name.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:1/prompter/win/";
    public const string KeyId = "test-key";
    public static readonly DateTimeOffset Issued = new(2026, 2, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each registry has its own key, and Client gives the client only this key's public half.
    /// </summary>
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>
    /// Each instance gets its own temp directory for the state file and the locator's packages
    /// folder, and Dispose removes it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("obvorio-").FullName;
    /// <summary>
    /// The client reads time only through this field via its Clock delegate, so tests move it
    /// forward to fake elapsed time; it starts one day after Issued.
    /// </summary>
    public DateTimeOffset Now = Issued.AddDays(1);
    /// <summary>
    /// Each access builds a new store over the same file path instead of caching one instance.
    /// </summary>
    public UpdateStateStore State => new(Path.Combine(Dir, "update-state.json"));

    public static TrustedKeys KeysOf(ECDsa key, string keyId = KeyId)
    {
        // Passing false exports only the public point, whose X and Y coordinates are packed as
        // SPKI bytes and stored base64 encoded under keyId.
        var q = key.ExportParameters(false).Q;
        return TrustedKeys.FromBase64(new KeyValuePair<string, string>(keyId, Convert.ToBase64String(EcdsaP256.BuildSpki(q.X!, q.Y!))));
    }

    /// <summary>
    /// The signature covers the message SignedEnvelope.SignedMessage builds from product, channel,
    /// kind and payload, not the payload alone, so tests can make envelopes that differ only in
    /// channel or kind.
    /// </summary>
    public static byte[] Envelope(ECDsa key, string keyId, string channel, string kind, byte[] payload)
        => Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new SignedEnvelope
        {
            KeyId = keyId,
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(key.SignData(
                SignedEnvelope.SignedMessage("prompter", channel, kind, payload), HashAlgorithmName.SHA256))
        }));

    /// <summary>
    /// Emits one Full asset per version, for example Feed("1.1.0") lists prompter-1.1.0-full.nupkg;
    /// SHA1 and Size are the same fixed values for every asset.
    /// </summary>
    public static string Feed(params string[] versions) => "{\"Assets\":[" + string.Join(",", versions.Select(v =>
        $"{{\"PackageId\":\"prompter\",\"Version\":\"{v}\",\"Type\":\"Full\",\"FileName\":\"prompter-{v}-full.nupkg\",\"SHA1\":\"00\",\"Size\":1}}")) + "]}";

    /// <summary>Signs and serves a feed and a policy.</summary>
    public void Publish(string feedJson, string? policyJson = null)
    {
        // Both documents are signed for channel win with the registry key, and calling Publish
        // again overwrites the earlier ones.
        Files[BaseUrl + SignedWebSource.FeedFileName] = Envelope(Key, KeyId, "win", "feed", Encoding.UTF8.GetBytes(feedJson));
        // Without a policy argument, a minimal policy holding only issued_at set to Issued is
        // served.
        Files[BaseUrl + SignedWebSource.PolicyFileName] = Envelope(Key, KeyId, "win", "policy",
            Encoding.UTF8.GetBytes(policyJson ?? $"{{\"issued_at\":\"{Issued:O}\"}}"));
    }

    /// <summary>
    /// Every dependency points back into this registry: downloads come from Files, state from Dir,
    /// time from Now, and the Velopack locator reports the installed version as installed.
    /// </summary>
    public UpdateClient Client(string installed = "1.0.0", string installId = "install-a") => new(new UpdateClientOptions
    {
        BaseUrl = BaseUrl,
        Product = "prompter",
        Channel = "win",
        Keys = KeysOf(Key),
        InstallId = installId,
        State = State,
        CurrentVersion = SemanticVersion.Parse(installed),
        Downloader = this,
        ManagerFactory = (source, options) => new UpdateManager(source, options,
            new TestVelopackLocator("prompter", installed, Path.Combine(Dir, "packages"))),
        Clock = () => Now
    });

    /// <summary>
    /// An unknown URL faults the returned task rather than throwing at once, so the error shows up
    /// where the caller awaits.
    /// </summary>
    public Task<byte[]> DownloadBytes(string url, IDictionary<string, string> headers, double timeout)
        => Files.TryGetValue(url, out var bytes) ? Task.FromResult(bytes)
            : Task.FromException<byte[]>(new HttpRequestException("404 " + url));

    public async Task<string> DownloadString(string url, IDictionary<string, string> headers, double timeout)
        => Encoding.UTF8.GetString(await DownloadBytes(url, headers, timeout));

    /// <summary>
    /// Progress is never reported, and the cancel token reaches only the file write.
    /// </summary>
    public async Task DownloadFile(string url, string targetFile, Action<int> progress,
        IDictionary<string, string> headers, double timeout, CancellationToken cancelToken)
        => await File.WriteAllBytesAsync(targetFile, await DownloadBytes(url, headers, timeout), cancelToken);

    public void Dispose()
    {
        Key.Dispose();
        // An IOException while deleting is swallowed so cleanup never fails a test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
