using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Flare;
using Flare.Credentials;
using Xunit;

public class RelayClientTests {
    /// <summary>
    /// A service request saves only three small files, which keeps the archive minimal.
    /// </summary>
    static SavedFlare Service() { DataTestHome.Ready(); return Evidence.SaveService("tray", "", "Need access", "ada@example.com", null); }
    static Dictionary<string, object> Receipt(SavedFlare flare, string state) {
        return new Dictionary<string, object> { { "id", flare.id }, { "state", state } };
    }

    [Fact]
    public void DeliveredReceiptConfirmsTheFlareAndRewritesTheSummary() {
        SavedFlare flare = Service();
        byte[] sent = null;
        var receipt = Receipt(flare, "delivered");
        receipt["deliveryConfirmed"] = true; receipt["haloTicketId"] = "1234"; receipt["ticketUrl"] = "https://desk.example.com/t/1234";
        // The receipt's email differs in case from the flare's, yet the requester name is still
        // taken.
        receipt["requester"] = new Dictionary<string, object> { { "email", "ADA@example.com" }, { "name", "Ada Lovelace" } };
        receipt["contactMobile"] = "+44 7700 900123";
        // The delegate stands in for the upload: it gets the zip bytes and returns the receipt.
        Assert.True(RelayClient.SendUsing(flare, null, payload => { sent = payload; return receipt; }));
        using (var zip = new ZipArchive(new MemoryStream(sent)))
            Assert.Equal(new[] { "report.html", "request.json", "summary.html" }, zip.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
        // Only a delivered, confirmed receipt lets the local copy be removed.
        Assert.True(flare.deliveryConfirmed && flare.IsSent && flare.CanRemoveLocalCopy);
        Assert.Equal("Ada Lovelace", flare.requesterName);
        Assert.Equal("Ticket #1234", flare.TicketReplySubject);
        // delivery.json keeps the ticket and mobile for later reads.
        var delivery = DataTestHome.Json(flare.folder, "delivery.json");
        Assert.Equal("1234", delivery["haloTicketId"]); Assert.Equal("+44 7700 900123", delivery["contactMobile"]);
        string summary = File.ReadAllText(Path.Combine(flare.folder, "summary.html"));
        Assert.Contains("Support ticket #1234 has been created. <a href='https://desk.example.com/t/1234'>View ticket</a>", summary);
        Assert.DoesNotContain("has not been sent", summary);
        // Confirmed flares never upload again.
        Assert.True(RelayClient.SendUsing(flare, null, payload => { throw new InvalidOperationException(); }));
    }

    [Fact]
    public void QueuedReceiptIsAcceptedButNotConfirmed() {
        SavedFlare flare = Service();
        // "queued" counts as sent but not confirmed. acceptance.json is written and the summary
        // still says pending.
        Assert.True(RelayClient.SendUsing(flare, null, payload => Receipt(flare, "queued")));
        Assert.True(flare.IsSent); Assert.False(flare.CanRemoveLocalCopy);
        Assert.True(File.Exists(Path.Combine(flare.folder, "acceptance.json")));
        Assert.Contains("has not been sent", File.ReadAllText(Path.Combine(flare.folder, "summary.html")));
    }

    [Theory]
    [InlineData("requester_not_found", "requester_not_found", "Email/user not found in Halo. Check your email and try again.")]
    [InlineData("computer_not_found", "computer_not_found", "Your email was found, but this computer could not be matched in Halo. Contact support.")]
    [InlineData("something_new", null, "Delivery could not be confirmed. Your report is kept on this PC; retry sending when connected.")]
    public void Rejection422MapsOnlyKnownCodes(string code, string expectedCode, string message) {
        SavedFlare flare = Service();
        // A 422 keeps only known error codes; anything else clears the code and gives the generic
        // retry message. The flare stays unsent either way.
        Assert.False(RelayClient.SendUsing(flare, null, payload => { throw new BrokerHttpError(422, new Dictionary<string, object> { { "errorCode", code } }); }));
        Assert.Equal(expectedCode, flare.deliveryErrorCode);
        Assert.Equal(message, flare.deliveryError);
        Assert.False(flare.IsSent);
    }

    /// <summary>
    /// Rows: 429 uses the given 30 seconds, 503 with no wait defaults to 60, and 99999 is capped at
    /// 3600.
    /// </summary>
    [Theory]
    [InlineData(429, 30, 30)]
    [InlineData(503, 0, 60)]
    [InlineData(503, 99999, 3600)]
    public void BusyRelayDefersTheRetryAndRemembersItInTheSidecar(int status, int retryAfter, int expected) {
        SavedFlare flare = Service();
        Assert.False(RelayClient.SendUsing(flare, null, payload => { throw new BrokerHttpError(status, null, retryAfter); }));
        Assert.Equal("capacity_deferred", flare.deliveryErrorCode);
        var sidecar = DataTestHome.Json(flare.folder, RelayClient.RetryFile);
        Assert.Equal(status, sidecar["status"]);
        // A fresh copy of the flare (as after a restart) reads the wait back from the sidecar.
        var reloaded = new SavedFlare { id = flare.id, folder = flare.folder };
        // The lower bound allows five seconds for time passing since the sidecar was written.
        Assert.InRange(RelayClient.RetryDelaySeconds(reloaded), expected - 5, expected);
        // While the wait lasts no upload is tried, and the send reports false.
        Assert.False(RelayClient.SendUsing(reloaded, null, payload => { throw new InvalidOperationException("must not upload"); }));
        // Once the wait is over the upload goes through and the sidecar is removed.
        reloaded.uploadRetryAtUtc = DateTime.UtcNow.AddSeconds(-1);
        Assert.True(RelayClient.SendUsing(reloaded, null, payload => Receipt(flare, "queued")));
        Assert.False(File.Exists(Path.Combine(flare.folder, RelayClient.RetryFile)));
    }

    [Fact]
    public void ForeignOrUnexpiredSidecarsAreHandledAsWritten() {
        SavedFlare flare = Service();
        string path = Path.Combine(flare.folder, RelayClient.RetryFile);
        // Ignored in turn: a sidecar naming another flare's id, and a 500 status. A 503 is
        // honoured.
        File.WriteAllText(path, "{\"id\":\"" + new string('0', 32) + "\",\"status\":429,\"notBeforeUtc\":\"" + DateTime.UtcNow.AddMinutes(5).ToString("o") + "\"}");
        Assert.Equal(0, RelayClient.RetryDelaySeconds(flare));
        File.WriteAllText(path, "{\"id\":\"" + flare.id + "\",\"status\":500,\"notBeforeUtc\":\"" + DateTime.UtcNow.AddMinutes(5).ToString("o") + "\"}");
        Assert.Equal(0, RelayClient.RetryDelaySeconds(flare));
        File.WriteAllText(path, "{\"id\":\"" + flare.id + "\",\"status\":503,\"notBeforeUtc\":\"" + DateTime.UtcNow.AddMinutes(5).ToString("o") + "\"}");
        Assert.InRange(RelayClient.RetryDelaySeconds(flare), 295, 300);
    }

    [Fact]
    public void ArchiveFallsBackWithoutReportDataOnlyWhenTheRequestDeclaresIt() {
        SavedFlare full = DataTestHome.Full(0);
        File.WriteAllBytes(Path.Combine(full.folder, "report-data.json"), new byte[200000]);
        long rest = Directory.GetFiles(full.folder).Where(f => !f.EndsWith("report-data.json")).Sum(f => new FileInfo(f).Length);
        // The last limit leaves only 1000 bytes above the other files, so the 200000-byte report
        // data cannot fit. It is dropped and request.json records why.
        byte[] archive = RelayClient.ArchiveWithLimits(full.folder, 24 << 20, rest + 1000);
        using (var zip = new ZipArchive(new MemoryStream(archive))) {
            Assert.DoesNotContain(zip.Entries, e => e.Name == "report-data.json");
            using (var reader = new StreamReader(zip.GetEntry("request.json").Open())) {
                var request = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                Assert.Equal("report-data-export-unavailable", request["reportDataExportError"]);
                Assert.False(request.ContainsKey("reportData"));
            }
        }
        SavedFlare service = Service();
        File.WriteAllBytes(Path.Combine(service.folder, "report-data.json"), new byte[200000]);
        // A service request declares no report data, so an oversized file throws instead of being
        // dropped.
        Assert.Throws<InvalidDataException>(() => RelayClient.ArchiveWithLimits(service.folder, 24 << 20, 100000));
        Directory.CreateDirectory(Path.Combine(service.folder, "sub"));
        // A subfolder in the flare folder makes Archive refuse.
        Assert.Throws<InvalidDataException>(() => RelayClient.Archive(service.folder));
    }
}
