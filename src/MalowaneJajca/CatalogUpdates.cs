/*
 * Merges a remote rule catalog into a local rule list. Plan works on copies and matches each
 * remote rule to a local rule by Id, by CatalogId or by equal detection, yielding Add, Update and
 * Remove changes. Apply replays those changes, tags stored rules with their catalog Id, records
 * receipts and compiles the result.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MalowaneJajca;

/// <summary>
/// LocalId is the Id of the local rule to replace or remove; it is null for an Add.
/// </summary>
public sealed record CatalogChange(CatalogChangeKind Kind, ObjectRule Incoming, string? LocalId);

public sealed record CatalogUpdateResult(List<ObjectRule> Rules,
    Dictionary<string, string> Receipts,
    int Added,
    int Updated,
    int Removed);

public static class CatalogUpdates
{
    /// <summary>
    /// Hashes a JSON serialization of the listed fields as uppercase hex; DetectionText is not
    /// included, so changing only that field leaves the fingerprint unchanged.
    /// </summary>
    public static string Fingerprint(ObjectRule rule) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        rule.Id,
        rule.Name,
        rule.DetectionRegex,
        rule.UnmarkRegex,
        rule.SelectedColor,
        rule.UnselectedColor,
        rule.ForceUpdate,
        rule.ForceRemove,
        rule.Revision
    })));

    /// <summary>
    /// True when first has a non-blank regex that equals second's, ignoring case, or when both
    /// texts are non-blank and equal after trimming, ignoring case.
    /// </summary>
    private static bool SameDetection(ObjectRule first, ObjectRule second) =>
        (!string.IsNullOrWhiteSpace(first.DetectionRegex) && string.Equals(first.DetectionRegex, second.DetectionRegex, StringComparison.OrdinalIgnoreCase))
        || (!string.IsNullOrWhiteSpace(first.DetectionText)
            && !string.IsNullOrWhiteSpace(second.DetectionText)
            && string.Equals(first.DetectionText.Trim(), second.DetectionText.Trim(), StringComparison.OrdinalIgnoreCase));

    public static List<CatalogChange> Plan(IEnumerable<ObjectRule> remote, IEnumerable<ObjectRule> local, IReadOnlyDictionary<string, string>? receipts = null)
    {
        var result = local.Select(r => r.Copy()).ToList();
        var changes = new List<CatalogChange>();

        foreach (var incoming in remote)
        {
            // Matching on CatalogId finds rules that Apply stored under a local Id, and result
            // also holds rules added earlier in this pass.
            var existing = result.FirstOrDefault(r => r.Id == incoming.Id || r.CatalogId == incoming.Id);
            if (existing is null && !incoming.ForceRemove)
            {
                // A rule with the same detection counts as existing,
                // so no duplicate detector is added.
                existing = result.FirstOrDefault(r => SameDetection(incoming, r));
            }

            if (incoming.ForceRemove)
            {
                // Every rule matched by Id or CatalogId is removed, while a rule matched only by
                // detection stays.
                foreach (var old in result.Where(r => r.Id == incoming.Id || r.CatalogId == incoming.Id).ToList())
                {
                    changes.Add(new CatalogChange(CatalogChangeKind.Remove, incoming.Copy(), old.Id));
                    result.Remove(old);
                }
                continue;
            }

            if (existing is null)
            {
                changes.Add(new CatalogChange(CatalogChangeKind.Add, incoming.Copy(), null));
                result.Add(incoming.Copy());
            }
            else if (incoming.ForceUpdate)
            {
                // A one-shot update must not trigger on every restart.
                if (receipts is null
                    || !receipts.TryGetValue(incoming.Id, out var receipt)
                    || receipt != Fingerprint(incoming))
                {
                    // Without ForceUpdate, an existing rule is left untouched; with it, the update
                    // is skipped only when the stored receipt equals the current fingerprint, so a
                    // new Revision triggers it again.
                    changes.Add(new CatalogChange(CatalogChangeKind.Update, incoming.Copy(), existing.Id));
                    result.Remove(existing);
                    var replacement = incoming.Copy();
                    // The replacement keeps the local Id, so later lookups in this pass find it.
                    replacement.Id = existing.Id;
                    result.Add(replacement);
                }
            }
        }

        return changes;
    }

    public static CatalogUpdateResult Apply(IEnumerable<ObjectRule> remote, IEnumerable<ObjectRule> local, IReadOnlyDictionary<string, string>? receipts = null)
    {
        var result = local.Select(r => r.Copy()).ToList();
        var nextReceipts = receipts?.ToDictionary(p => p.Key, p => p.Value) ?? [];
        var added = 0; var updated = 0; var removed = 0;

        foreach (var change in Plan(remote, result, receipts))
        {
            if (change.Kind == CatalogChangeKind.Remove)
            {
                result.RemoveAll(r => r.Id == change.LocalId);
                removed++;
            }
            else
            {
                var copy = change.Incoming.Copy();
                // CatalogId lets the next Plan match this rule by its remote Id, and clearing the
                // flags keeps one-shot commands out of stored rules.
                copy.CatalogId = change.Incoming.Id;
                copy.ForceUpdate = false;
                copy.ForceRemove = false;
                if (change.Kind == CatalogChangeKind.Update)
                {
                    copy.Id = change.LocalId!;
                    result[result.FindIndex(r => r.Id == change.LocalId)] = copy;
                    updated++;
                }
                else
                {
                    result.Add(copy);
                    added++;
                }
            }
            // Each applied change, removals included, stores its receipt under the remote Id.
            nextReceipts[change.Incoming.Id] = Fingerprint(change.Incoming);
        }

        ObjectRuleEngine.Compile(result);
        return new CatalogUpdateResult(result, nextReceipts, added, updated, removed);
    }
}
