/*
 * Names the provider identifiers that mark the ChatGPT subscription and stores its last usage
 * reading as chatgpt.json in the limits folder, using the shared deserialiser and writer.
 */
namespace Sic.Core.Limits;

using System.IO;

/// <summary>
/// The ChatGPT subscription's usage windows.
/// </summary>
/// <remarks>
/// ChatGPT is the one limits source that is not a hook payload: the agent
/// measures it itself from the same local credentials it serves the model
/// with. The reading is kept in this file and read back from it, so
/// everything here is about where the file lives.
/// </remarks>
public static class ChatGptPlan
{
    /// <summary>
    /// Hermes's provider name for this subscription.
    /// </summary>
    public const string HermesProvider = "openai-codex";
    /// <summary>
    /// OpenCode's provider name for it.
    /// </summary>
    public const string OpenCodeProvider = "openai";
    public const string ReadingFile = "chatgpt.json";

    /// <summary>
    /// Hermes's configured <c>model.provider</c>, or null when none is set.
    /// </summary>
    public static string? HermesConfiguredProvider(string hermesHome) =>
        HermesContext.ConfigValue(hermesHome, "provider");

    /// <summary>
    /// The last reading written to <paramref name="dataDirectory"/>'s
    /// limits folder, or null when there is none or it cannot be read.
    /// </summary>
    public static LimitReading? Read(string dataDirectory)
    {
        try
        {
            // A missing file raises FileNotFoundException, which is an IOException, so it yields
            // null. Errors thrown by Deserialize are not caught here.
            return UsageLimits.Deserialize(
                File.ReadAllText(Path.Combine(ClaudeStatusLine.LimitsFolder(dataDirectory), ReadingFile)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Write(string dataDirectory, LimitReading reading) =>
        ClaudeStatusLine.WriteReading(dataDirectory, ReadingFile, reading);
}
