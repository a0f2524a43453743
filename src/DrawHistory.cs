/*
 * Keeps undo and redo history of the drawing items as deep-cloned snapshots. Callers call
 * Checkpoint before changing the live list, and Undo and Redo swap the live list with a saved
 * snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AddOns;
public sealed class DrawHistory
{
    private List<IxsaZo.DrawItem> items = new();
    private readonly List<List<IxsaZo.DrawItem>> undoStack = new(), redoStack = new();
    public List<IxsaZo.DrawItem> GetItems() => items;
    private void SetItems(List<IxsaZo.DrawItem> value) => items = value;
    public void Checkpoint()
    {
        undoStack.Add(GetItems().Select(item=>item.Clone()).ToList());
        // Caps history at 40 snapshots; the 41st Checkpoint drops the oldest.
        if(undoStack.Count>40)undoStack.RemoveAt(0);
        redoStack.Clear();
    }
    public void Undo()
    {
        if(undoStack.Count==0)return;
        // The live list itself, not a copy, goes to the redo stack; the restored snapshot becomes
        // the new live list.
        redoStack.Add(GetItems());
        SetItems(undoStack[^1]);
        undoStack.RemoveAt(undoStack.Count-1);
    }
    public void Redo()
    {
        if(redoStack.Count==0)return;
        undoStack.Add(GetItems());
        SetItems(redoStack[^1]);
        redoStack.RemoveAt(redoStack.Count-1);
    }
    public void ReplaceItems(List<IxsaZo.DrawItem> newItems)
    {
        SetItems(newItems);
        undoStack.Clear();
        redoStack.Clear();
    }
}
