namespace Sic.App;

/// <summary>Lifecycle of a pane.</summary>
internal enum PaneStatus { Idle, Starting, Running, Exited, Failed }
