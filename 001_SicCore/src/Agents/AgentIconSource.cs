namespace Sic.Core.Agents;

/// <summary>
/// An agent's icon file and the background plate a transparent icon is shown on.
/// </summary>
/// <param name="Path">The icon file.</param>
/// <param name="Plate">The plate behind the icon, or <c>null</c> for none.</param>
public sealed record AgentIconSource (
   string  Path,
   string? Plate = null);
