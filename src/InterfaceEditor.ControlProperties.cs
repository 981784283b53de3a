/*
 * Edits the layout and skin properties of controls selected in the interface designer. Each
 * control's skin settings live in its Tag as a semicolon-joined list of key/value pairs. That list
 * is read with ParseSkinProperties and written back with DmfInterfaceDocument.FormatProperty,
 * SetSkinProperties or UpdateTabProperties. AddSkinProperty builds one property-grid row whose
 * setter checks the new value, applies it to the Tag and to the live WPF element, and then
 * refreshes the grid, overlay and layer list. Sizes move through SetControlDimension, which clamps
 * them and reflows anchored children. Tab, menu, anchor and window-size text is checked by static
 * parsers that throw on bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace codelanguage;
public partial class InterfaceEditor : UserControl
{
	/// <summary>
	/// Finds the size an element should be laid out against. On the root DesignCanvas this is the
	/// canvas's set Width and Height. Otherwise it walks up the visual tree from the element's
	/// canvas to the nearest Border whose Uid is Window, Child or SubWindow, and asks
	/// GetChildPaneSize for that canvas's pane, using the canvas Tag as the role.
	/// </summary>
	private CpfSize GetDesignParentSize(UIElement element)
	{
		var parentCanvas = GetElementCanvas(element) ?? DesignCanvas;
		if (parentCanvas == DesignCanvas)
			return new CpfSize(
				DesignCanvas.Width,
				DesignCanvas.Height
			);

		// The walk starts at the canvas itself, so the first GetParent call already looks above
		// it.
		DependencyObject current = parentCanvas;
		while ((current = System.Windows.Media.VisualTreeHelper.GetParent(current)) != null)
		{
			// Only the first matching Border counts; an outer window never overrides an inner
			// Child or SubWindow.
			if (current is Border border && border.Uid is "Window" or "Child" or "SubWindow")
			{
				double width = GetElementSize(border, WidthProperty);
				double height = GetElementSize(border, HeightProperty);
				return GetChildPaneSize(
					border,
					parentCanvas.Tag?.ToString() ?? "left",
					width,
					height
				);
			}
		}

		// When no owning window Border is found, the measured size is used, falling back to the
		// set size while the canvas has not been laid out (ActualWidth is 0).
		return new CpfSize(
			parentCanvas.ActualWidth > 0 ? parentCanvas.ActualWidth : parentCanvas.Width,
			parentCanvas.ActualHeight > 0 ? parentCanvas.ActualHeight : parentCanvas.Height
		);
	}

	/// <summary>
	/// Moves each unlocked, non-main-window selected element to 0,0 and sizes it to its design
	/// parent. Its anchors are also rewritten to 0,0 and 100,100, the same pair that the Stretch
	/// Both Directions preset uses.
	/// </summary>
	private void ApplySelectionFillParent()
	{
		// The main window and locked elements are filtered out first, so a selection made only of
		// them changes nothing and records no history.
		var unlockedElements = _selectedElements.OfType<FrameworkElement>()
			.Where(element => !IsMainWindow(element) && !IsEditorLocked(element))
			.ToArray();
		if (unlockedElements.Length == 0)
		{
			StatusText.Text = "Select an unlocked control to fill its parent.";
			return;
		}
		// History is saved once for the whole batch, before any element is touched.
		SaveHistory();

		foreach (var element in unlockedElements)
		{
			var parent = GetDesignParentSize(element);
			Canvas.SetLeft(element, 0);
			Canvas.SetTop(element, 0);
			// The size is floored at 1, so a zero-sized parent still leaves a visible, selectable
			// element.
			element.Width = Math.Max(1, parent.Width);
			element.Height = Math.Max(1, parent.Height);
			// The Tag is parsed, the two anchor keys are overwritten, and all pairs are
			// re-serialized, so any other skin properties survive the fill.
			var values = ParseSkinProperties(element.Tag?.ToString());
			values["anchor1"] = "0,0";
			values["anchor2"] = "100,100";
			element.Tag = string.Join(";", values.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
		}

		UpdatePropertyGrid();
		UpdateSelectionOverlay();
		RefreshLayerList();
		MarkDirty();
	}

	/// <summary>
	/// Builds and opens a context menu under the anchor toolbar button. Each preset passes two x,y
	/// percentage pairs, anchor1 and anchor2, to ApplyAnchorPreset.
	/// </summary>
	private void Toolbar_Anchors_Click(object sender, RoutedEventArgs e)
	{
		var menu = new ContextMenu();
		AddContextItem(menu, "Auto anchor to nearest edges", ApplyAutoAnchors);
		menu.Items.Add(new Separator());
		// Pin presets give both anchors the same point, while Stretch presets spread the two
		// anchors apart along the stretched axis.
		AddContextItem(menu, "Pin Left + Top", () => ApplyAnchorPreset("0,0", "0,0"));
		AddContextItem(menu, "Pin Right + Top", () => ApplyAnchorPreset("100,0", "100,0"));
		AddContextItem(menu, "Pin Left + Bottom", () => ApplyAnchorPreset("0,100", "0,100"));
		AddContextItem(menu, "Pin Right + Bottom", () => ApplyAnchorPreset("100,100", "100,100"));
		AddContextItem(menu, "Pin Center", () => ApplyAnchorPreset("50,50", "50,50"));
		menu.Items.Add(new Separator());
		AddContextItem(menu, "Stretch Horizontally", () => ApplyAnchorPreset("0,0", "100,0"));
		AddContextItem(menu, "Stretch Vertically", () => ApplyAnchorPreset("0,0", "0,100"));
		AddContextItem(menu, "Stretch Both Directions", () => ApplyAnchorPreset("0,0", "100,100"));
		menu.Items.Add(new Separator());
		AddContextItem(menu, "Fill selected control(s) to parent", ApplySelectionFillParent);
		menu.PlacementTarget = BtnAnchorTools;
		menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
		menu.IsOpen = true;
	}

	/// <summary>
	/// Removes every selected element from its canvas and clears the selection and property rows.
	/// </summary>
	private void DeleteSelection()
	{
		if (_selectedElement == null) return;
		// A single locked element blocks the whole delete, so a mixed selection is never partly
		// removed.
		if (_selectedElements.Any(IsEditorLocked))
		{
			StatusText.Text = "Unlock the selected controls in Layers before deleting them.";
			return;
		}
		SaveHistory();

		// A copy is iterated because the selection list is cleared afterwards. An element with no
		// canvas parent is skipped but still drops out of the selection.
		foreach (var element in _selectedElements.ToArray())
		{
			if (GetElementCanvas(element) is Canvas parent)
				parent.Children.Remove(element);
		}

		_selectedElement = null;
		_selectedElements.Clear();
		_properties.Clear();
		UpdateSelectionOverlay();
		RefreshLayerList();
		UpdateSelectionCommands();
		UpdateStatus();
		MarkDirty();
	}

	private static bool IsMainWindow(UIElement element) =>
		element is Border border && border.Uid == "Window";

	/// <summary>
	/// A valid name starts with a letter or underscore and then holds only letters, digits, hyphens
	/// or underscores. For example, btn-ok_1 passes and 1btn fails.
	/// </summary>
	private static bool IsValidControlName(string name) =>
		!string.IsNullOrWhiteSpace(name) &&
		(char.IsLetter(name[0]) || name[0] is '_') &&
		name.Skip(1).All(character => char.IsLetterOrDigit(character) || character is '-' or '_');

	/// <summary>
	/// Turns a requested name into a valid, unused control name. When occupiedNames is given, it
	/// acts as the used set and gets the result added, so a batch of calls never hands out the same
	/// name twice. Otherwise the names of all design elements except excluding are gathered
	/// case-insensitively.
	/// </summary>
	private string CreateUniqueControlName(string requested, UIElement excluding = null,
		HashSet<string> occupiedNames = null)
	{
		// Invalid characters are stripped rather than rejected. For example, "9 box!" becomes
		// "9box", and a null request falls back to "control".
		var basis = new string((requested ?? "control").Where(
			character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
		if (basis.Length == 0)
			basis = "control";
		// A leading digit or hyphen gets an underscore prefix, so "9box" becomes "_9box" and
		// passes IsValidControlName.
		if (!char.IsLetter(basis[0]) && basis[0] != '_')
			basis = "_" + basis;
		var used = occupiedNames ?? GetAllDesignElements().Where(element => element != excluding)
			.Select(element => (element as FrameworkElement)?.Name).Where(name => !String.IsNullOrWhiteSpace(name))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (!used.Contains(basis))
		{
			occupiedNames?.Add(basis);
			return basis;
		}
		// Suffixes start at 2. If "_9box" and "_9box2" are taken, the loop stops at "_9box3".
		var index = 2;
		while (used.Contains(basis + index)) index++;
		var final = basis + index;
		occupiedNames?.Add(final);
		return final;
	}

	/// <summary>
	/// Adds one property-grid row for key, seeded from properties or defaultValue. The row's
	/// callback runs five stages: validate the input, apply it to the Tag values through
	/// SkinPropertyEdit, save history, push the value onto the live element, then write the Tag
	/// back and refresh the views.
	/// </summary>
	private void AddSkinProperty(FrameworkElement element, Dictionary<string, string> properties, string key, string defaultValue)
	{
		var value = properties.GetValueOrDefault(key, defaultValue);
		// html-content is shown percent-decoded in the grid. If decoding throws, the stored text
		// is shown as it is.
		if (key.Equals("html-content", StringComparison.OrdinalIgnoreCase))
		{
			try { value = Uri.UnescapeDataString(value); }
			catch { }
		}
		_properties.Add(new PropertyItem(key, value, nextValue =>
		{
			var trimmedKey = key.Trim();
			var trimmedValue = nextValue.Trim();
			// The comparison is against the snapshot the row was built from. Re-entering the
			// original value returns before any history or Tag change.
			if (trimmedValue.Equals(properties.GetValueOrDefault(trimmedKey, ""), StringComparison.Ordinal))
				return;
			var tagValues = ParseSkinProperties(element.Tag?.ToString());
			var cleanedValue = trimmedValue;
			string[] tabPages = null;
			// A width or height of "full" inside a canvas tagged "left or right" only repositions
			// the element. It skips the validation switch, so the text "full" is not written into
			// tagValues here.
			if ((trimmedKey.Equals("width", StringComparison.Ordinal) ||
				 trimmedKey.Equals("height", StringComparison.Ordinal)) &&
				cleanedValue.Equals("full", StringComparison.OrdinalIgnoreCase) &&
				element.Parent is Canvas { Tag: "left or right" } parent)
			{
				if (trimmedKey.Equals("width", StringComparison.Ordinal))
					Canvas.SetLeft(element, Canvas.GetLeft(parent));
				else
					Canvas.SetTop(element, 0);
			}
			else
			switch (trimmedKey)
			{
				// Only headered controls accept a title. The header gets the typed text, but the
				// value stored under title becomes "sub" or "main", chosen by whether the Tag was
				// exactly "sub".
				case "title":
					var title = element as HeaderedContentControl;
					if (title == null) throw new ArgumentException("This element does not support a title.");
					title.Header = cleanedValue;
					cleanedValue = element.Tag?.ToString() == "sub" ? "sub" : "main";
					break;
				// ParseTabPages throws on a bad list before anything is stored. current-tab keeps
				// the live selected header when there is one, and otherwise keeps the stored value
				// or falls back to the first new page.
				case "tabs":
					tabPages = ParseTabPages(cleanedValue);
					tagValues["current-tab"] = (element as TabControl)?.SelectedItem is TabItem currentTab
						? currentTab.Header?.ToString() ?? ""
						: tagValues.GetValueOrDefault("current-tab", tabPages[0]);
					goto default;
				case "min-width":
				case "max-width":
					ValidateConstraintRange(tagValues, trimmedKey, cleanedValue);
					goto default;
				case "min-height":
				case "max-height":
					ValidateConstraintRange(tagValues, trimmedKey, cleanedValue);
					goto default;
				// Window size limits are rejected on any element other than Window or SubWindow.
				// On those, the min/max pair is checked against the other stored limit.
				case "min-size":
				case "max-size":
					if (element.Uid is not ("Window" or "SubWindow"))
						throw new InvalidOperationException(trimmedKey + " applies only to Window.");
					ValidateWindowSizeRange(tagValues, trimmedKey, cleanedValue);
					goto default;
				// Anchors are normalized, so " 33.333 ,0" is stored as "33.33,0".
				case "anchor1":
				case "anchor2":
					cleanedValue = ValidateAnchorPair(cleanedValue);
					goto default;
				// Menu text is normalized by ValidateMenuTree before storage, which also rejects
				// blank or duplicate paths.
				case "menu-content":
					cleanedValue = ValidateMenuTree(cleanedValue);
					goto default;
				default:
					tagValues[trimmedKey] = cleanedValue;
					break;
			}
			// The layout is captured before Apply, so the history entry records the state before
			// the edit.
			var layoutBeforeEdit = CaptureLayout();
			new SkinPropertyEdit { element = element, key = trimmedKey, properties = tagValues, editor = this }.Apply(cleanedValue);
			// The value is read back from tagValues, so the later steps use whatever the edit left
			// there.
			cleanedValue = tagValues[trimmedKey];
			SaveHistory(layoutBeforeEdit);
			switch (trimmedKey)
			{
				case "width":
					SetControlDimension(element, WidthProperty,
						double.Parse(cleanedValue, CultureInfo.InvariantCulture));
					break;
				case "height":
					SetControlDimension(element, HeightProperty,
						double.Parse(cleanedValue, CultureInfo.InvariantCulture));
					break;
				case "x":
					// x and y are clamped against the selected element's design parent. The root
					// canvas size is used when the selection is not a FrameworkElement.
					var parentSizeX = _selectedElement is FrameworkElement selectedFramework
						? GetDesignParentSize(selectedFramework)
						: new CpfSize(DesignCanvas.Width, DesignCanvas.Height);
					Canvas.SetLeft(_selectedElement, ClampToCanvasAxis(
						double.Parse(cleanedValue, CultureInfo.InvariantCulture), _selectedElement,
						true, parentSizeX));
					MarkUserMoved(_selectedElement);
					break;
				case "y":
					var parentSizeY = _selectedElement is FrameworkElement selectedFrameworkY
						? GetDesignParentSize(selectedFrameworkY)
						: new CpfSize(DesignCanvas.Width, DesignCanvas.Height);
					Canvas.SetTop(_selectedElement, ClampToCanvasAxis(
						double.Parse(cleanedValue, CultureInfo.InvariantCulture), _selectedElement,
						false, parentSizeY));
					MarkUserMoved(_selectedElement);
					break;
			}
			switch (trimmedKey)
			{
				// Windows ignore align. Other elements need a Canvas parent, and each
				// space-separated alignment word is applied in turn to the rectangle produced by
				// the previous word.
				case "align":
					if (element.Uid is "Window" or "SubWindow") break;
					if (element.Parent is not Canvas)
						throw new InvalidOperationException("This element does not have a Canvas parent.");
					var parentCanvasSize = GetDesignParentSize(element);
					var alignedRect = new CpfRect(GetCanvasPosition(element, Canvas.LeftProperty), GetCanvasPosition(element, Canvas.TopProperty),
						element.ActualWidth > 0 ? element.ActualWidth : element.Width,
						element.ActualHeight > 0 ? element.ActualHeight : element.Height);
					foreach (var alignment in cleanedValue.Split(' ', StringSplitOptions.RemoveEmptyEntries))
						alignedRect = CpfAnchorLayout.Align([alignedRect], new CpfSize(parentCanvasSize.Width, parentCanvasSize.Height), alignment)[0];
					Canvas.SetLeft(element, alignedRect.X);
					Canvas.SetTop(element, alignedRect.Y);
					MarkUserMoved(element);
					break;
				case "tabs":
					ConfigureTabPages((TabControl)element, tabPages, tagValues["current-tab"]);
					break;
				// Rebuilds the pages from the existing headers so the selection can move. The
				// stored value is then replaced by the header actually selected, which differs
				// when no page matched and the first page was chosen.
				case "current-tab":
					if (element is TabControl tabs)
					{
						ConfigureTabPages(tabs, tabs.Items.OfType<TabItem>().Select(item => item.Header?.ToString() ?? "").ToArray(), cleanedValue);
						tagValues["current-tab"] = ((TabItem)tabs.SelectedItem).Header?.ToString() ?? cleanedValue;
					}
					break;
				case "min-width":
					element.MinWidth = double.Parse(cleanedValue, CultureInfo.InvariantCulture);
					SetControlDimension(element, WidthProperty, element.Width);
					break;
				case "max-width":
					// "none" removes the upper limit. After any limit change, the current size is
					// re-sent through SetControlDimension so it is clamped into the new range.
					element.MaxWidth = cleanedValue.Equals("none", StringComparison.OrdinalIgnoreCase)
						? double.PositiveInfinity
						: double.Parse(cleanedValue, CultureInfo.InvariantCulture);
					SetControlDimension(element, WidthProperty, element.Width);
					break;
				case "min-height":
					element.MinHeight = double.Parse(cleanedValue, CultureInfo.InvariantCulture);
					SetControlDimension(element, HeightProperty, element.Height);
					break;
				case "max-height":
					element.MaxHeight = cleanedValue.Equals("none", StringComparison.OrdinalIgnoreCase)
						? double.PositiveInfinity
						: double.Parse(cleanedValue, CultureInfo.InvariantCulture);
					SetControlDimension(element, HeightProperty, element.Height);
					break;
				case "min-size":
				case "max-size":
					// Both limits are re-read from tagValues, which already holds the edited one.
					// A missing min-size defaults to 400x300 and a missing max-size means
					// unbounded.
					var minimum = ParseSize(tagValues.GetValueOrDefault("min-size", "400x300"));
					var maximum = tagValues.GetValueOrDefault("max-size", "none")
						.Equals("none", StringComparison.OrdinalIgnoreCase)
						? new CpfSize(double.PositiveInfinity, double.PositiveInfinity)
						: ParseSize(tagValues["max-size"]);
					if (element is Border { Uid: "Window" or "SubWindow" } editedWindow)
					{
						editedWindow.MinWidth = minimum.Width;
						editedWindow.MinHeight = minimum.Height;
						// An unbounded maximum is stored on the Border as double.MaxValue, while
						// the clamp below still uses infinity.
						editedWindow.MaxWidth = double.IsInfinity(maximum.Width) ? double.MaxValue : maximum.Width;
						editedWindow.MaxHeight = double.IsInfinity(maximum.Height) ? double.MaxValue : maximum.Height;
						SetControlDimension(element, WidthProperty,
							Math.Clamp(editedWindow.Width, minimum.Width, maximum.Width));
						SetControlDimension(element, HeightProperty,
							Math.Clamp(editedWindow.Height, minimum.Height, maximum.Height));
						// Keeps the status text before its first '|' and appends the new size
						// note, so repeated edits do not pile up notes.
						StatusText.Text = StatusText.Text.Split('|')[0].Trim() + " | Window opens at " + cleanedValue;
					}
					break;
				case "visible":
					element.Visibility = cleanedValue.Equals("true", StringComparison.OrdinalIgnoreCase)
						? Visibility.Visible
						: Visibility.Collapsed;
					break;
				case "enabled":
					element.IsEnabled = cleanedValue.Equals("true", StringComparison.OrdinalIgnoreCase);
					break;
				case "locked":
					element.SetValue(EditorLockedProperty, cleanedValue.Equals("true", StringComparison.OrdinalIgnoreCase));
					UpdateSelectionCommands(); break;
				case "locked-keys":
					SetLockKeys(element, cleanedValue); break;
				// Any value other than "left or right" becomes "left between". For non-window
				// elements the Tag gets the role (or Uid plus type name) followed by the anchor
				// word.
				case "anchor":
					var anchor = cleanedValue.Equals("left or right", StringComparison.OrdinalIgnoreCase)
						? "left or right"
						: "left between";
					element.Tag = element.Uid == "Window"
						? anchor
						: tagValues.GetValueOrDefault("role", element.Uid + " " + element.GetType().Name) + " " + anchor;
					// A Border holding a Canvas is moved and resized to fixed coordinates chosen
					// by the anchor mode. Its stored width only switches between two widths,
					// depending on whether it equals "full".
					if (element is Border container && container.Child is Canvas)
					{
						Canvas.SetLeft(container, anchor == "left or right" ? 658 : 122);
						Canvas.SetTop(container, 148);
						container.Width = tagValues.GetValueOrDefault("width",
							anchor == "left or right" ? "562" : "535").Equals("full",
							StringComparison.OrdinalIgnoreCase)
							? 398 : 562;
						container.Height = anchor == "left or right" ? 296 : 315;
					}
					if (element.Parent is Canvas owner && !IsMainWindow(owner))
						MarkUserMoved(element);
					break;
			}
			// The Tag is written only after every live change succeeded. An exception thrown
			// earlier leaves the stored properties unchanged.
			SetSkinProperties(element, tagValues);
			_selectedElement.Uid = tagValues.GetValueOrDefault("id", element.Uid);
			UpdatePropertyGrid();
			UpdateSelectionOverlay();
			RefreshLayerList();
		}));
	}

	/// <summary>
	/// Splits a tab list on '|', trimming entries and dropping empty ones. It allows at most 64 KiB
	/// of text and 256 pages of up to 256 characters each, with names unique regardless of case.
	/// For example, "A| b |a" throws as a duplicate.
	/// </summary>
	private static string[] ParseTabPages(string value)
	{
		if (value.Length > 64 * 1024)
			throw new FormatException("Tab page definitions are limited to 64 KiB.");
		var pages = value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (pages.Length == 0)
			throw new FormatException("Add at least one tab page name, separated by |.");
		if (pages.Length > 256 || pages.Any(page => page.Length > 256))
			throw new FormatException("A tab control supports at most 256 page names of up to 256 characters each.");
		if (pages.Distinct(StringComparer.OrdinalIgnoreCase).Count() != pages.Length)
			throw new FormatException("Tab page names must be unique.");
		return pages;
	}

	/// <summary>
	/// A null value gives three default options. Empty entries are kept because the split has no
	/// RemoveEmptyEntries option.
	/// </summary>
	private static string[] ParseSelectOptions(string value)
	{
		var options = (value ?? "Select...|Option 1|Option 2").Split('|');
		if (options.Length > 256 || options.Any(option => option.Length > 1024))
			throw new FormatException("A select control supports at most 256 options of up to 1,024 characters each.");
		return options;
	}

	/// <summary>
	/// Replaces all tab pages with bordered blank pages and selects the page whose header matches
	/// selectedPage regardless of case, or the first page otherwise. pages must not be empty, or
	/// the Items[0] fallback throws.
	/// </summary>
	private static void ConfigureTabPages(TabControl control, IReadOnlyList<string> pages, string selectedPage)
	{
		control.Items.Clear();
		foreach (var page in pages)
			control.Items.Add(new TabItem
			{
				Header = page,
				Content = new Border
				{
					Background = Brushes.White,
					BorderBrush = Brushes.LightGray,
					BorderThickness = new Thickness(1)
				}
			});
		control.SelectedItem =
			control.Items.OfType<TabItem>().FirstOrDefault(item =>
				string.Equals(item.Header?.ToString(), selectedPage, StringComparison.OrdinalIgnoreCase)) ?? control.Items[0];
	}

	/// <summary>
	/// Rewrites the tabs and current-tab entries in the control's Tag from its live items and
	/// selection, leaving other pairs intact.
	/// </summary>
	private static void UpdateTabProperties(TabControl control)
	{
		var values = ParseSkinProperties(control.Tag?.ToString());
		values["tabs"] = string.Join("|", control.Items.OfType<TabItem>().Select(item => item.Header?.ToString() ?? ""));
		values["current-tab"] = (control.SelectedItem as TabItem)?.Header?.ToString() ?? "";
		control.Tag = string.Join(";", values.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
	}

	/// <summary>
	/// Creates a tab control from page text. Blank or invalid text falls back to "Tab 1|Tab 2"
	/// instead of throwing.
	/// </summary>
	private static TabControl CreateTabControl(double width, double height, string pageText, string selectedPage = null)
	{
		string[] pages;
		try { pages = ParseTabPages(string.IsNullOrWhiteSpace(pageText) ? "Tab 1|Tab 2" : pageText); }
		catch { pages = ["Tab 1", "Tab 2"]; }
		var tabs = new TabControl { Width = width, Height = height };
		ConfigureTabPages(tabs, pages, selectedPage ?? pages[0]);
		UpdateTabProperties(tabs);
		// Every selection change re-syncs the Tag, so clicking a tab in the designer updates the
		// stored current-tab.
		tabs.SelectionChanged += (_, _) =>
		{
			UpdateTabProperties(tabs);
		};
		return tabs;
	}

	/// <summary>
	/// Checks and normalizes a menu definition of '|'-separated paths with '&gt;'-separated labels,
	/// and returns the canonical form. For example, " File &gt; Open |Edit&gt;&gt;Undo" becomes
	/// "File&gt;Open|Edit&gt;Undo".
	/// </summary>
	private static string ValidateMenuTree(string source)
	{
		if (source.Length > 64 * 1024)
			throw new FormatException("Menu definitions are limited to 64 KiB.");
		var paths = source.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(path => string.Join(">", path.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
			.ToArray();
		// A path made only of '>' characters normalizes to an empty string and is rejected here.
		if (paths.Length == 0 || paths.Any(path => path.Length == 0))
			throw new FormatException("Add menu paths such as File>Open, separated by |.");
		if (paths.Length > 256)
			throw new FormatException("A menu supports at most 256 paths.");
		if (paths.Any(path => path.Split('>').Length > 32 ||
				path.Split('>').Any(label => label.Length > 256)))
			throw new FormatException("Menu paths support at most 32 levels with labels of up to 256 characters each.");
		if (paths.Any(path => path.Split('>').Any(string.IsNullOrWhiteSpace)))
			throw new FormatException("Menu labels cannot be blank or contain control characters.");
		// Duplicates are compared after normalization and without regard to case, so "file>open"
		// clashes with "File > Open".
		if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
			throw new FormatException("Menu paths must be unique.");
		return String.Join("|", paths);
	}

	/// <summary>
	/// Builds a short text with at most four binding rows. With six rows it shows the first four
	/// and then "+2 more".
	/// </summary>
	private static string FormatMacroSummary(string bindings)
	{
		var rows = bindings.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		return "Macro set\n" + string.Join("\n", rows.Take(4)) + (rows.Length > 4 ? $"\n+{rows.Length - 4} more" : "");
	}

	/// <summary>
	/// Width or height of 0 or less falls back to 240 by 30. Invalid item text throws from
	/// ValidateMenuTree before the menu is built.
	/// </summary>
	private static System.Windows.Controls.Menu CreateMenuControl(double width, double height, string items)
	{
		var menu = new System.Windows.Controls.Menu
		{
			Width = width > 0 ? width : 240,
			Height = height > 0 ? height : 30
		};
		var tree = ValidateMenuTree(items);
		ConfigureMenu(menu, tree);
		menu.Tag = "items=" + tree;
		return menu;
	}

	/// <summary>
	/// Rebuilds the menu tree from normalized paths, reusing items whose header matches regardless
	/// of case. For example, "File&gt;Open|File&gt;Save" yields one File item with Open and Save
	/// beneath it.
	/// </summary>
	private static void ConfigureMenu(System.Windows.Controls.Menu menu, string tree)
	{
		menu.Items.Clear();
		foreach (var path in tree.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var collection = menu.Items;
			foreach (var label in path.Split('>',
				StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				var branch = collection.OfType<System.Windows.Controls.MenuItem>()
					.FirstOrDefault(candidate => string.Equals(candidate.Header?.ToString(), label,
						StringComparison.OrdinalIgnoreCase));
				if (branch == null)
				{
					branch = new System.Windows.Controls.MenuItem { Header = label };
					collection.Add(branch);
				}
				// Descends into the matched or new item, so the next label is looked up among its
				// children.
				collection = branch.Items;
			}
		}
	}

	/// <summary>
	/// Checks that min-width does not exceed max-width (or the height pair), taking the edited
	/// value for one side and the stored value for the other. For example, setting max-width to 100
	/// passes with the default min of 16, but throws when min-width is 120.
	/// </summary>
	private static void ValidateConstraintRange(Dictionary<string, string> properties,
		string editedKey, string editedValue)
	{
		var dimension = editedKey.EndsWith("width", StringComparison.OrdinalIgnoreCase) ? "width" : "height";
		var minKey = "min-" + dimension;
		var maxKey = "max-" + dimension;
		var minimumText = editedKey.Equals(minKey, StringComparison.OrdinalIgnoreCase)
			? editedValue
			: properties.GetValueOrDefault(minKey, "16");
		var maximumText = editedKey.Equals(maxKey, StringComparison.OrdinalIgnoreCase)
			? editedValue
			: properties.GetValueOrDefault(maxKey, "none");
		// An unbounded maximum always passes.
		if (maximumText.Equals("none", StringComparison.OrdinalIgnoreCase)) return;
		// Unparseable text is not rejected here. A bad minimum counts as 16 and a bad maximum as
		// infinity, so the check passes.
		var minimum = double.TryParse(minimumText, NumberStyles.Float,
			CultureInfo.InvariantCulture, out var parsedMinimum) ? parsedMinimum : 16;
		var maximum = double.TryParse(maximumText, NumberStyles.Float,
			CultureInfo.InvariantCulture, out var parsedMaximum) ? parsedMaximum : double.PositiveInfinity;
		if (minimum > maximum)
			throw new InvalidOperationException(minKey + " cannot exceed " + maxKey + ".");
	}

	/// <summary>
	/// Same pairing as ValidateConstraintRange, but for WIDTHxHEIGHT window limits. Here an
	/// unparseable or out-of-range size throws instead of falling back.
	/// </summary>
	private static void ValidateWindowSizeRange(Dictionary<string, string> properties, string editedKey, string editedValue)
	{
		var minimumText = editedKey.Equals("min-size", StringComparison.OrdinalIgnoreCase)
			? editedValue
			: properties.GetValueOrDefault("min-size", "400x300");
		var maximumText = editedKey.Equals("max-size", StringComparison.OrdinalIgnoreCase)
			? editedValue
			: properties.GetValueOrDefault("max-size", "none");
		// With no maximum set, even a malformed min-size returns here without error.
		if (maximumText.Equals("none", StringComparison.OrdinalIgnoreCase)) return;
		if (!TryParseSizePair(minimumText, out var minWidth, out var minHeight) ||
			!TryParseSizePair(maximumText, out var maxWidth, out var maxHeight))
			throw new FormatException("Window size limits must use WIDTHxHEIGHT, such as 400x300.");
		if (maxWidth < minWidth || maxHeight < minHeight)
			throw new InvalidOperationException("Window maximum size cannot be smaller than its minimum size.");
	}

	/// <summary>
	/// Parses text such as "800x600" or "800X600". Each side must be finite, at least 200 wide and
	/// 160 high, and no more than MaximumCanvasDimension, so "150x600" returns false.
	/// </summary>
	private static bool TryParseSizePair(string text, out double width, out double height)
	{
		width = height = 0;
		var parts = text.Split('x', 'X');
		return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out width) &&
			double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height) &&
			double.IsFinite(width) && double.IsFinite(height) &&
			width >= 200 && height >= 160 && width <= DmfInterfaceDocument.MaximumCanvasDimension && height <= DmfInterfaceDocument.MaximumCanvasDimension;
	}

	/// <summary>
	/// Accepts "none" in any case, or two comma-separated percentages from 0 to 100, and returns
	/// them reformatted with invariant culture and at most two decimals.
	/// </summary>
	private static string ValidateAnchorPair(string value)
	{
		if (value.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return "none";
		var parts = value.Split(',');
		if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float,
				CultureInfo.InvariantCulture, out var x) ||
			!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
			!double.IsFinite(x) || !double.IsFinite(y) || x is < 0 or > 100 || y is < 0 or > 100)
			throw new FormatException("Anchor must be two percentages between 0 and 100, such as 0,100.");
		return string.Create(CultureInfo.InvariantCulture, $"{x:0.##},{y:0.##}");
	}

	/// <summary>
	/// Sets a width or height after clamping it to GetControlLimits. It then reflows contents in
	/// one of three ways, depending on whether the element is a Child or SubWindow container, an
	/// ordinary control, or the main window.
	/// </summary>
	private void SetControlDimension(UIElement element, DependencyProperty dimension, double value)
	{
		var limits = GetControlLimits(element);
		value = dimension == WidthProperty
			? Math.Clamp(value, limits.MinWidth, limits.MaxWidth)
			: Math.Clamp(value, limits.MinHeight, limits.MaxHeight);
		if (!IsMainWindow(element) && element is Border { Uid: "Child" or "SubWindow" } container)
		{
			var oldWidth = GetElementSize(container, WidthProperty);
			var oldHeight = GetElementSize(container, HeightProperty);
			// Pane sizes are computed before the new size is applied, because afterwards they
			// could only be derived from the new container size. Each pane canvas is keyed by its
			// Tag role.
			var oldPaneSizes = GetChildPaneCanvases(container).ToDictionary(
				canvas => canvas.Tag?.ToString() ?? "left",
				canvas => GetChildPaneSize(container, canvas.Tag?.ToString() ?? "left", oldWidth, oldHeight),
				StringComparer.OrdinalIgnoreCase);
			// After resizing, each pane is reflowed from its old pane size to the pane size
			// computed from the new container size.
			element.SetValue(dimension, value);
			var newWidth = GetElementSize(container, WidthProperty);
			var newHeight = GetElementSize(container, HeightProperty);
			foreach (var paneCanvas in GetChildPaneCanvases(container))
			{
				var paneRole = paneCanvas.Tag?.ToString() ?? "left";
				var oldPaneSize = oldPaneSizes.GetValueOrDefault(
					paneRole,
					GetChildPaneSize(container, paneRole, oldWidth, oldHeight));
				ReflowAnchoredCanvas(
					paneCanvas,
					oldPaneSize,
					GetChildPaneSize(container, paneRole, newWidth, newHeight));
			}
			UpdateSelectionOverlay();
			UpdateStatus();
			return;
		}
		// Ordinary controls are just resized, with no reflow of anything inside them.
		if (!IsMainWindow(element))
		{
			element.SetValue(dimension, value);
			return;
		}
		// For the main window, the root canvas size is read before the change so anchored content
		// can be scaled from the old size to the new one.
		var oldOwnerSize = new CpfSize(DesignCanvas.Width, DesignCanvas.Height);
		element.SetValue(dimension, value);
		var width = GetElementSize(element, WidthProperty);
		var height = GetElementSize(element, HeightProperty);
		SetDesignCanvasSize(width, height);
		// The window's own content canvas and the root DesignCanvas are both reflowed from the
		// same old and new sizes.
		if (element is Border { Child: Canvas content })
			ReflowAnchoredCanvas(content, oldOwnerSize, new CpfSize(width, height));
		ReflowAnchoredCanvas(DesignCanvas, oldOwnerSize, new CpfSize(width, height), element);
		CanvasSizeText.Text = $"{width:0} × {height:0}";
		UpdateSelectionOverlay();
		UpdateStatus();
	}
}
