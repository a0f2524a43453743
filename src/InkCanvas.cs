/*
 * Turns mouse, stylus and touch input into drawing items on a full-size overlay surface: it
 * creates strokes and shapes, selects, moves, rotates, resizes, erases and deletes items, and
 * hands rubber-band regions to the controller for capture or OCR. A gesture runs from
 * BeginPointerInteraction through UpdatePointerInteraction to EndPointerInteractionAsync, and the
 * fields in between hold its state. Every edit records a Document checkpoint first so that Undo
 * and Redo can restore it. Items are painted in list order, so the last item in the list is on
 * top, and every hit test searches from the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Resources;
using IxsaZo;

namespace AddOns;

/// <summary>
/// Items are kept in Document; this element renders them itself in OnRender, and the controller
/// supplies the current tool and settings.
/// </summary>
public sealed class InkCanvas : FrameworkElement
{
    private readonly OverlayController controller;
    private readonly TextOverlayWindow textOverlay;

    public DrawHistory Document { get; } = new();

    public string PaperStyle { get; set; } = StringTable.GetString31();

    public bool GuidesShown { get; set; } = true;

    /// <summary>
    /// Strokes in progress for multi-touch, one per touch device Id, kept apart from the single
    /// mouse or stylus stroke in `current`.
    /// </summary>
    private readonly Dictionary<int, DrawItem> touching = new();

    /// <summary>Objects selected together by rubber-band when more than one item matched</summary>
    private readonly List<DrawItem> selected = new();

    /// <summary>
    /// Position of each grouped item at the moment the press landed inside the group's bounds; a
    /// group drag adds the pointer offset to these, so moves never accumulate rounding.
    /// </summary>
    private readonly Dictionary<DrawItem, Point> dragStarts = new();
    /// <summary>
    /// `current` is the mouse or stylus item being drawn, which is not yet in Document;
    /// `movingOriginal` is a clone of the single selected item taken at press time and serves as
    /// the baseline for move, rotate and resize.
    /// </summary>
    private DrawItem? current, selectedItem, movingOriginal;
    /// <summary>
    /// Press position of the current gesture; every drag delta and the IsUnderPointer hit test
    /// measure from here, not from the live pointer.
    /// </summary>
    private Point down;
    /// <summary>
    /// True from the press until the release or a reset; UpdatePointerInteraction and
    /// EndPointerInteractionAsync do nothing while it is false.
    /// </summary>
    private bool drawing;
    /// <summary>
    /// Rubber-band rectangle, present only while a Select, Capture or OCR drag is in progress.
    /// </summary>
    private Rect? selection;
    /// <summary>
    /// Item found under the press with a drawing tool; if the pointer never moves more than 5 px,
    /// the release selects this item instead of committing a stroke.
    /// </summary>
    private DrawItem? highlighted;
    /// <summary>
    /// `moved` turns true once the pointer is more than 5 px from the press. `checkpointTaken`
    /// limits each gesture to a single undo checkpoint however many move events arrive.
    /// </summary>
    private bool moved, checkpointTaken;
    /// <summary>
    /// Tells which part of the selected item the drag holds: the body, the rotation knob, or the
    /// resize corner. Each gesture resets it to the body value.
    /// </summary>
    private string handle = StringTable.GetString113();
    private ContextMenu? menu;

    public DrawItem? SelectedItem
    {
        get => selectedItem;
        private set => selectedItem = value;
    }

    /// <summary>True while platform context menu is visible.</summary>
    internal bool IsMenuOpen => menu?.IsOpen ?? false;

    /// <summary>
    /// Six tools create new items; every other tool selects, erases, places stamps or marks
    /// regions.
    /// </summary>
    private bool IsDrawingTool()
    {
        Tool t = controller.GetTool();
        return t is Tool.Pen or Tool.Highlighter or Tool.Line or Tool.Arrow or Tool.Rectangle or Tool.Ellipse;
    }

    /// <summary>
    /// Selection visuals and handles apply only while guides are shown and a drawing, Select or
    /// Mouse tool is active.
    /// </summary>
    private bool AllowsObjectSelection()
    {
        return GuidesShown &&
            (IsDrawingTool() ||
            controller.GetTool() is Tool.Select or Tool.Mouse);
    }

    /// <summary>
    /// Little right-top context button for the currently selected object, so
    /// touch users do not have to discover a right-click menu.
    /// </summary>
    internal Rect SelectionHandleRect
    {
        get
        {
            // No button appears for a single locked item or when nothing is selected, but any
            // group of two or more items gets one.
            if (!AllowsObjectSelection() || selected.Count <= 1 && (selectedItem == null || selectedItem.Locked)) return Rect.Empty;
            var bounds = selected.Count > 1 ? SelectionBounds() : ShapeRenderer.GetBounds(selectedItem!);
            if (bounds.IsEmpty) return Rect.Empty;
            // The 24×24 button sits 8 px right of the bounds and 28 px above their top, clamped
            // inside the element with a 2 px margin. For example, bounds with Right 100 and Top 50
            // give (108, 22); on a 200 px wide element a Right of 190 is clamped to X 174.
            return new Rect(Math.Clamp(bounds.Right + 8, 2, Math.Max(2, ActualWidth - 26)),
                Math.Clamp(bounds.Top - 28, 2, Math.Max(2, ActualHeight - 26)), 24, 24);
        }
    }

    /// <summary>
    /// Returns null when the press is outside any existing group and hits no item; OnMouseDown then
    /// clears the selection and switches to the Mouse tool.
    /// </summary>
    internal ContextMenu? ShowContextMenu(Point p)
    {
        ResetTransientState();
        controller.PrimaryCanvas = textOverlay;
        // A right-click inside the bounds of a multi-item selection keeps the group. Any other
        // right-click selects the topmost item within 8 px, searching from the end of the list,
        // and discards the group.
        if (!(selected.Count > 1 && SelectionBounds().Contains(p)))
        {
            var item = Document.GetItems().LastOrDefault(i => ShapeRenderer.HitTest(i, p, 8));
            if (item == null) return null;
            ClearSelection();
            selectedItem = item;
        }

        menu = new ContextMenu
        {
            Style = (Style)FindResource(StringTable.GetString107()),
            PlacementTarget = this,
            Placement = PlacementMode.RelativePoint,
            HorizontalOffset = p.X,
            VerticalOffset = p.Y
        };
        // The delete label includes the item count when a group is selected, and otherwise uses
        // the single-item text.
        Button deleteButton = UiFactory.CreateButton(
            selected.Count > 1
                ? StringTable.GetString109() + selected.Count.ToString() + StringTable.GetString110()
                : StringTable.GetString108(),
            () =>
            {
                menu!.IsOpen = false;
                DeleteSelected();
            },
            StringTable.GetString111());
        // The delete entry is disabled only for a single locked item, which matches the checks in
        // DeleteSelected.
        deleteButton.IsEnabled = selected.Count > 1 || (selectedItem != null && !selectedItem.Locked);
        deleteButton.Foreground = ShapeRenderer.CreateBrush(StringTable.GetString5());
        menu.Items.Add(new MenuItem
        {
            Style = (Style)FindResource(StringTable.GetString112()),
            Header = deleteButton,
            StaysOpenOnClick = true,
            Focusable = false,
            Padding = new Thickness(0)
        });
        // A single item can also be locked or unlocked and moved to the front or the back.
        if (selected.Count <= 1)
            foreach ((string text, Action run) in new (string, Action)[] { (selectedItem!.Locked ? StringTable.GetString685() : StringTable.GetString686(), ToggleLock), (StringTable.GetString687(), () => ChangeZOrder(true)), (StringTable.GetString688(), () => ChangeZOrder(false)) })
                menu.Items.Add(new MenuItem { Style = (Style)FindResource(StringTable.GetString112()), Header = UiFactory.CreateButton(text, () => { menu!.IsOpen = false; run(); }), StaysOpenOnClick = true, Focusable = false, Padding = new Thickness(0) });
        // Each time the menu opens, the topmost windows are reasserted through NativeMethods.
        menu.Opened += (_, _) => NativeMethods.ReassertTopmostWindows();
        menu.IsOpen = true;
        InvalidateVisual();
        controller.GetToolbar().RefreshState();
        return menu;
    }

    public IReadOnlyList<DrawItem> SelectedItemsView => selected;

    /// <summary>
    /// Union of the bounds of every grouped item; Rect.Empty when the group is empty.
    /// </summary>
    private Rect SelectionBounds()
    {
        Rect rect = Rect.Empty;
        foreach (DrawItem item in selected)
            rect.Union(ShapeRenderer.GetBounds(item));
        return rect;
    }

    public void SelectInRect(Rect rect)
    {
        selected.Clear();
        // Only unlocked items that lie entirely inside the rectangle are selected. The single
        // selected item is set only when exactly one item matched.
        selected.AddRange(Document.GetItems().Where(item => !item.Locked && rect.Contains(ShapeRenderer.GetBounds(item))));
        selectedItem = selected.Count == 1 ? selected[0] : null;
        InvalidateVisual();
        controller.GetToolbar().RefreshState();
    }

    private void ClearSelection()
    {
        selectedItem = null;
        selected.Clear();
        dragStarts.Clear();
    }

    /// <summary>
    /// Creates the gesture's single undo checkpoint on first use; BeginPointerInteraction resets
    /// the flag at every press.
    /// </summary>
    private void MarkDocumentModified()
    {
        if (!checkpointTaken)
        {
            Document.Checkpoint();
            checkpointTaken = true;
        }
    }

    /// <summary>
    /// Runs only on the first call of a gesture, because it returns once a checkpoint exists. It
    /// takes that checkpoint, then moves the given items to the end of the list while keeping their
    /// relative order. With items [A, B, C], dragging A gives [B, C, A], so dragged items paint on
    /// top.
    /// </summary>
    private void SyncSelection(IEnumerable<DrawItem> items)
    {
        if (checkpointTaken) return;
        MarkDocumentModified();
        var itemsToReplace = items.ToHashSet();
        var retained = Document.GetItems().Where(itemsToReplace.Contains).ToList();
        Document.GetItems().RemoveAll(itemsToReplace.Contains);
        Document.GetItems().AddRange(retained);
    }

    public InkCanvas(OverlayController controller, TextOverlayWindow textOverlay)
    {
        this.controller = controller;
        this.textOverlay = textOverlay;
        // Focusable so that OnKeyDown receives Escape, Delete and Ctrl shortcuts after
        // BeginPointerInteraction calls Focus.
        Focusable = true;
        ClipToBounds = true;
    }
    public void Refresh() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        // The background comes from PaperStyle. For any other style the fill is transparent under
        // the Mouse tool and a brush from the string table otherwise.
        dc.DrawRectangle(
            PaperStyle == StringTable.GetString63() ? Brushes.White :
            PaperStyle == StringTable.GetString64() ? ShapeRenderer.CreateBrush(StringTable.GetString115()) :
            controller.GetTool() == Tool.Mouse ? Brushes.Transparent : ShapeRenderer.CreateBrush(StringTable.GetString114()),
            null,
            new Rect(RenderSize));

        // With guides hidden only the background is drawn; items, selection and rubber band stay
        // invisible.
        if (!GuidesShown) return;

        var now = DateTime.UtcNow;
        foreach (var item in Document.GetItems())
        {
            // Items that expire fade linearly over their last 0.7 s. With 0.35 s left, opacity is
            // 0.35 / 0.7 = 0.5; once past expiry the item is skipped until RemoveExpiredStrokes
            // drops it.
            double opacity = item.Expires == null ? 1 : Math.Clamp((item.Expires.Value - now).TotalSeconds / 0.7, 0, 1);
            if (opacity <= 0) continue;
            // Under the Mouse tool, items of two specific kinds get a backing rectangle first,
            // drawn in the item's rotated frame and at least 1×1 px.
            if (controller.GetTool() == Tool.Mouse &&
                (item.Kind == StringTable.GetString67() || item.Kind == StringTable.GetString68()))
            {
                dc.PushTransform(new TranslateTransform(item.X, item.Y));
                dc.PushTransform(new RotateTransform(item.Angle, item.W / 2, item.H / 2));
                dc.DrawRectangle(ShapeRenderer.CreateBrush(StringTable.GetString114()), null,
                    new Rect(0, 0, Math.Max(1, item.W), Math.Max(1, item.H)));
                dc.Pop();
                dc.Pop();
            }
            ShapeRenderer.DrawItem(dc, item, opacity);
        }
        // Strokes in progress are drawn after the saved items so that they appear on top, at full
        // opacity.
        if (current != null) ShapeRenderer.DrawItem(dc, current, 1);
        foreach (var item in touching.Values) ShapeRenderer.DrawItem(dc, item, 1);
        if (selected.Count > 1 && AllowsObjectSelection())
            dc.DrawRectangle(null, new Pen(UiFactory.AccentBrush, 1.5) { DashStyle = DashStyles.Dash }, SelectionBounds());

        if (selectedItem != null && AllowsObjectSelection())
        {
            // The selection frame is drawn in the item's own translated and rotated frame: a
            // dashed outline 5 px outside the item, a 10 px resize square centred on the
            // bottom-right corner, and a rotation knob 24 px above the top centre.
            // BeginPointerInteraction hit-tests these same spots.
            dc.PushTransform(new TranslateTransform(selectedItem.X, selectedItem.Y));
            dc.PushTransform(new RotateTransform(selectedItem.Angle, selectedItem.W / 2, selectedItem.H / 2));
            // A locked item gets a different colour, and its handles cannot be dragged.
            var c = ShapeRenderer.CreateBrush(selectedItem.Locked ? StringTable.GetString117() : StringTable.GetString116());
            var pen = new Pen(c, 1.5) { DashStyle = DashStyles.Dash };
            dc.DrawRectangle(null, pen, new Rect(-5, -5, selectedItem.W + 10, selectedItem.H + 10));
            dc.DrawRectangle(c, null, new Rect(selectedItem.W - 5, selectedItem.H - 5, 10, 10));
            dc.DrawLine(new Pen(c, 1), new Point(selectedItem.W / 2, -5), new Point(selectedItem.W / 2, -24));
            dc.DrawEllipse(c, null, new Point(selectedItem.W / 2, -24), 6, 6);
            dc.Pop();
            dc.Pop();
        }

        var actions = SelectionHandleRect;
        if (!actions.IsEmpty)
        {
            dc.DrawRoundedRectangle(UiFactory.AccentBrush,
                new Pen(Brushes.White, 1), actions, 5, 5);
            var cross = new Pen(Brushes.White, 1.8);
            // Draws a cross inset 7 px inside the action button; a tap on it deletes the selection
            // in BeginPointerInteraction.
            dc.DrawLine(cross, actions.TopLeft + new Vector(7, 7), actions.BottomRight - new Vector(7, 7));
            dc.DrawLine(cross, actions.TopRight + new Vector(-7, 7), actions.BottomLeft + new Vector(7, -7));
        }

        if (selection is Rect rect)
        {
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(35, 237, 36, 52)),
                new Pen(ShapeRenderer.CreateBrush(StringTable.GetString116()), 2),
                rect);
        }
    }

    /// <summary>
    /// Skips the work when no item has an expiry. In the lifted comparison a null Expires is never
    /// less than now, so items that never expire are kept. Afterwards the group and the single
    /// selection are pruned of removed items.
    /// </summary>
    public void RemoveExpiredStrokes()
    {
        if (Document.GetItems().Any(item => item.Expires != null))
        {
            Document.GetItems().RemoveAll(item => item.Expires < DateTime.UtcNow);
            selected.RemoveAll(IsRemoved);
            if (selectedItem != null && !Document.GetItems().Contains(selectedItem)) selectedItem = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Kind records the tool name. Only the highlighter gets 0.35 opacity; the first point carries
    /// the given pressure.
    /// </summary>
    private DrawItem CreateItem(Point p, float pressure = 0.5f) => new()
    {
        Kind = controller.GetTool().ToString(),
        Color = controller.GetSettings().Color,
        Size = controller.GetSettings().Size,
        Pressure = controller.GetSettings().Pressure,
        Opacity = controller.GetTool() == Tool.Highlighter ? 0.35 : 1,
        Points = { new InkPoint { X = p.X, Y = p.Y, Pressure = pressure } }
    };

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);

        // A right-click opens the item menu; if nothing was hit, it clears the selection and falls
        // back to the Mouse tool.
        if (e.ChangedButton == MouseButton.Right)
        {
            var p = e.GetPosition(this);
            if (ShowContextMenu(p) == null)
            {
                ClearSelection();
                controller.ChangeTool(Tool.Mouse);
            }
            e.Handled = true;
            return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        // While a text box is active, a left click only commits it and switches to Select, and
        // starts no gesture.
        if (textOverlay.HasActiveTextBox())
        {
            textOverlay.CloseTextInput(true);
            controller.ChangeTool(Tool.Select);
            e.Handled = true;
            return;
        }

        Point position = e.GetPosition(this);
        // Only the mouse path captures the pointer, so moves and the release still arrive after
        // the cursor leaves the element.
        BeginPointerInteraction(position, true);
        e.Handled = true;
    }

    internal void BeginPointerInteraction(Point point, bool capturePointer = false)
    {
        // A press on the action button deletes the group or the selected item and ends the gesture
        // there.
        Rect action = SelectionHandleRect;
        if (action.Contains(point))
        {
            ResetTransientState();
            DeleteSelected();
            return;
        }

        Focus();
        // Clears the per-gesture state left by the previous press before a branch is chosen.
        controller.PrimaryCanvas = textOverlay;
        down = point;
        drawing = true;
        checkpointTaken = moved = false;
        highlighted = null;
        movingOriginal = null;
        dragStarts.Clear();
        if (capturePointer) CaptureMouse();

        bool editing = IsDrawingTool() || controller.GetTool() is Tool.Mouse or Tool.Select;
        // A press inside a multi-item selection's bounds starts a group drag; this check comes
        // before every tool-specific branch.
        if (editing && selected.Count > 1 && SelectionBounds().Contains(down))
        {
            foreach (DrawItem item in selected) dragStarts[item] = new Point(item.X, item.Y);
        }
        else if (IsDrawingTool())
        {
            handle = StringTable.GetString113();
            bool resizeHit = false;

            // With a drawing tool, an unlocked selected item can still be rotated (within 14 px of
            // the knob), resized (within 16 px of the corner) or moved (body hit within 8 px)
            // instead of starting a new stroke.
            if (selectedItem != null && !selectedItem.Locked)
            {
                Point local = ShapeRenderer.ToLocalPoint(selectedItem, down);
                if ((local - new Point(selectedItem.W / 2, -24)).Length < 14)
                {
                    handle = StringTable.GetString118();
                    resizeHit = true;
                }
                else if ((local - new Point(selectedItem.W, selectedItem.H)).Length < 16)
                {
                    handle = StringTable.GetString119();
                    resizeHit = true;
                }
            }

            if (selectedItem != null && !selectedItem.Locked && (resizeHit || ShapeRenderer.HitTest(selectedItem, down, 8)))
            {
                movingOriginal = selectedItem.Clone();
            }
            else
            {
                // Otherwise the selection is dropped and a new item starts. The topmost item under
                // the press is noted so that a tap without movement can select it on release.
                ClearSelection();
                highlighted = Document.GetItems().LastOrDefault(IsUnderPointer);
                current = CreateItem(down, 0.5f);
            }
        }
        else if (controller.GetTool() == Tool.Eraser)
        {
            Erase(down);
        }
        else if (controller.GetTool() is Tool.Text or Tool.Emoji)
        {
            drawing = false;
            ReleaseMouseCapture();
            // Stamp tools place their content right away and end the gesture, so no drag follows.
            controller.PlaceStampAt(this, down);
        }
        else if (controller.GetTool() is Tool.Mouse or Tool.Select)
        {
            handle = StringTable.GetString113();
            // Mouse and Select always drop the group. They keep the current single item when a
            // handle is hit, and otherwise re-pick the topmost item under the press, which can be
            // null.
            selected.Clear();
            if (selectedItem != null)
            {
                Point local = ShapeRenderer.ToLocalPoint(selectedItem, down);
                if ((local - new Point(selectedItem.W / 2, -24)).Length < 14)
                    handle = StringTable.GetString118();
                else if ((local - new Point(selectedItem.W, selectedItem.H)).Length < 16)
                    handle = StringTable.GetString119();
                else
                    selectedItem = Document.GetItems().LastOrDefault(IsUnderPointer);
            }
            else
            {
                selectedItem = Document.GetItems().LastOrDefault(IsUnderPointer);
            }

            if (selectedItem != null && !selectedItem.Locked)
            {
                movingOriginal = selectedItem.Clone();
            }
            else if (selectedItem == null && controller.GetTool() == Tool.Select)
            {
                // Only the Select tool starts a rubber band on empty space; under the Mouse tool a
                // press on empty space just deselects.
                selection = new Rect(down, down);
            }
        }
        else if (controller.GetTool() is Tool.Capture or Tool.Ocr)
        {
            selection = new Rect(down, down);
        }

        controller.GetToolbar().RefreshState();
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        float pressure = 0.5f;
        if (e.StylusDevice != null)
        {
            StylusPointCollection points = e.StylusDevice.GetStylusPoints(this);
            // Uses the pressure of the last stylus point in this batch; plain mouse input stays at
            // 0.5.
            if (points.Count > 0) pressure = (float)points[points.Count - 1].PressureFactor;
        }
        UpdatePointerInteraction(e.GetPosition(this), pressure);
    }

    internal void UpdatePointerInteraction(Point point, float pressure = 0.5f)
    {

        if (!drawing) return;

        var delta = point - down;
        if (delta.Length > 5) moved = true;

        // While a press on an existing item has not moved past 5 px, the new stroke is not
        // extended, so a tap can still select that item.
        if (IsDrawingTool() && highlighted != null && !moved)
        {
            return;
        }

        if (current != null)
        {
            if (controller.GetTool() is Tool.Pen or Tool.Highlighter)
            {
                InkPoint last = current.Points[^1];
                // Pen and highlighter skip points closer than 0.6 px to the last point, which
                // keeps point lists short during slow drags.
                if ((point - new Point(last.X, last.Y)).Length < 0.6) return;
                current.Points.Add(new InkPoint { X = point.X, Y = point.Y, Pressure = pressure });
            }
            else
            {
                // Shift constrains shapes. Lines and arrows snap to the nearest multiple of 45°
                // and keep their length: dx 10, dy 3 gives about 16.7°, which rounds to 0°, so the
                // end point becomes (down.X + 10.44, down.Y). Rectangles and ellipses become
                // squares and circles with side max(|dx|, |dy|), in the drag direction.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    double dx = point.X - down.X, dy = point.Y - down.Y;
                    if (controller.GetTool() is Tool.Line or Tool.Arrow)
                    {
                        var v = point - down;
                        double length = v.Length;
                        double angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
                        point = down + new Vector(Math.Cos(angle) * length, Math.Sin(angle) * length);
                    }
                    else
                    {
                        double size = Math.Max(Math.Abs(dx), Math.Abs(dy));
                        point = new Point(down.X + Math.Sign(dx) * size,
                            down.Y + Math.Sign(dy) * size);
                    }
                }
                // Shapes always keep exactly two points, the press point and the current pointer;
                // rectangles and ellipses also get a normalised bounding box, so a drag up and to
                // the left still gives a positive W and H.
                current.Points = new() { new InkPoint { X = down.X, Y = down.Y }, new InkPoint { X = point.X, Y = point.Y } };
                if (controller.GetTool() is Tool.Ellipse or Tool.Rectangle)
                {
                    current.X = Math.Min(down.X, point.X); current.Y = Math.Min(down.Y, point.Y);
                    current.W = Math.Abs(point.X - down.X); current.H = Math.Abs(point.Y - down.Y);
                }
            }
            current.Cached = null;
        }
        else if (controller.GetTool() == Tool.Eraser)
        {
            Erase(point);
        }
        else if (dragStarts.Count > 0)
        {
            // Group moves start only after the 5 px threshold; the first one brings the group to
            // the top through SyncSelection.
            if (moved)
            {
                SyncSelection(dragStarts.Keys);
                foreach ((DrawItem item, Point start) in dragStarts)
                {
                    item.X = start.X + point.X - down.X;
                    item.Y = start.Y + point.Y - down.Y;
                }
            }
        }
        else if ((IsDrawingTool() || controller.GetTool() is Tool.Mouse or Tool.Select) &&
                 selectedItem != null && !selectedItem.Locked && movingOriginal != null)
        {
            if (!moved) return;
            // Moving the body reorders the item to the top with a checkpoint; rotating and
            // resizing keep the z-order and only take the checkpoint.
            if (handle == StringTable.GetString113()) SyncSelection(new[] { selectedItem });
            else MarkDocumentModified();
            if (handle == StringTable.GetString113())
            {
                selectedItem.X = movingOriginal.X + point.X - down.X;
                selectedItem.Y = movingOriginal.Y + point.Y - down.Y;
            }
            else if (handle == StringTable.GetString118())
            {
                // The angle is measured from the item centre to the pointer, plus 90°, so a
                // pointer straight above the centre (where the knob sits) gives 0°. Shift snaps to
                // 15° steps.
                selectedItem.Angle = Math.Atan2(point.Y - (selectedItem.Y + selectedItem.H / 2),
                    point.X - (selectedItem.X + selectedItem.W / 2)) * 180 / Math.PI + 90;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) selectedItem.Angle = Math.Round(selectedItem.Angle / 15) * 15;
            }
            else
            {
                // Scale is the pointer position in the original item's local frame divided by the
                // original size, clamped to 0.05–20. Without Shift both axes use the larger
                // factor: W 100, H 100 and a pointer at local (150, 120) give sx = sy = 1.5.
                // Points are rescaled from the original each time, and the size never drops below
                // 10 px.
                var local = ShapeRenderer.ToLocalPoint(movingOriginal, point);
                double sx = Math.Clamp(local.X / Math.Max(1, movingOriginal.W), 0.05, 20);
                double sy = Math.Clamp(local.Y / Math.Max(1, movingOriginal.H), 0.05, 20);
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) sx = sy = Math.Max(sx, sy);
                selectedItem.W = Math.Max(10, movingOriginal.W * sx);
                selectedItem.H = Math.Max(10, movingOriginal.H * sy);
                selectedItem.Points = movingOriginal.Points.Select(p =>
                    new InkPoint { X = p.X * sx, Y = p.Y * sy, Pressure = p.Pressure }).ToList();
                // For one item kind the Size value also scales with the horizontal factor.
                if (selectedItem.Kind == StringTable.GetString67()) selectedItem.Size = movingOriginal.Size * sx;
                selectedItem.Cached = null;
            }
        }
        else if (selection is not null)
        {
            selection = new Rect(down, point);
        }

        InvalidateVisual();
    }

    /// <summary>
    /// async void, because the event signature requires it; the release path awaits any region
    /// capture.
    /// </summary>
    protected override async void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != MouseButton.Left) return;
        await EndPointerInteractionAsync(e.GetPosition(this));
    }

    internal async Task EndPointerInteractionAsync(Point position)
    {

        if (!drawing) return;

        var delta = position - down;
        // Applies the final position only when the pointer is more than 5 px from the press, so a
        // tap never moves or extends anything.
        if (delta.Length > 5) UpdatePointerInteraction(position);
        drawing = false;
        ReleaseMouseCapture();

        // A tap with a drawing tool selects the item that was pressed, if there was one. Otherwise
        // shape tools drop their empty shape, and pen and highlighter keep a single-point dot.
        if (IsDrawingTool() && !moved)
        {
            if (highlighted != null)
            {
                current = null;
                selectedItem = highlighted;
            }
            else if (controller.GetTool() is not (Tool.Pen or Tool.Highlighter))
            {
                current = null;
            }
        }
        highlighted = null;

        if (current != null)
        {
            // Rectangles and ellipses keep their raw two points; all other items are normalised
            // before saving.
            if (controller.GetTool() is not (Tool.Rectangle or Tool.Ellipse)) ShapeRenderer.NormalizePoints(current);
            if (controller.GetSettings().Fading)
            {
                current.Expires = DateTime.UtcNow.AddSeconds(controller.GetSettings().FadeSeconds);
            }
            Document.Checkpoint();
            Document.GetItems().Add(current);
            current = null;
            controller.MarkSettingsDirty();
        }

        // The rubber band is cleared before the await so the overlay does not stay on screen
        // during a capture. Select turns it into a selection; Capture and OCR skip any rectangle
        // of 3 px or less in either dimension.
        if (selection is Rect savedSelection)
        {
            var rect = savedSelection;
            var tool = controller.GetTool();
            selection = null;
            InvalidateVisual();

            if (tool == Tool.Select)
            {
                SelectInRect(rect);
            }
            else if (rect.Width > 3 && rect.Height > 3)
            {
                // Converts the rectangle to screen coordinates; width and height are truncated to
                // integers but kept at least 1.
                Point start = PointToScreen(rect.TopLeft);
                Point end = PointToScreen(rect.BottomRight);
                await controller.CaptureRegionAsync(
                    new System.Drawing.Rectangle(
                        (int)start.X, (int)start.Y,
                        Math.Max(1, (int)(end.X - start.X)),
                        Math.Max(1, (int)(end.Y - start.Y))),
                    tool == Tool.Ocr);
            }
        }

        movingOriginal = null;
        dragStarts.Clear();
        InvalidateVisual();
        controller.GetToolbar().RefreshState();
        controller.MarkSettingsDirty();
    }

    private void Erase(Point p)
    {
        // Erases every unlocked item within max(8, pen size) of the point. A drag erases
        // continuously and shares the gesture's single checkpoint.
        var remove = Document.GetItems()
            .Where(item => !item.Locked
                && ShapeRenderer.HitTest(item, p, Math.Max(8, controller.GetSettings().Size)))
            .ToHashSet();
        if (remove.Count == 0) return;
        MarkDocumentModified();
        Document.GetItems().RemoveAll(remove.Contains);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // With the Select tool the wheel rotates an unlocked selection by 5° per notch and records
        // a checkpoint on each notch. Otherwise, when WheelSize is on, it changes the pen size by
        // 1.
        if (controller.GetTool() == Tool.Select && selectedItem != null && !selectedItem.Locked)
        {
            Document.Checkpoint();
            selectedItem.Angle += e.Delta > 0 ? 5 : -5;
            InvalidateVisual();
            controller.MarkSettingsDirty();
        }
        else if (controller.GetSettings().WheelSize)
            controller.SetPenSize(controller.GetSettings().Size + (e.Delta > 0 ? 1 : -1));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape discards the stroke in progress, the rubber band and the selection, then switches
        // to the Mouse tool.
        if (e.Key == Key.Escape)
        {
            current = null;
            selection = null;
            ClearSelection();
            drawing = false;
            ReleaseMouseCapture();
            controller.ChangeTool(Tool.Mouse);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z)
        {
            Undo();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y)
        {
            Redo();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.D)
        {
            DuplicateSelected();
            e.Handled = true;
        }
    }

    protected override void OnTouchDown(TouchEventArgs e)
    {
        // Touch drawing is used only with multi-touch on and a pen or highlighter tool; each
        // finger records its own checkpoint at touch down.
        if (!controller.GetSettings().MultiTouch || controller.GetTool() is not (Tool.Pen or Tool.Highlighter)) return;
        controller.PrimaryCanvas = textOverlay;
        Document.Checkpoint();
        touching[e.TouchDevice.Id] = CreateItem(e.GetTouchPoint(this).Position, 0.5f);
        e.TouchDevice.Capture(this);
        e.Handled = true;
    }

    protected override void OnTouchMove(TouchEventArgs e)
    {
        if (!touching.TryGetValue(e.TouchDevice.Id, out DrawItem? item)) return;
        Point point = e.GetTouchPoint(this).Position;
        // Touch points are added without the distance filter and keep the default pressure.
        item.Points.Add(new InkPoint { X = point.X, Y = point.Y });
        item.Cached = null;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnTouchUp(TouchEventArgs e)
    {
        // Commits the finger's stroke. The stroke was removed from `touching` first, so a later
        // reset cannot discard it.
        if (!touching.Remove(e.TouchDevice.Id, out DrawItem? item)) return;
        ShapeRenderer.NormalizePoints(item);
        if (controller.GetSettings().Fading)
        {
            item.Expires = DateTime.UtcNow.AddSeconds(controller.GetSettings().FadeSeconds);
        }
        Document.GetItems().Add(item);
        e.TouchDevice.Capture(null);
        InvalidateVisual();
        controller.MarkSettingsDirty();
        e.Handled = true;
    }

    /// <summary>
    /// Abandons the gesture in progress, including any unfinished touch strokes, but keeps the
    /// current selection.
    /// </summary>
    public void ResetTransientState()
    {
        if (menu != null) menu.IsOpen = false;
        current = null;
        selection = null;
        drawing = false;
        movingOriginal = null;
        highlighted = null;
        dragStarts.Clear();
        touching.Clear();
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    public void Undo()
    {
        // Transient state is reset first so that no stroke or drag in progress lands on the
        // restored document. The selection is then cleared because its items may no longer be in
        // the list.
        ResetTransientState();
        Document.Undo();
        ClearSelection();
        InvalidateVisual();
        controller.GetToolbar().RefreshState();
        controller.MarkSettingsDirty();
    }

    public void Redo()
    {
        ResetTransientState();
        Document.Redo();
        ClearSelection();
        InvalidateVisual();
        controller.GetToolbar().RefreshState();
        controller.MarkSettingsDirty();
    }

    public void ClearItems()
    {
        ResetTransientState();
        // Records a checkpoint only when there is something to clear, so that clearing an empty
        // canvas adds no undo step.
        if (Document.GetItems().Count > 0)
        {
            Document.Checkpoint();
            Document.GetItems().Clear();
        }
        ClearSelection();
        InvalidateVisual();
        controller.MarkSettingsDirty();
    }

    public void SetSelectedColor(string color)
    {
        // Does nothing for a locked item or for one specific item kind.
        if (selectedItem == null || selectedItem.Locked || selectedItem.Kind == StringTable.GetString68()) return;
        Document.Checkpoint();
        selectedItem.Color = color;
        selectedItem.Cached = null;
        InvalidateVisual();
        controller.MarkSettingsDirty();
    }

    public void DeleteSelected()
    {
        ResetTransientState();
        // A group delete removes only its unlocked members; the single-item path refuses a locked
        // item.
        if (selected.Count > 1)
        {
            Document.Checkpoint();
            Document.GetItems().RemoveAll(IsDeletable);
            ClearSelection();
            InvalidateVisual();
            controller.GetToolbar().RefreshState();
            controller.MarkSettingsDirty();
            return;
        }
        if (selectedItem == null || selectedItem.Locked) return;
        Document.Checkpoint();
        Document.GetItems().Remove(selectedItem);
        ClearSelection();
        InvalidateVisual();
        controller.GetToolbar().RefreshState();
        controller.MarkSettingsDirty();
    }

    public void DuplicateSelected()
    {
        if (selectedItem == null) return;
        Document.Checkpoint();
        DrawItem clone = selectedItem.Clone();
        // The copy gets a new Id and an offset of 20 px right and down, is appended so that it
        // draws on top, and becomes the selected item.
        clone.Id = Guid.NewGuid(); clone.X += 20; clone.Y += 20;
        Document.GetItems().Add(clone);
        selectedItem = clone;
        InvalidateVisual();
        controller.MarkSettingsDirty();
    }

    public void ToggleLock()
    {
        if (selectedItem == null) return;
        Document.Checkpoint();
        selectedItem.Locked = !selectedItem.Locked;
        InvalidateVisual();
        controller.MarkSettingsDirty();
    }

    /// <summary>
    /// List order is paint order: bringing to the front appends the item, and sending it to the
    /// back inserts it at index 0.
    /// </summary>
    public void ChangeZOrder(bool front)
    {
        if (selectedItem == null) return;
        Document.Checkpoint();
        Document.GetItems().Remove(selectedItem);
        if (front) Document.GetItems().Add(selectedItem);
        else Document.GetItems().Insert(0, selectedItem);
        InvalidateVisual();
        controller.MarkSettingsDirty();
    }

    /// <summary>
    /// The added item goes on top and becomes the only selection.
    /// </summary>
    public void AddItem(DrawItem item)
    {
        ClearSelection();
        Document.Checkpoint();
        Document.GetItems().Add(item);
        selectedItem = item;
        InvalidateVisual();
        controller.MarkSettingsDirty();
    }
    private bool IsRemoved(DrawItem item) => !Document.GetItems().Contains(item);
    /// <summary>
    /// Tests against the press point `down` with 8 px tolerance, not against the live pointer.
    /// </summary>
    private bool IsUnderPointer(DrawItem item) => ShapeRenderer.HitTest(item, down, 8);
    private bool IsDeletable(DrawItem item) => selected.Contains(item) && !item.Locked;

}
