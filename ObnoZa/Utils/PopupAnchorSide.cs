/*
 * Names the two sides, left or right, to which a popup can anchor.
 */
namespace ObnoZa.Utils;

public enum PopupAnchorSide
{
    Left,
    Right
}
