/*
 * Holds only an enum of three values, with None as its default.
 */
namespace Sic.App;

using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation.Collections;

internal enum ExplorerMenuMode { None, Classic, Package }
