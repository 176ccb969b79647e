/*
 * Checks and makes OpenCode session IDs: ses_, then twelve lowercase hex digits from the
 * complemented millisecond time times 4096, masked to 48 bits, then 14 random characters from
 * Alphabet.
 */
using System.Text.RegularExpressions;

namespace Sic.Core.Agents;

public static class OpenCodeSessionIds
{
    const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    public static bool IsValid(string id) => Regex.IsMatch(id, @"\Ases_[0-9a-f]{12}[0-9A-Za-z]{14}\z");

    public static string New(DateTimeOffset now) => "ses_" +
        (~checked(now.ToUnixTimeMilliseconds() * 4096L) & 0xFFFF_FFFF_FFFFL).ToString("x12")
        + System.Security.Cryptography.RandomNumberGenerator.GetString(Alphabet, 14);
}
