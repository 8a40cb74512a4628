// Declared in namespace ObnoZa (not ObnoZa.Lib) so that pages under ObnoZa.* find it before
// Microsoft.Maui.Controls.ToolbarItem of their global usings.
namespace ObnoZa;

/// <summary>
/// One item of the device's top toolbar: Id 0 Wi-Fi, 1 temperature, 2 clock; Side 0 left, 1 right.
/// </summary>
public sealed record ToolbarItem(int Id, bool Enabled, int Side);
