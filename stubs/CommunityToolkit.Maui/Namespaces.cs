// Stands in for CommunityToolkit.Maui's XAML namespace and for the namespaces ObnoZa imports but
// takes nothing from; a namespace only exists in C# while it holds a type.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui.Core.Extensions { internal static class NamespaceAnchor { } }
namespace CommunityToolkit.Maui.Layouts { internal static class NamespaceAnchor { } }
namespace CommunityToolkit.Maui.ApplicationModel { internal static class NamespaceAnchor { } }
