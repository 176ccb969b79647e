/*
 * The WinUI application object. It carries the control library's resources (AccentButtonStyle and
 * the rest that Theme looks up), answers XAML type lookups through the control library's provider
 * because the app builds its views in code, and creates and shows the main window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Sic.App;

internal sealed class SicApplication : Application, IXamlMetadataProvider
{
    private readonly StartupOptions _options;
    private readonly XamlControlsXamlMetaDataProvider _types = new();
    private MainWindow? _window;

    internal SicApplication(StartupOptions options) => _options = options;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        _options.Trace("window-create");
        _window = new MainWindow(_options);
        _window.Activate();
    }

    public IXamlType GetXamlType(Type type) => _types.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _types.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _types.GetXmlnsDefinitions();
}
