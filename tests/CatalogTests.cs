/*
 * Exercises the catalog pipeline end to end. ObjectCatalogClient fetches bytes over a stubbed
 * HttpClient, and ObjectCatalog.Parse validates them into ObjectRule entries. CatalogUpdates.Plan
 * then compares those entries with the local rules, and CatalogUpdates.Apply merges the result
 * while recording fingerprints as receipts. Receipts passed back into Plan keep a forced change
 * from being proposed twice. Separate tests pin the parser's rejections and limits, and the
 * fallback rule a ViewerProfile builds when it has no rules of its own.
 */
using System.Net;
using System.Text;
using MalowaneJajca;
using Xunit;

namespace MalowaneJajca.Tests;

public class CatalogTests
{
    /// <summary>
    /// Smallest valid catalog: one entry with only an id and the force-remove flag, which Parse
    /// accepts and names after its id.
    /// </summary>
    private const string RemoveOnly = """{"schemaVersion":2,"objects":[{"id":"old-egg","forceremove":true}]}""";

    /// <summary>
    /// Answers only requests for ObjectCatalogClient.Endpoint with the given status and raw body;
    /// any other address gets 404, so the OK cases depend on the client requesting exactly that
    /// URI.
    /// </summary>
    private sealed class CatalogHandler(HttpStatusCode status, byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.RequestUri == new Uri(ObjectCatalogClient.Endpoint)
                ? new HttpResponseMessage(status) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Encodes the body as UTF-8, so each ASCII character is one byte when sizes are compared with
    /// ObjectCatalog.MaxBytes.
    /// </summary>
    private static ObjectCatalogClient Client(HttpStatusCode status, string body) =>
        new(new HttpClient(new CatalogHandler(status, Encoding.UTF8.GetBytes(body))));

    [Fact]
    public async Task AFetchedRemovalIsMergedIntoTheProfile()
    {
        using var client = Client(HttpStatusCode.OK, RemoveOnly);
        var remote = await client.FetchAsync();
        // The local rule has its own Id but points at the catalog entry through CatalogId, which
        // is how the removal finds it.
        var local = new List<ObjectRule> { new() { Id = "mine", CatalogId = "old-egg", DetectionRegex = "egg" } };

        // An empty receipt dictionary means no catalog entry has been applied before, so the
        // forced removal is not skipped.
        var result = CatalogUpdates.Apply(remote, local, new Dictionary<string, string>());

        Assert.Empty(result.Rules);
        Assert.Equal((0, 0, 1), (result.Added, result.Updated, result.Removed));
        // The receipt is keyed by the catalog id, not the local id, and stores the remote entry's
        // fingerprint so a later Plan can recognise it as done.
        Assert.Equal(CatalogUpdates.Fingerprint(remote[0]), result.Receipts["old-egg"]);
        // Apply builds a new rule list and leaves the caller's list unchanged.
        Assert.Single(local);
    }

    [Fact]
    public async Task FetchRefusesAnErrorStatusAndAnOversizedBody()
    {
        using var failing = Client(HttpStatusCode.InternalServerError, RemoveOnly);
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.FetchAsync());
        // One space beyond MaxBytes is enough to be refused, and this check raises
        // InvalidDataException rather than the HttpRequestException of the status failure above.
        using var large = Client(HttpStatusCode.OK, new string(' ', ObjectCatalog.MaxBytes + 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => large.FetchAsync());
    }

    [Fact]
    public void PlanAddsOnlyEntriesThatMatchNoLocalRule()
    {
        // Each local rule can be matched by an incoming entry in a different way: by Id, by
        // CatalogId, or by equal detection.
        var local = new[]
        {
            new ObjectRule { Id = "egg", DetectionRegex = "egg" },
            new ObjectRule { Id = "local-id", CatalogId = "candy", DetectionRegex = "candy" },
            new ObjectRule { Id = "pumpkin", DetectionText = " Pumpkin " }
        };
        // Only bone is new. egg matches by Id and candy by the local CatalogId, and without a
        // force flag their changed regexes are ignored. "EGG" equals the local "egg" regex and
        // "pumpkin" the local " Pumpkin " text once case and surrounding spaces are disregarded,
        // so those count as already present.
        var remote = new[]
        {
            new ObjectRule { Id = "egg", DetectionRegex = "changed" },
            new ObjectRule { Id = "candy", DetectionRegex = "changed too" },
            new ObjectRule { Id = "same-egg", DetectionRegex = "EGG" },
            new ObjectRule { Id = "same-pumpkin", DetectionText = "pumpkin" },
            new ObjectRule { Id = "bone", DetectionRegex = "bone" }
        };

        var change = Assert.Single(CatalogUpdates.Plan(remote, local));

        Assert.Equal((CatalogChangeKind.Add, "bone", null), (change.Kind, change.Incoming.Id, change.LocalId));
    }

    [Fact]
    public void PlanForceUpdatesOnceAndForceRemovesOnlyWhatMatchesById()
    {
        var local = new[]
        {
            new ObjectRule { Id = "local-id", CatalogId = "candy", DetectionRegex = "candy" },
            new ObjectRule { Id = "egg", DetectionRegex = "egg" }
        };
        // The forced update reaches the local rule through its CatalogId, so the resulting change
        // carries local-id, not candy.
        var update = new ObjectRule { Id = "candy", DetectionRegex = "candy v2", ForceUpdate = true, Revision = 2 };
        // This removal names old-egg, which no local rule has as Id or CatalogId; a matching
        // detection regex alone does not make it remove the local egg rule.
        var remove = new ObjectRule { Id = "old-egg", DetectionRegex = "egg", ForceRemove = true };

        var change = Assert.Single(CatalogUpdates.Plan(new[] { update, remove }, local));
        Assert.Equal((CatalogChangeKind.Update, "local-id"), (change.Kind, change.LocalId));

        // With the update's fingerprint already in receipts, Plan proposes nothing, so a forced
        // update is applied only once per fingerprint.
        var receipts = new Dictionary<string, string> { ["candy"] = CatalogUpdates.Fingerprint(update) };
        Assert.Empty(CatalogUpdates.Plan(new[] { update }, local, receipts));

        // A local rule without a CatalogId is matched for removal by its own Id.
        var removal = Assert.Single(CatalogUpdates.Plan(new[] { new ObjectRule { Id = "egg", ForceRemove = true } }, local));
        Assert.Equal((CatalogChangeKind.Remove, "egg"), (removal.Kind, removal.LocalId));
    }

    [Fact]
    public void ParseTakesAForceRemoveEntryWithOnlyItsId()
    {
        var rule = Assert.Single(ObjectCatalog.Parse(Encoding.UTF8.GetBytes(RemoveOnly)));

        Assert.Equal(("old-egg", "old-egg", true), (rule.Id, rule.Name, rule.ForceRemove));
    }

    /// <summary>
    /// Each case pairs a broken catalog with a fragment of the expected error message:
    /// schemaVersion 3, objects not an array, a missing or non-text name, a non-boolean
    /// forceremove, revision 0, an id starting with a hyphen, a non-hex colour, a repeated id, and
    /// a version 2 entry with detectionText but no detectionRegex.
    /// </summary>
    [Theory]
    [InlineData("""{"schemaVersion":3,"objects":[]}""", "schemaVersion")]
    [InlineData("""{"schemaVersion":1,"objects":{}}""", "tablicę objects")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"a","detectionText":"a","unmarkRegex":"","selectedColor":"#FFFFFF","unselectedColor":"#FFFFFF"}]}""", "Brak pola name")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"a","name":5}]}""", "Pole name musi być tekstem")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"a","forceremove":"yes"}]}""", "Flaga forceremove")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"a","forceremove":true,"revision":0}]}""", "revision")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"-a","forceremove":true}]}""", "identyfikator")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"a","name":"A","detectionText":"a","unmarkRegex":"","selectedColor":"red","unselectedColor":"#FFFFFF"}]}""", "kolor")]
    [InlineData("""{"schemaVersion":1,"objects":[{"id":"a","forceremove":true},{"id":"a","forceremove":true}]}""", "powtórzone ID")]
    [InlineData("""{"schemaVersion":2,"objects":[{"id":"a","name":"A","detectionText":"a","unmarkRegex":"","selectedColor":"#FFFFFF","unselectedColor":"#FFFFFF"}]}""", "wymagane detectionRegex")]
    public void ParseRefusesABrokenCatalog(string json, string message)
    {
        var ex = Assert.Throws<InvalidDataException>(() => ObjectCatalog.Parse(Encoding.UTF8.GetBytes(json)));

        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void ParseCapsTheCatalogAt256Objects()
    {
        // MaxObjects + 1 force-remove entries with distinct ids, so only the count can cause the
        // rejection.
        var entries = string.Join(",", Enumerable.Range(0, ObjectCatalog.MaxObjects + 1).Select(i => $"{{\"id\":\"e{i}\",\"forceremove\":true}}"));

        Assert.Throws<InvalidDataException>(() => ObjectCatalog.Parse(Encoding.UTF8.GetBytes($"{{\"schemaVersion\":1,\"objects\":[{entries}]}}")));
    }

    [Fact]
    public void AProfileWithoutRulesGetsTheLegacyRuleMatchingItsTextLiterally()
    {
        // No rules are set, so GetObjectRules falls back to a single legacy rule built from
        // SearchText and the two colour fields.
        var profile = new ViewerProfile { SearchText = " a.b+ ", ObjectColor = "#FF000001", MarkedColor = "#FF000002" };

        var rule = Assert.Single(profile.GetObjectRules());

        // ObjectColor becomes SelectedColor and MarkedColor becomes UnselectedColor.
        Assert.Equal((ObjectRule.LegacyId, "#FF000001", "#FF000002"), (rule.Id, rule.SelectedColor, rule.UnselectedColor));
        // The text is matched literally: "a.b+" matches itself, while "aXbb", which the unescaped
        // pattern would accept, does not match.
        Assert.Matches(rule.DetectionRegex, "found a.b+ {1, 2, 3}");
        Assert.DoesNotMatch(rule.DetectionRegex, "found aXbb {1, 2, 3}");
    }
}
