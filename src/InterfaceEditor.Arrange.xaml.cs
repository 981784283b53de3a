/*
 * Rearranges controls on the editor's design surface. It can move a control into another
 * container's pane canvas, rebuild saved parent links after loading, validate geometry, preview
 * the interface, and align, distribute, nudge or restack selected controls. Positions are
 * converted between absolute design coordinates from GetCanvasOrigin and the Left/Top of whichever
 * canvas holds the element. Skin properties live in each element's Tag as a semicolon-joined list
 * that is parsed, edited and written back. The layout and layer commands call SaveHistory before
 * changing anything and MarkDirty afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
namespace codelanguage
{
public partial class InterfaceEditor : UserControl
{
/// <summary>
/// requestedParent is "Name" or "Name:pane", and the pane defaults to "left". Blank text moves the
/// element to the top-level DesignCanvas. If the named target has no matching pane canvas, the
/// element also lands on DesignCanvas and loses its "parent" property.
/// </summary>
void ReparentElement(UIElement element, string requestedParent)
{
var parentName = requestedParent.Trim(); Border? target = null; var paneName = "left";
if (parentName.Length > 0)
{
var parts = parentName.Split(':', 2); parentName = parts[0]; if (parts.Length > 1) paneName = parts[1];
// Names are matched case-insensitively, and the first matching Border wins.
target = GetAllDesignElements().OfType<Border>().FirstOrDefault(x => string.Equals(x.Name, parentName, StringComparison.OrdinalIgnoreCase));
if (target == null) throw new InvalidOperationException("Parent must name an existing window or Child container.");
// Without this check the element could be moved inside its own subtree, which would form a cycle
// in the tree.
if (target == element || IsDescendantOf(target, element)) throw new InvalidOperationException("A control cannot be parented to itself or one of its descendants.");
// GetContainerDepth counts the container ancestors above the target. The +1 accounts for the
// target itself, which becomes a new nesting level.
if (GetContainerDepth(target) + 1 > DmfInterfaceDocument.MaximumContainerDepth) throw new InvalidOperationException($"Interface containers cannot be nested more than {DmfInterfaceDocument.MaximumContainerDepth} levels deep.");
}
var oldCanvas = GetElementCanvas(element);
if (oldCanvas == null) throw new InvalidOperationException("The selected control is not attached to the design surface.");
// The absolute position and properties are read while the element still sits in its old canvas, so
// it keeps its place on screen after the move.
var absolutePosition = GetCanvasOrigin(element);
var properties = ParseSkinProperties((element as FrameworkElement)?.Tag?.ToString());
oldCanvas.Children.Remove(element);
// A Window target always uses its "main" pane, whatever pane name was given.
if (target != null && GetChildPaneCanvases(target).FirstOrDefault(x => string.Equals(x.Tag?.ToString(), target.Uid == "Window" ? "main" : paneName, StringComparison.OrdinalIgnoreCase)) is { } parentCanvas)
{
parentCanvas.Children.Add(element);
// The default "left" pane is stored as the bare name, so "Panel1:left" is saved as "Panel1".
properties["parent"] = target.Name + (paneName.Equals("left", StringComparison.OrdinalIgnoreCase) ? "" : ":" + paneName);
var parentOrigin = GetCanvasOrigin(parentCanvas);
// For example, absolute (150, 80) inside a pane whose origin is (100, 50) becomes Left 50, Top 30.
Canvas.SetLeft(element, absolutePosition.X - parentOrigin.X); Canvas.SetTop(element, absolutePosition.Y - parentOrigin.Y);
}
else
{
DesignCanvas.Children.Add(element); properties.Remove("parent");
Canvas.SetLeft(element, absolutePosition.X); Canvas.SetTop(element, absolutePosition.Y);
}
if (element is FrameworkElement tagged) tagged.Tag = string.Join(";", properties.Select(item => DmfInterfaceDocument.FormatProperty(item.Key, item.Value)));
// Clearing the cache makes the next GetAllDesignElements call see the new nesting.
_designElementsCache = null;
RefreshLayerList();
UpdateSelectionOverlay();
MarkDirty();
}

/// <summary>
/// The walk starts at candidate's visual parent, so an element is not its own descendant.
/// </summary>
static bool IsDescendantOf(UIElement candidate, UIElement ancestor)
{
DependencyObject? parent = candidate;
while ((parent = VisualTreeHelper.GetParent(parent)) != null)
if (ReferenceEquals(parent, ancestor)) return true;
return false;
}

/// <summary>
/// Only Borders whose Uid is Window, Child or SubWindow count, and the element itself is excluded.
/// For example, a control directly inside a Child pane that sits in a Window has depth 2.
/// </summary>
static int GetContainerDepth(UIElement element)
{
var depth = 0;
DependencyObject? current = element;
while ((current = VisualTreeHelper.GetParent(current)) != null)
if (current is Border border && border.Uid is "Window" or "Child" or "SubWindow") depth++;
return depth;
}

/// <summary>
/// Rebuilds nesting from the "parent" values stored in each Tag, with the same "Name:pane" format
/// that ReparentElement writes. Window elements are never moved. Passes repeat until one moves
/// nothing or nothing is pending, so elements whose move depends on others settling first get
/// another try.
/// </summary>
void RestoreParentRelationships()
{
var elements = GetAllDesignElements();
// If several Borders share a name, ignoring case, the first one is used as the parent.
var byName = elements.OfType<Border>()
.Where(x => !string.IsNullOrWhiteSpace(x.Name))
.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
.ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
var pending = elements.Where(x => x is not Border border || border.Uid != "Window").ToList();
bool restored;
do
{
restored = false;
foreach (var element in pending.ToArray())
{
var properties = ParseSkinProperties((element as FrameworkElement)?.Tag?.ToString());
var parentText = properties.GetValueOrDefault("parent", "");
var parentParts = parentText.Split(':', 2);
var parentName = parentParts[0]; var paneName = parentParts.Length > 1 ? parentParts[1] : "left";
byName.TryGetValue(parentName, out var parent);
var parentCanvas = parent == null ? null : GetChildPaneCanvases(parent).FirstOrDefault(x => string.Equals(x.Tag?.ToString(), parent.Uid == "Window" ? "main" : paneName, StringComparison.OrdinalIgnoreCase));
// A link that would exceed the depth limit is dropped from the Tag and logged, and the element
// stays where it is for good.
if (parentCanvas != null && GetContainerDepth(parent!) + 1 > DmfInterfaceDocument.MaximumContainerDepth)
{
properties.Remove("parent");
if (element is FrameworkElement skippedElement) skippedElement.Tag = string.Join(";", properties.Select(item => DmfInterfaceDocument.FormatProperty(item.Key, item.Value)));
pending.Remove(element);
DiagnosticLog.Write($"Skipped parent relationship deeper than {DmfInterfaceDocument.MaximumContainerDepth} levels for control '{(element as FrameworkElement)?.Name}'.");
continue;
}
// A missing pane or a cycle leaves the element pending for a possible later pass.
if (parentCanvas == null || IsDescendantOf(parent!, element)) continue;
var oldCanvas = GetElementCanvas(element);
// An element already in the right canvas, or not attached to any canvas, needs no move.
if (oldCanvas == null || oldCanvas == parentCanvas) { pending.Remove(element); continue; }
var absoluteLeft = Canvas.GetLeft(element); var absoluteTop = Canvas.GetTop(element);
oldCanvas.Children.Remove(element); parentCanvas.Children.Add(element);
_designElementsCache = null;
// The stored Left/Top values are carried over unchanged into the new canvas, not converted.
Canvas.SetLeft(element, absoluteLeft); Canvas.SetTop(element, absoluteTop);
pending.Remove(element); restored = true;
}
} while (restored && pending.Count > 0);
}


static void ValidateCanvasDimensions(double width, double height)
{
// Both sides must lie in (0, 100000].
if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || width > 100000d || height > 100000d) throw new FormatException($"Interface dimensions must be finite, positive, and no larger than {100000d:0} pixels.");
}


static void ValidateSerializedGeometry(SerializedElement item)
{
// Left and Top may be negative down to -100000, and a width or height of zero is accepted.
if (!double.IsFinite(item.Left) || !double.IsFinite(item.Top) || !double.IsFinite(item.Width) || !double.IsFinite(item.Height) || Math.Abs(item.Left) > 100000d || Math.Abs(item.Top) > 100000d || item.Width < 0 || item.Height < 0 || item.Width > 100000d || item.Height > 100000d) throw new FormatException("Control '" + item.Id + "' has invalid geometry.");
}

void Toolbar_Preview_Click(object sender, RoutedEventArgs e)
{
try
{
// Elements that SerializeElement returns null for are left out of the preview.
var serialized = new List<SerializedElement>(); foreach (var element in GetAllDesignElements()) { var item = SerializeElement(element); if (item != null) serialized.Add(item); }
var window = serialized.FirstOrDefault(item => item.Type == "Window");
// The first Window item is passed separately as the frame, and every other item becomes content.
new PreviewWindow(serialized.Where(item => item.Type != "Window").ToList(), window) { Owner = Window.GetWindow(this) }.ShowDialog();
}
catch (Exception ex) { DiagnosticLog.Write("Interface preview failed", ex); StatusText.Text = "Could not preview this interface: " + ex.Message; }
}

/// <summary>
/// This is false for an empty selection or if any selected item is the main window or
/// editor-locked.
/// </summary>
bool CanArrangeSelection => _selectedElements.Count > 0 && !_selectedElements.Any(item => IsMainWindow(item) || IsEditorLocked(item));

void ApplyAlignment(string alignment)
{
if (!CanArrangeSelection) return;
var items = _selectedElements.ToArray();
// Bounds are absolute, so items in different containers are aligned against one shared coordinate
// space sized like DesignCanvas.
var bounds = items.Select(item => new CpfRect(GetCanvasOrigin(item).X, GetCanvasOrigin(item).Y, GetElementSize(item, FrameworkElement.WidthProperty), GetElementSize(item, FrameworkElement.HeightProperty))).ToArray();
var aligned = CpfAnchorLayout.Align(bounds, new CpfSize(DesignCanvas.Width, DesignCanvas.Height), alignment);
// Returning here when nothing moves keeps a no-op click out of the undo history.
if (bounds.SequenceEqual(aligned)) return;
SaveHistory();
for (var i = 0; i < items.Length; i++)
{
// Each result is converted back into the coordinates of the item's own canvas, falling back to
// DesignCanvas.
var canvas = GetElementCanvas(items[i]) ?? DesignCanvas; var origin = GetCanvasOrigin(canvas);
Canvas.SetLeft(items[i], aligned[i].X - origin.X); Canvas.SetTop(items[i], aligned[i].Y - origin.Y);
}
UpdatePropertyGrid(); UpdateSelectionOverlay(); UpdateStatus(); MarkDirty();
}

/// <summary>
/// This works in canvas-relative coordinates and does not check CanArrangeSelection. A non-finite
/// Left or Top counts as 0, and results are clamped at 0, so Left 3 with dx -10 becomes 0.
/// </summary>
void ApplyRelativeMove(double dx, double dy)
{
if (_selectedElements.Count == 0) return; SaveHistory();
foreach (var item in _selectedElements)
{
var left = double.IsFinite(Canvas.GetLeft(item)) ? Canvas.GetLeft(item) : 0; var top = double.IsFinite(Canvas.GetTop(item)) ? Canvas.GetTop(item) : 0;
Canvas.SetLeft(item, Math.Max(0, left + dx)); Canvas.SetTop(item, Math.Max(0, top + dy));
}
UpdatePropertyGrid(); UpdateSelectionOverlay(); MarkDirty();
}
void Toolbar_AlignLeft_Click(object sender, RoutedEventArgs e) => ApplyAlignment("left");
void Toolbar_AlignCenter_Click(object sender, RoutedEventArgs e) => ApplyAlignment("center");
void Toolbar_AlignRight_Click(object sender, RoutedEventArgs e) => ApplyAlignment("right");
/// <summary>
/// Any value at or below 0 means "top", and anything else means "bottom".
/// </summary>
void AlignVertically(double top) => ApplyAlignment(top <= 0 ? "top" : "bottom");
void Toolbar_AlignTop_Click(object sender, RoutedEventArgs e) => AlignVertically(0);
void Toolbar_AlignMiddle_Click(object sender, RoutedEventArgs e) => ApplyAlignment("middle");
void Toolbar_AlignBottom_Click(object sender, RoutedEventArgs e) => ApplyAlignment("bottom");
void Toolbar_DistributeHorizontal_Click(object sender, RoutedEventArgs e) => DistributeSelection(horizontal: true);
void Toolbar_DistributeVertical_Click(object sender, RoutedEventArgs e) => DistributeSelection(horizontal: false);

/// <summary>
/// Needs at least three arrangeable items. Items are ordered by their leading edge. The first
/// item's start and the last item's far edge stay fixed, and the space between them is shared
/// equally. For example, X 0 (width 10), 30 (width 10) and 100 (width 20) give span 120, content
/// 40, gap 20, so the positions are 0, 30 and 60 while the last item keeps its start of 100.
/// Overlapping items can produce a negative gap.
/// </summary>
void DistributeSelection(bool horizontal)
{
if (!CanArrangeSelection || _selectedElements.Count < 3) return;
var items = _selectedElements.Select(element =>
{
var position = GetCanvasOrigin(element);
return (element, X: position.X, Y: position.Y, Width: GetElementSize(element, FrameworkElement.WidthProperty), Height: GetElementSize(element, FrameworkElement.HeightProperty));
}).OrderBy(item => horizontal ? item.X : item.Y).ToArray();
var start = horizontal ? items[0].X : items[0].Y;
var end = horizontal ? items[^1].X + items[^1].Width : items[^1].Y + items[^1].Height;
var contentSize = items.Sum(item => horizontal ? item.Width : item.Height);
var gap = ((end - start) - contentSize) / (items.Length - 1);
if (!double.IsFinite(gap)) return; var positions = new Point[items.Length]; var cursor = start;
for (var i = 0; i < items.Length; i++)
{
var item = items[i]; positions[i] = horizontal ? new Point(cursor, item.Y) : new Point(item.X, cursor); cursor += (horizontal ? item.Width : item.Height) + gap;
}
// Only the distributed axis is compared. If every item is within 0.01 of its target, no history
// entry is made.
if (items.Select((item, index) => horizontal ? Math.Abs(item.X - positions[index].X) : Math.Abs(item.Y - positions[index].Y)).All(delta => delta < 0.01)) return;
SaveHistory();
for (var i = 0; i < items.Length; i++)
{
var canvas = GetElementCanvas(items[i].element) ?? DesignCanvas; var origin = GetCanvasOrigin(canvas);
Canvas.SetLeft(items[i].element, positions[i].X - origin.X); Canvas.SetTop(items[i].element, positions[i].Y - origin.Y);
}
UpdatePropertyGrid(); UpdateSelectionOverlay(); UpdateStatus(); MarkDirty();
}
/// <summary>
/// Moving the element to the end of its canvas's Children draws it above its siblings.
/// </summary>
void Toolbar_BringFront_Click(object sender, RoutedEventArgs e)
{
if (_selectedElement == null || IsMainWindow(_selectedElement) || IsEditorLocked(_selectedElement)) return;
var parent = GetElementCanvas(_selectedElement) ?? DesignCanvas;
if (parent.Children.IndexOf(_selectedElement) == parent.Children.Count - 1) return;
SaveHistory(); parent.Children.Remove(_selectedElement); parent.Children.Add(_selectedElement);
RefreshLayerList(); MarkDirty();
}

/// <summary>
/// Inserting at index 0 draws the element beneath all of its siblings.
/// </summary>
void Toolbar_SendBack_Click(object sender, RoutedEventArgs e)
{
if (_selectedElement == null || IsMainWindow(_selectedElement) || IsEditorLocked(_selectedElement)) return;
var parent = GetElementCanvas(_selectedElement) ?? DesignCanvas;
if (parent.Children.IndexOf(_selectedElement) == 0) return;
SaveHistory(); parent.Children.Remove(_selectedElement); parent.Children.Insert(0, _selectedElement);
RefreshLayerList(); MarkDirty();
}

void Toolbar_MoveForward_Click(object sender, RoutedEventArgs e) => MoveSelectedLayer(1);
void Toolbar_MoveBehind_Click(object sender, RoutedEventArgs e) => MoveSelectedLayer(-1);
/// <summary>
/// ±1 moves one step within its own canvas, clamped to the child range. int.MaxValue and
/// int.MinValue jump to the top or bottom. For example, -1 at index 0 clamps to 0 and nothing
/// changes.
/// </summary>
void MoveSelectedLayer(int direction)
{
if (_selectedElement == null || IsMainWindow(_selectedElement) || IsEditorLocked(_selectedElement)) return;
var parent = GetElementCanvas(_selectedElement) ?? DesignCanvas;
var oldIndex = parent.Children.IndexOf(_selectedElement);
var targetIndex = direction == int.MaxValue ? parent.Children.Count - 1 : direction == int.MinValue ? 0 : Math.Clamp(oldIndex + direction, 0, parent.Children.Count - 1);
if (targetIndex == oldIndex) return;
SaveHistory(); parent.Children.RemoveAt(oldIndex); parent.Children.Insert(targetIndex, _selectedElement);
RefreshLayerList(); UpdateSelectionOverlay(); MarkDirty();
}
}
}
