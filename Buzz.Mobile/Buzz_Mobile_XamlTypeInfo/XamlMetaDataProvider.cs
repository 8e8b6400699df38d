using Microsoft.UI.Xaml.Markup;

namespace Buzz.Mobile.Buzz_Mobile_XamlTypeInfo;

/// <summary>
/// The XAML type provider of the app. The app declares no XAML types of its own (its pages are C#),
/// so it knows no type and no namespace.
/// </summary>
internal sealed class XamlMetaDataProvider : IXamlMetadataProvider
{
    public IXamlType GetXamlType(Type type) => null!;

    public IXamlType GetXamlType(string fullName) => null!;

    public XmlnsDefinition[] GetXmlnsDefinitions() => [];
}
