/*
 * Carries a folder and an optional agent id between two starts of the program as one
 * newline-joined string, and checks the folder before it is opened.
 */
namespace Sic.Core.Shell;

/// <summary>
/// A second <c>sicterm</c> start asking the running copy to open a folder in a tab: the folder the
/// second start would have opened in, and the agent profile of its button.
/// </summary>
public sealed record OpenRequest(string Folder, string? AgentId = null)
{
    /// <summary>The copy-data id a forwarded request travels under; the sender and the receiver must agree on it.</summary>
    public const int CopyDataId = 1;

    /// <summary>
    /// A null AgentId concatenates as nothing, so "C:\work\n" decodes back with AgentId null.
    /// </summary>
    public string Encode() => Folder + "\n" + AgentId;

    /// <summary>The request <see cref="Encode"/> wrote; null for an empty text or folder.</summary>
    public static OpenRequest? Decode(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        // Splits at the first newline only, and drops the folder's trailing carriage return.
        var lines = text.Split('\n', 2);
        var folder = lines[0].TrimEnd('\r');
        if (folder.Length == 0 || folder.Contains('\0'))
            return null;
        // Trailing NULs and carriage returns are trimmed from the agent, and an empty agent
        // becomes null.
        var agent = lines.Length > 1 ? lines[1].TrimEnd('\0', '\r') : "";
        return new OpenRequest(folder, agent.Length > 0 ? agent : null);
    }

    /// <summary>
    /// Why this request cannot open, or null if it can: a relative or missing path would otherwise land
    /// in whatever folder the running copy's shell happens to be sitting in, which is never what the
    /// second start worked out. <paramref name="exists"/> is a parameter so the check runs without a
    /// console host.
    /// </summary>
    public static string? Problem(string folder, Func<string, bool> exists)
    {
        // Rooted but relative paths such as C:work or \work fail here, and exists is called only
        // for fully qualified ones.
        if (!Path.IsPathFullyQualified(folder))
            return $"“{folder}” is not an absolute folder path.";
        return exists(folder) ? null : $"The folder “{folder}” does not exist.";
    }
}
