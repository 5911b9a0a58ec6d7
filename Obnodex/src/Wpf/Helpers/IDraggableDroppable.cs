namespace Obnodex.Wpf.Helpers.TreeViewDragAndDrop
{
    /// <summary>
    /// Marks a tree item that the user may drag onto another item of the same kind to reorder
    /// them.
    /// </summary>
    public interface IDraggableDroppable
    {
    }
}
