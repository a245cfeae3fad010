/*
 * Tests TelemetryClient with a fake HttpMessageHandler that records each posted batch and replies
 * with a chosen status. A TestRegistry folder holds the on-disk queue and the install state. Tests
 * track events, flush them, and check what the server got and what is still pending. They also
 * check a new client opened over the same queue file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObvoRio.Updates;
using Xunit;

namespace Lantanix.Prompter.Tests.Updates;

public class TelemetryClientTests
{
    private sealed class Server : HttpMessageHandler
    {
        public HttpStatusCode Status = HttpStatusCode.OK;
        public readonly List<JObject> Batches = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Batches.Add(JObject.Parse(await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(Status);
        }
    }

    /// <summary>
    /// Requests go to the Handler instead of the network. The queue file sits in the registry
    /// folder, so a second client can reopen it.
    /// </summary>
    private static TelemetryClient Client(TestRegistry registry, Server server, Func<bool>? enabled = null) => new(new TelemetryOptions
    {
        Endpoint = new Uri("http://127.0.0.1:1/v1/events"),
        Product = "prompter",
        Version = "1.1.0",
        InstallId = "install-a",
        Locale = () => "uk-UA",
        Enabled = enabled ?? (() => true),
        QueuePath = Path.Combine(registry.Dir, "telemetry.json"),
        Handler = server
    });

    /// <summary>
    /// A 200 or a 400 clears both queued events, while a 500 or a 429 keeps them for a later flush.
    /// In every case exactly one batch is sent, and the pending count survives reopening the queue
    /// file.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, 0)]
    [InlineData(HttpStatusCode.BadRequest, 0)]
    [InlineData(HttpStatusCode.InternalServerError, 2)]
    [InlineData((HttpStatusCode)429, 2)]
    public async Task FlushAsync_dequeues_a_batch_once_the_server_answered_it(HttpStatusCode status, int left)
    {
        using var registry = new TestRegistry();
        var server = new Server { Status = status };
        using (var client = Client(registry, server))
        {
            client.Track("update_available", "1.2.0");
            client.Track("update_prompt", "1.2.0");
            await client.FlushAsync();
            Assert.Equal(left, client.Pending);
        }

        var batch = Assert.Single(server.Batches);
        // The locale callback returns uk-UA, and only the language part, uk, is sent.
        Assert.Equal("uk", (string?)batch["locale"]);
        Assert.Equal(new[] { "update_available", "update_prompt" }, batch["events"]!.Select(e => (string?)e["type"]));
        using var reopened = Client(registry, new Server());
        Assert.Equal(left, reopened.Pending);
    }

    [Fact]
    public async Task FlushAsync_without_consent_drops_the_queue_unsent()
    {
        using var registry = new TestRegistry();
        var server = new Server();
        var consent = true;
        using var client = Client(registry, server, () => consent);
        client.Track("heartbeat");

        // Consent is withdrawn before the flush. That drops both events, including the one queued
        // while consent was on, and nothing is posted.
        consent = false;
        client.Track("update_prompt");
        await client.FlushAsync();

        Assert.Equal(0, client.Pending);
        Assert.Empty(server.Batches);
    }

    [Theory]
    [InlineData("1.1.0", "install_ok", null)]
    [InlineData("1.0.0", "install_failed", "version_unchanged")]
    public async Task TrackPendingInstall_resolves_the_marker_once(string installed, string type, string? code)
    {
        using var registry = new TestRegistry();
        var server = new Server();
        using var client = Client(registry, server);
        // The marker records that 1.1.0 was being installed. In the first case the reported
        // version matches it, which gives install_ok. In the second, 1.0.0 gives install_failed
        // with the given code.
        registry.State.Update(s => s.PendingInstall = "1.1.0");

        // Two calls produce a single event. The first call clears PendingInstall, so the second
        // finds nothing left to report.
        client.TrackPendingInstall(registry.State, installed, "version_unchanged");
        client.TrackPendingInstall(registry.State, installed, "version_unchanged");
        await client.FlushAsync();

        var e = Assert.Single(Assert.Single(server.Batches)["events"]!);
        Assert.Equal(type, (string?)e["type"]);
        Assert.Equal("1.1.0", (string?)e["target"]);
        Assert.Equal(code, (string?)e["code"]);
        Assert.Null(registry.State.Load().PendingInstall);
    }
}
