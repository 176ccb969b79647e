using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace Sic.App;

/// <summary>
/// Describes a right-click in the terminal and the state used to build its menu.
/// </summary>
internal sealed record TerminalContextMenuRequest(
  double X,
  double Y,
  bool HasSelection,
  bool MouseReporting = false,
  bool ProgramCopied = false);
