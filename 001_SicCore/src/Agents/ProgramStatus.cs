/*
 * Turns a colon-separated list of key=value tokens into a ProgramStatus, or null when the body is
 * rejected. Tokens lacking '=', with a key that is not 1 to 16 lowercase ASCII letters, or with a
 * value holding a character outside the allowed set are skipped silently. An unknown state, a
 * malformed id or an over-long app rejects the whole body. A later token for the same key replaces
 * an earlier one, and kind and progress survive only for the states they apply to.
 */
using System.Globalization;

namespace Sic.Core.Agents;

/// <summary>A program's self-reported status, parsed from an OSC 9;5;...</summary>
public sealed record ProgramStatus(
    ProgramState State,
    string? Id = null,
    string? Kind = null,
    int? Progress = null,
    string? App = null)
{
    public const int BodyLimit = 4096;
    public const int KeyLimit = 16;
    public const int AppLimit = 32;
    public const int IdLimit = 128;
    public const int IdSegmentLimit = 32;
    public const int IdDepthLimit = 8;
    public const string Query = "?";

    /// <summary>Parses the token list after the 9;5 prefix; null when rejected.</summary>
    /// <remarks>
    /// A non-empty message body carrying at least one state token, separated
    /// by colons. Unknown keys are tolerated, and an unknown state value
    /// rejects the whole body: the protocol cannot interpret a state it does
    /// not know, so the body carries no usable information.
    /// </remarks>
    public static ProgramStatus? Parse(string body)
    {
        // The lone "?" is the query form, not a status, so it is rejected just like an empty body
        // or one over 4096 characters.
        if (body.Length == 0 || body.Length > BodyLimit || body == Query)
        {
            return null;
        }
        ProgramState? state = null;
        string? id = null;
        string? kind = null;
        string? app = null;
        int? progress = null;
        foreach (var token in body.Split(':'))
        {
            var separator = token.IndexOf('=');
            if (separator < 0) continue;
            var key = token[..separator].Trim();
            // Only the first '=' splits the token, so "app=a=b" yields the value "a=b", which
            // passes because '=' is a value character.
            var value = token[(separator + 1)..].Trim();
            if (key.Length == 0 || key.Length > KeyLimit || !key.All(c => c is >= 'a' and <= 'z'))
            {
                continue;
            }
            // A bad value skips the token instead of rejecting the body: "state=wo rking" is
            // ignored, while "state=sleeping" rejects.
            if (!value.All(IsValueChar))
            {
                continue;
            }
            switch (key)
            {
                case "state":
                    state = value switch
                    {
                        "idle" => ProgramState.Idle,
                        "working" => ProgramState.Working,
                        "done" => ProgramState.Done,
                        "blocked" => ProgramState.Blocked,
                        "error" => ProgramState.Error,
                        "clear" => ProgramState.Clear,
                        _ => null
                    };
                    // an unresolvable state rejects the whole body
                    if (state is null) return null;
                    break;
                case "id":
                    if (!IsId(value)) return null;
                    // An empty id clears any id set by an earlier token.
                    id = value.Length == 0 ? null : value;
                    break;
                // meaningful when state=blocked, ignored otherwise
                case "kind":
                    kind = value is "permission" or "question" or "auth" ? value : null;
                    break;
                case "progress":
                    // NumberStyles.None allows digits only, so "42" gives 42, while "-1", "+5",
                    // "150" or an overflowing number give null.
                    progress = int.TryParse(
                        value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                        && number <= 100 ? number : null;
                    break;
                case "app":
                    if (value.Length > AppLimit) return null;
                    app = value.Length == 0 ? null : value;
                    break;
            }
        }
        // no state-bearing token at all is not a valid message
        if (state is not ProgramState resolved) return null;
        return new ProgramStatus(
            resolved,
            id,
            resolved == ProgramState.Blocked ? kind : null,
            resolved is ProgramState.Working or ProgramState.Blocked ? progress : null,
            app);
    }

    private static bool IsValueChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '/' or '+' or '=' or ',';

    /// <summary>An id is empty or a slug path of nonempty segments.</summary>
    private static bool IsId(string id) =>
        id.Length <= IdLimit
        && (id.Length == 0
            || (id.Split('/').Length <= IdDepthLimit
                && id.Split('/').All(segment => segment.Length is > 0 and <= IdSegmentLimit)));
}
