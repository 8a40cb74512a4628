// Stands in for UraniumUI.Material's XAML namespace and for the UraniumUI namespaces ObnoZa imports but
// takes nothing from; a namespace only exists in C# while it holds a type.
[assembly: XmlnsDefinition("http://schemas.enisn-projects.io/dotnet/maui/uraniumui/material", "UraniumUI.Material.Controls")]

namespace UraniumUI.Dialogs { internal static class NamespaceAnchor { } }
namespace UraniumUI.Extensions { internal static class NamespaceAnchor { } }
