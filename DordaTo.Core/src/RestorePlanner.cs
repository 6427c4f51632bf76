namespace DordaTo.Core;

/// <summary>What restoring a backup would write: the accounts to keep after
/// the restore, and what happened to each account along the way.</summary>
/// <param name="Removed">Replace mode only: accounts restored away entirely
/// (they don't appear in the backup, so they're being removed). Always 0 in
/// Merge mode - merges never delete anything.</param>
public sealed record RestorePlan(
    RestoreMode Mode,
    List<VaultAccount> ToWrite,
    int Added,
    int Updated,
    int Unchanged,
    int Removed);

public static class RestorePlanner
{
    /// <summary>
    /// Work out what restoring <paramref name="incoming"/> would do to
    /// <paramref name="current"/>, without touching either. Accounts are
    /// matched by ID; an incoming account with an unknown ID is added.
    /// </summary>
    public static RestorePlan Plan(IReadOnlyCollection<VaultAccount> current,
        IReadOnlyCollection<VaultAccount> incoming, RestoreMode mode)
    {
        // Throws on duplicate IDs in current; incoming duplicates are fine here and are each
        // counted.
        var byId = current.ToDictionary(a => a.Id);

        int added = 0, updated = 0, unchanged = 0;
        var toWrite = new List<VaultAccount>();
        foreach (var inc in incoming)
        {
            if (!byId.TryGetValue(inc.Id, out var cur))
            {
                added++;
                // Clones keep the plan from sharing objects with the incoming list.
                toWrite.Add(inc.Clone());
                continue;
            }

            // Replace takes the backup's copy whenever its timestamp differs
            // from the current one, older or newer. Merge only takes copies
            // that are newer than what the vault holds.
            bool take = mode == RestoreMode.Replace
                ? inc.Updated != cur.Updated
                : inc.Updated > cur.Updated;
            if (take)
            {
                updated++;
                toWrite.Add(inc.Clone());
            }
            else
            {
                unchanged++;
                // Replace is a copy of the backup, so an account that didn't
                // change is still part of it. Merge leaves it out: rewriting
                // it buys nothing.
                if (mode == RestoreMode.Replace)
                    toWrite.Add(inc.Clone());
            }
        }

        int removed = 0;
        if (mode == RestoreMode.Replace)
        {
            var incomingIds = incoming.Select(i => i.Id).ToHashSet();
            // Counted only; these accounts are simply absent from ToWrite.
            removed = current.Count(a => !incomingIds.Contains(a.Id));
        }

        return new RestorePlan(mode, toWrite, added, updated, unchanged, removed);
    }
}
