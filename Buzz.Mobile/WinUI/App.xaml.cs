/*
 * Defines the Windows application object that hosts the MAUI app and answers XAML type-metadata
 * queries. The constructor loads the App.xaml markup, and CreateMauiApp hands app construction to
 * MauiProgram. The metadata lookups forward to a single provider created on first use and held in
 * __appProvider.
 */
namespace Buzz.Mobile.WinUI;

[WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IApplicationOverrides")]
[WinRT.WinRTExposedTypeAttribute(typeof(WinRT.Buzz_MobileVtableClasses.Buzz_Mobile_WinUI_AppWinRTTypeDetails))]
public class App : MauiWinUIApplication, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
#pragma warning disable CS0169, CS0649
    /// <summary>
    /// Set before LoadComponent runs, so a repeated InitializeComponent call returns early instead
    /// of loading the markup twice.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
    private bool _contentLoaded;
#pragma warning restore CS0169, CS0649

	public App()
	{
		this.InitializeComponent();
	}

	/// <summary>
	/// Called by the MAUI WinUI base class; all app configuration comes from MauiProgram.
	/// </summary>
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Platforms/Windows/App.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }
        /// <summary>
        /// Creates the provider on first access and returns that same instance on every later
        /// access.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private global::Buzz.Mobile.Buzz_Mobile_XamlTypeInfo.XamlMetaDataProvider _AppProvider
{
    get
    {
        if (__appProvider == null)
        {
            __appProvider = new global::Buzz.Mobile.Buzz_Mobile_XamlTypeInfo.XamlMetaDataProvider();
        }
        return __appProvider;
    }
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
private global::Buzz.Mobile.Buzz_Mobile_XamlTypeInfo.XamlMetaDataProvider __appProvider;

/// <summary>
/// Type lookup by runtime Type, and the overloads below by full name and for xmlns definitions, all
/// answer from the same provider.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
{
    return _AppProvider.GetXamlType(type);
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
{
    return _AppProvider.GetXamlType(fullName);
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
{
    return _AppProvider.GetXmlnsDefinitions();
}

}
