/*
 * Carries the dragged and target models of a card drop; the gallery card skips self-drops and
 * drops onto the first item.
 */
using ObnoZa.Model.DataModel;

namespace ObnoZa.Components;

public class DesignReorderEventArgs : EventArgs
{
    public ObnoZaImageModel DraggedItem { get; }
    public ObnoZaImageModel TargetItem { get; }

    public DesignReorderEventArgs(ObnoZaImageModel draggedItem, ObnoZaImageModel targetItem)
    {
        DraggedItem = draggedItem;
        TargetItem = targetItem;
    }
}
