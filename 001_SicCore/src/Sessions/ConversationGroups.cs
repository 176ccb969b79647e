/*
 * Builds the sectioned Conversations list. Arrange drops duplicate keys, puts each conversation in
 * a bucket (pinned, local day, folder root or agent), orders the conversations inside each bucket,
 * then orders the buckets. The grouping and sort words go through ConversationListing's
 * normalizers first. Folder grouping uses RootOf to map a working directory to the longest listed
 * root containing it, and Leaf to caption that root. Once any root is listed, directories under
 * none of them fall into a single Scratch section.
 */
using Sic.Core.Agents;
using Sic.Core.State;

namespace Sic.Core.Sessions;

/// <summary>
/// One labelled bucket of the Conversations list, in display order.
/// <paramref name="Folder"/> is the bucket's root path when grouped by folder — null for the date, agent and pinned groups,
/// <c>""</c> for Scratch.
/// </summary>
public sealed record ConversationSection(ConversationGroup Group, string Key, string Label, IReadOnlyList<Conversation> Conversations, string? Folder = null)
{
    /// <summary>When this group's newest conversation was updated; <see cref="DateTimeOffset.MinValue"/> for an empty group.</summary>
    public DateTimeOffset Newest => Conversations.Count == 0 ? DateTimeOffset.MinValue : Conversations.Max(conversation => conversation.UpdatedAt);

    /// <summary>An empty Pinned section, used as the header of the pinned group.</summary>
    public static readonly ConversationSection PinnedHeader = new(ConversationGroup.Pinned, "pinned", "Pinned", []);
}

/// <summary>The remembered words for how the list groups and orders conversations.</summary>
public static class ConversationListing
{
    /// <summary>The remembered grouping words.</summary>
    public const string ByDate = "date", ByFolder = "folder", ByAgent = "agent";

    /// <summary>The remembered ordering words: <c>recent</c> newest first, <c>name</c> alphabetical by title.</summary>
    public const string Newest = "recent", ByName = "name";

    /// <summary>
    /// A remembered grouping word; <c>day</c> and <c>time</c> mean <see cref="ByDate"/>, anything unrecognised means <see cref="ByFolder"/>.
    /// </summary>
    public static string NormalizeGrouping(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        ByDate or "day" or "time" => ByDate,
        ByAgent => ByAgent,
        _ => ByFolder,
    };

    /// <summary>A remembered ordering word; <c>name</c>, <c>title</c> or <c>alphabetical</c> mean <see cref="ByName"/>, anything else <see cref="Newest"/>.</summary>
    public static string NormalizeSort(string? word) => word?.Trim().ToLowerInvariant() is ByName or "title" or "alphabetical" ? ByName : Newest;

    /// <summary>The grouping words the Conversations menu offers, in menu order.</summary>
    public static IReadOnlyList<string> Groupings { get; } = [ByDate, ByFolder, ByAgent];

    /// <summary>The ordering words the menu offers, in menu order.</summary>
    public static IReadOnlyList<string> Sorts { get; } = [Newest, ByName];
}

/// <summary>
/// Arranges the conversation list into its sections — Pinned, then by day (Today, Yesterday, Earlier), by folder
/// or by agent — and names a working directory's root and leaf.
/// </summary>
public static class ConversationGroups
{
    /// <summary>The caption of a folder group whose directory is unknown.</summary>
    public const string UnknownFolderLabel = "Folder unknown";

    /// <summary>
    /// Splits the conversations into sections. Pinned conversations always go to Pinned, the rest by day, by the
    /// listed root their working directory falls under (those under no listed root go to Scratch), or by agent.
    /// Sections are ordered Pinned first, Scratch last; within a section conversations are ordered newest first or
    /// by title, unless <paramref name="ranked"/> keeps the order they came in.
    /// </summary>
    public static IReadOnlyList<ConversationSection> Arrange(IEnumerable<Conversation> conversations, IReadOnlySet<string> pinned, DateTimeOffset now, TimeZoneInfo zone, string grouping = ConversationListing.ByDate, string sort = ConversationListing.Newest, Func<Conversation, string>? folderOf = null, IReadOnlyCollection<string>? roots = null, Func<string, string>? agentName = null, bool ranked = false)
    {
        // After normalizing, the switch below only sees date, folder or agent, so an unrecognised
        // word gives folder grouping even though the parameter defaults to date.
        grouping = ConversationListing.NormalizeGrouping(grouping);
        var byName = ConversationListing.NormalizeSort(sort) == ConversationListing.ByName;
        // Today is taken in the given zone, and Days converts each update the same way, so day
        // buckets follow that zone's calendar.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        folderOf ??= conversation => conversation.WorkingDirectory;
        agentName ??= id => id;

        // The listed roots, normalized once so the grouping below compares them cheaply.
        var listed = (roots ?? []).Select(PinnedFolders.Normalize).Where(root => root.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // DistinctBy keeps the first conversation for each key. The pinned arm is tested before
        // the grouping word, so a pinned conversation lands in Pinned under every grouping.
        // Sections rank Pinned 0, any whose Folder is null or non-empty 1, and Folder "" 2. That
        // last rank is Scratch, or Folder unknown when no roots are listed. Ties go to the group
        // enum's order, then the root's place among listed roots, then label (by name) or newest
        // update, then key.
        return conversations
            .DistinctBy(conversation => conversation.Key)
            .GroupBy(conversation => grouping switch
            {
                _ when pinned.Contains(conversation.Key) => (ConversationGroup.Pinned, "pinned", "Pinned", (string?)null),
                ConversationListing.ByFolder => FolderBucket(RootOf(folderOf(conversation), listed)),
                ConversationListing.ByAgent => (ConversationGroup.Agent, "agent:" + conversation.AgentId, agentName(conversation.AgentId), (string?)null),
                _ => Days(conversation.UpdatedAt),
            })
            .Select(group => new ConversationSection(group.Key.Item1, group.Key.Item2, group.Key.Item3, Ranked(group).ToList(), group.Key.Item4))
            .ToList()
            .OrderBy(section => section.Group switch // Pinned on top, Scratch at the bottom
            {
                ConversationGroup.Pinned => 0,
                _ when section.Folder is null or { Length: > 0 } => 1,
                _ => 2,
            })
            .ThenBy(section => section.Group)
            .ThenBy(section => Math.Max(0, Listed(section.Folder))) // listed roots in the order they were given
            .ThenBy(section => byName ? section.Label : "", StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(section => byName ? DateTimeOffset.MinValue : section.Newest)
            .ThenBy(section => section.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Gives -1 for a null, empty or unlisted folder, which the sort clamps to 0; with roots A
        // then B, A's section comes first. FolderBucket uses it as well. With roots listed, any
        // root not among them becomes the one Scratch section. With none listed, each directory is
        // its own section captioned by Leaf, and an empty one is Folder unknown.
        int Listed(string? folder) => string.IsNullOrEmpty(folder) ? -1 : listed.FindIndex(root => string.Equals(root, folder, StringComparison.OrdinalIgnoreCase));
        (ConversationGroup, string, string, string?) Days(DateTimeOffset at)
        {
            // An update late on the previous local evening is Yesterday even when it is only
            // minutes old.
            var date = TimeZoneInfo.ConvertTime(at, zone).Date;
            // A date later than today also counts as Today because the test is >=; two or more
            // days back is Earlier.
            return date >= today ? (ConversationGroup.Today, "today", "Today", null)
                 : date == today.AddDays(-1) ? (ConversationGroup.Yesterday, "yesterday", "Yesterday", null)
                 : (ConversationGroup.Earlier, "earlier", "Earlier", null);
        }
        (ConversationGroup, string, string, string?) FolderBucket(string root) => listed.Count > 0 && Listed(root) < 0 // under none of the listed roots
            ? (ConversationGroup.Folder, "folder:", Workspaces.ScratchName, "")
            : (ConversationGroup.Folder, "folder:" + root, root.Length == 0 ? UnknownFolderLabel : Leaf(root), root);

        // With ranked set, the incoming order stands. Otherwise conversations sort by title or by
        // newest update, and an ordinal key comparison breaks ties so the result is repeatable.
        IEnumerable<Conversation> Ranked(IEnumerable<Conversation> items) => ranked
            ? items
            : byName ? items.OrderBy(conversation => conversation.Title, StringComparer.OrdinalIgnoreCase).ThenBy(conversation => conversation.Key, StringComparer.Ordinal)
            : items.OrderByDescending(conversation => conversation.UpdatedAt).ThenBy(conversation => conversation.Key, StringComparer.Ordinal);
    }

    /// <summary>
    /// The longest of the <paramref name="roots"/> a working directory falls under, so a nested project gets its own
    /// group; the directory itself when it falls under none, and <c>""</c> when it is empty.
    /// </summary>
    public static string RootOf(string folder, IEnumerable<string> roots)
    {
        // An empty result comes back as "", which FolderBucket turns into Scratch or Folder
        // unknown.
        var path = PinnedFolders.Normalize(folder);
        if (path.Length == 0)
        {
            return "";
        }

        // best starts as the directory itself, so a folder under no root forms its own group. The
        // strict > keeps the earlier of two equally long roots. With roots C:\src and C:\src\app,
        // C:\src\app\lib gives C:\src\app.
        var best = path;
        var length = -1;
        foreach (var root in roots)
        {
            var candidate = PinnedFolders.Normalize(root);
            if (candidate.Length > 0 && candidate.Length > length && FolderMarks.IsUnder(candidate, path))
            {
                best = candidate;
                length = candidate.Length;
            }
        }

        return best;
    }

    /// <summary>
    /// The part of <paramref name="folder"/> below its <paramref name="root"/>, or <c>""</c> when the folder is not
    /// strictly under it.
    /// </summary>
    public static string Under(string folder, string root)
    {
        // Only the folder is normalized. The slice skips the root plus one separator, so
        // C:\src\app\lib under C:\src gives app\lib; a folder no longer than the root gives "".
        var path = PinnedFolders.Normalize(folder);
        return root.Length > 0 && path.Length > root.Length && FolderMarks.IsUnder(root, path)
            ? path[(root.Length + 1)..]
            : "";
    }

    /// <summary>A directory's last part, used to caption folder groups; the whole path when it has none, as for a drive.</summary>
    public static string Leaf(string path)
    {
        // Trimming first means C:\src\app\ still yields app.
        var trimmed = path.TrimEnd('\\', '/');
        var separator = trimmed.LastIndexOfAny(['\\', '/']);
        var leaf = separator < 0 ? trimmed : trimmed[(separator + 1)..];
        // C:\ trims to C:, has no separator and ends with a colon, so the whole C:\ comes back. A
        // bare / trims to empty and also comes back whole.
        return leaf.Length == 0 || leaf.EndsWith(':') ? path : leaf;
    }
}
