/*
 * Builds a per-user data folder path, then runs the status-line routine over the standard streams.
 */
using Sic.Core.Limits;

var localAppData = System.Environment.GetFolderPath(
    System.Environment.SpecialFolder.LocalApplicationData);
var sicDataDir = System.IO.Path.Combine(localAppData, "SuperIntelligentChat");

// A top-level return sets the process exit code.
return ClaudeStatusLine.Run(
    args,
    System.Console.OpenStandardInput(),
    System.Console.OpenStandardOutput(),
    sicDataDir);
