/*
 * Each test writes webhook settings into a private data folder and builds IntegrationService from
 * them. Events then go to a listener that records every body and signature header. The listener
 * loop starts in the constructor and runs in the background. It answers each request with the
 * status that _status picks for the request's position in the queue. The tests check the recorded
 * requests and the service's EventSent and EventFailed events. Dispose closes the listener, which
 * ends the loop, and then deletes the data folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

/// <summary>
/// The webhook as App builds it: IntegrationService over JsonSettingsService (LANTANIX_PROMPTER_DATA
/// pointed at a temporary folder), posting to a loopback HttpListener.
/// </summary>
[Collection(AppDataCollection.Name)]
public class IntegrationServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID for each test instance keeps each run's settings file apart from every other run.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "lantanix-webhook-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _listener = new();
    /// <summary>
    /// The listener loop fills this queue and the test thread reads it, so it has to be a
    /// concurrent queue. The signature is null when the request has no such header.
    /// </summary>
    private readonly ConcurrentQueue<(string Body, string? Signature)> _requests = new();
    private readonly string _url;

    /// <summary>HTTP status for the n-th request (1-based).</summary>
    private Func<int, int> _status = _ => 200;

    public IntegrationServiceTests()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is stopped at once so that
        // HttpListener can take that port under the /hook/ prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/hook/";
        probe.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws, and returning ends the
            // loop quietly.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            _requests.Enqueue((await reader.ReadToEndAsync(), context.Request.Headers["X-Webhook-Signature"]));
            // The count is read after the enqueue, so the first request sees 1. With n => n == 1 ?
            // 500 : 200, the first answer is 500 and every later one is 200.
            context.Response.StatusCode = _status(_requests.Count);
            context.Response.Close();
        }
    }

    private IntegrationService CreateService(Action<WebhookSettings> configure)
    {
        // The data-folder variable is process-wide. Everything that reads it here runs inside the
        // try, and the finally puts the previous value back.
        var previous = Environment.GetEnvironmentVariable(AppPaths.DataFolderVariable);
        Environment.SetEnvironmentVariable(AppPaths.DataFolderVariable, _data);
        try
        {
            var settingsService = new JsonSettingsService();
            var settings = settingsService.Load();
            var webhook = settings.Integration.Webhook;
            webhook.IsEnabled = true;
            webhook.Url = _url;
            webhook.SecretKey = "test-secret";
            // A preview length of 5 cuts "Hello wide world" down to the "Hello..." that the first
            // theory case expects.
            webhook.TextPreviewLength = 5;
            webhook.RetryOnFailure = false;
            // By default only PrompterStarted is enabled. The configure callback can change any of
            // these values before the settings are saved.
            webhook.EnabledEvents = new HashSet<IntegrationEventType> { IntegrationEventType.PrompterStarted };
            configure(webhook);
            settingsService.Save(settings);
            return new IntegrationService(settingsService, new TcpServerService());
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppPaths.DataFolderVariable, previous);
        }
    }

    /// <summary>
    /// The three cases cover the settings combinations. Block text without full text sends only the
    /// cut preview. Full text sends the whole text and no preview. With neither setting, both
    /// fields are null.
    /// </summary>
    [Theory]
    [InlineData(true, false, null, "Hello...")]
    [InlineData(true, true, "Hello wide world", null)]
    [InlineData(false, false, null, null)]
    public async Task EnabledEvent_IsPostedSignedWithTheBlockTextTheSettingsAllow(
        bool includeBlockText, bool includeFullText, string? text, string? preview)
    {
        using var service = CreateService(w => { w.IncludeBlockText = includeBlockText; w.IncludeFullText = includeFullText; });
        int sent = 0;
        service.EventSent += (_, e) => sent = e.ResponseCode;

        // The caller's TextPreview is not what gets sent; the expected preview is cut from Text.
        // The wordCount of 3 comes from the three words of "Hello wide world".
        await service.SendPrompterStartedAsync(new PrompterState { SpeedMs = 1200, IsRunning = true },
            new BlockInfo { Text = "Hello wide world", TextPreview = "from the caller" });

        Assert.Equal(200, sent);
        var (body, signature) = Assert.Single(_requests);
        // The expected signature is "sha256=" followed by the lowercase hex HMAC-SHA256 of the
        // exact body bytes, keyed with the secret.
        var expected = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("test-secret"), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        Assert.Equal(expected, signature);

        var json = JObject.Parse(body);
        Assert.Equal("prompter.started", (string?)json["event"]);
        Assert.Equal(1200, (int)json["prompter"]!["speedMs"]!);
        Assert.Equal(text, (string?)json["block"]!["text"]);
        Assert.Equal(preview, (string?)json["block"]!["textPreview"]);
        Assert.Equal(3, (int)json["block"]!["wordCount"]!);
    }

    /// <summary>
    /// The cases cover both gates. One turns the whole webhook off. The other leaves it on but
    /// enables only PrompterPaused, so neither the started nor the stopped event passes.
    /// </summary>
    [Theory]
    [InlineData(false, IntegrationEventType.PrompterStarted)]
    [InlineData(true, IntegrationEventType.PrompterPaused)]
    public async Task DisabledWebhookOrEventType_SendsNothing(bool enabled, IntegrationEventType enabledEvent)
    {
        using var service = CreateService(w =>
        {
            w.IsEnabled = enabled;
            w.EnabledEvents = new HashSet<IntegrationEventType> { enabledEvent };
        });
        int attempts = 0;
        service.EventSent += (_, _) => attempts++;
        service.EventFailed += (_, _) => attempts++;

        await service.SendPrompterStartedAsync(new PrompterState(), new BlockInfo { Text = "text" });
        await service.SendPrompterStoppedAsync(new PrompterState());

        Assert.Equal(0, attempts);
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task ServerError_IsRetried()
    {
        // The first request gets 500 and the retry gets 200.
        _status = n => n == 1 ? 500 : 200;
        using var service = CreateService(w => { w.RetryOnFailure = true; w.MaxRetries = 3; });
        var failedAttempts = new List<int>();
        int sent = 0;
        service.EventFailed += (_, e) => failedAttempts.Add(e.AttemptNumber);
        service.EventSent += (_, e) => sent = e.ResponseCode;

        await service.SendPrompterStartedAsync(new PrompterState(), new BlockInfo { Text = "retry" });

        // The service reports one failure with attempt number 1 and then a success, for two
        // requests in all. It stops well before MaxRetries 3 is reached.
        Assert.Equal(new[] { 1 }, failedAttempts);
        Assert.Equal(200, sent);
        Assert.Equal(2, _requests.Count);
    }

    [Fact]
    public async Task ReloadSettings_AfterARequest_DoesNotThrow()
    {
        using var service = CreateService(w => w.TimeoutMs = 5000);
        await service.SendPrompterStartedAsync(new PrompterState(), new BlockInfo { Text = "one" });

        // The test checks only that reloading after a finished request does not throw and does not
        // cause another post.
        service.ReloadSettings();

        Assert.Single(_requests);
    }

    [Fact]
    public void EndSession_SendsSessionEnded_BeforeTheServiceIsDisposed()
    {
        // There is no using statement here because the order matters: EndSession, then Dispose.
        // The assertion expects session.ended to have reached the listener by the time Dispose
        // returns.
        var service = CreateService(w => w.EnabledEvents = new HashSet<IntegrationEventType> { IntegrationEventType.SessionEnded });
        service.StartSession();

        service.EndSession();
        service.Dispose();

        Assert.Equal("session.ended", (string?)JObject.Parse(Assert.Single(_requests).Body)["event"]);
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync in ServeAsync throw, which stops
        // the loop.
        _listener.Close();
        if (Directory.Exists(_data))
            Directory.Delete(_data, recursive: true);
    }
}
