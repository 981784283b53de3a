/*
 * Applies edits from a property grid to designer elements. SkinPropertyEdit checks and normalizes
 * one key/value pair and updates the live WPF element to match. It then stores the final text in
 * the shared property dictionary and serializes the whole dictionary into element.Tag. For split
 * containers it records pane sizes before the change and reflows anchored canvases afterwards.
 * PropertyItem wraps one grid row: it calls a setter and rolls back to the last accepted value
 * when the setter throws. The popup hosts an editor and triggers its save handler through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using W = System.Windows;
using WF = System.Windows.Forms;
using WC = System.Windows.Controls;
using WM = System.Windows.Media;

namespace codelanguage
{
	public partial class InterfaceEditor : UserControl
	{
		private sealed partial class SkinPropertyEdit
		{
			/// <summary>
			/// The element being edited; its Tag receives the serialized form of properties after
			/// every successful Apply.
			/// </summary>
			public FrameworkElement element;
			public string key;
			public Dictionary<string, string> properties;
			public InterfaceEditor editor;

			internal void Apply(string value)
			{
				// Stays null unless an orientation or splitter edit hits a Child or SubWindow
				// border, so the later reflow only runs when old sizes were captured.
				var childSplitSizes = default(Dictionary<Canvas, CpfSize>);
				var resizingChild = element as Border;
				if (resizingChild != null && element.Uid is "Child" or "SubWindow")
				{
					if (key.Equals("orientation", StringComparison.OrdinalIgnoreCase) || key.Equals("splitter", StringComparison.OrdinalIgnoreCase))
					{
						double oldWidth = GetElementSize(resizingChild, WidthProperty);
						double oldHeight = GetElementSize(resizingChild, HeightProperty);
						// Pane sizes must be read before ConfigureChildSplit changes the layout; a
						// pane with no Tag is treated as the "left" pane.
						childSplitSizes = GetChildPaneCanvases(resizingChild).ToDictionary(pane => pane, pane => editor.GetChildPaneSize(resizingChild, pane.Tag?.ToString() ?? "left", oldWidth, oldHeight));
					}

				}
				// Every key passes this general check first; the key-specific branches below may
				// further validate or rewrite its result.
				value = ValidateSkinPropertyValue(key, value);
				if (key.Equals("html-content", StringComparison.OrdinalIgnoreCase))
				{
					// The content is stored percent-escaped, so "a b" becomes "a%20b".
					value = Uri.EscapeDataString(value);
				}
				var tabControl = element as TabControl;
				if (tabControl != null && key.Equals("tabs", StringComparison.OrdinalIgnoreCase))
				{
					// The current header is passed on to ConfigureTabPages. The stored value is
					// then rebuilt from the pages that actually exist, e.g. headers General and
					// Advanced give "General|Advanced".
					string selected = (tabControl.SelectedItem as TabItem)?.Header?.ToString() ?? "";
					ConfigureTabPages(tabControl, ParseTabPages(value), selected);
					value = string.Join("|", tabControl.Items.OfType<TabItem>().Select(item => item.Header?.ToString() ?? ""));
				}
				else
				{
					var currentTabControl = element as TabControl;
					if (currentTabControl != null && key.Equals("current-tab", StringComparison.OrdinalIgnoreCase))
					{
						// Matching ignores case and surrounding spaces, and the stored value takes
						// the header's own casing: " general " selects and stores "General".
						var pageItem = currentTabControl.Items.OfType<TabItem>().FirstOrDefault(item => string.Equals(item.Header?.ToString(), value.Trim(), StringComparison.OrdinalIgnoreCase));
						if (pageItem == null)
						{
							throw new InvalidOperationException("Current tab must match one of the configured page names.");
						}

						currentTabControl.SelectedItem = pageItem;
						value = pageItem.Header?.ToString() ?? "";
					}

				}
				var menu = element as Menu;
				if (menu != null && key.Equals("items", StringComparison.OrdinalIgnoreCase))
				{
					// The menu is built from the validated text, and that same text is what gets
					// stored.
					value = ValidateMenuTree(value);
					ConfigureMenu(menu, value);
				}
				var border = element as Border;
				if (border != null && element.Uid == "Macro")
				{
					var text = border.Child as TextBlock;
					if (text != null && key.Equals("bindings", StringComparison.OrdinalIgnoreCase))
					{
						value = ValidateMacroBindings(value);
						text.Text = FormatMacroSummary(value);
					}
				}
				if (key.Equals("is-checked", StringComparison.OrdinalIgnoreCase))
				{
					// bool.TryParse ignores case, so "TRUE" is accepted but stored as "true".
					// Elements that are neither CheckBox nor RadioButton only get the stored
					// value.
					if (!bool.TryParse(value, out bool checkedState))
					{
						throw new FormatException("Enter true or false.");
					}

					CheckBox checkBox = element as CheckBox;
					if (checkBox != null)
					{
						checkBox.IsChecked = checkedState;
					}

					RadioButton radioButton = element as RadioButton;
					if (radioButton != null)
					{
						radioButton.IsChecked = checkedState;
					}

					value = checkedState ? "true" : "false";
				}
				if (element is Border && element.Uid is "Child" or "SubWindow")
				{
					if (key.Equals("orientation", StringComparison.OrdinalIgnoreCase) || key.Equals("splitter", StringComparison.OrdinalIgnoreCase))
					{
						// Accepts horizontal or vertical in any casing and stores the text as
						// typed.
						if (key.Equals("orientation", StringComparison.OrdinalIgnoreCase) && value is not ("horizontal" or "vertical") && !value.Equals("horizontal", StringComparison.OrdinalIgnoreCase) && !value.Equals("vertical", StringComparison.OrdinalIgnoreCase))
						{
							throw new FormatException("Orientation must be horizontal or vertical.");
						}

						if (key.Equals("splitter", StringComparison.OrdinalIgnoreCase))
						{
							// Parsing uses the invariant culture, so "12.5" passes while "12,5"
							// fails. Infinite or NaN results are rejected, and the range 10 to 90
							// is inclusive.
							bool invalidSplitter = !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double splitter) || !double.IsFinite(splitter);
							if (!invalidSplitter)
							{
								invalidSplitter = splitter < 10.0 || splitter > 90.0;
							}

							if (invalidSplitter)
							{
								throw new FormatException("Split position must be from 10 to 90 percent.");
							}
						}

					}
				}
				if (key.Equals("anchor1", StringComparison.OrdinalIgnoreCase) || key.Equals("anchor2", StringComparison.OrdinalIgnoreCase))
				{
					value = ValidateAnchorPair(value);
				}
				if (key.Equals("min-width", StringComparison.OrdinalIgnoreCase) || key.Equals("max-width", StringComparison.OrdinalIgnoreCase) || key.Equals("min-height", StringComparison.OrdinalIgnoreCase) || key.Equals("max-height", StringComparison.OrdinalIgnoreCase))
				{
					// Receives the whole property dictionary while it still holds the old value
					// for this key.
					ValidateConstraintRange(properties, key, value);
				}
				if (key.Equals("min-size", StringComparison.OrdinalIgnoreCase) || key.Equals("max-size", StringComparison.OrdinalIgnoreCase))
				{
					ValidateWindowSizeRange(properties, key, value);
				}
				// These three keys are exclusive branches; each changes the live element in its
				// own way before the value is stored.
				if (key.Equals("text-color", StringComparison.OrdinalIgnoreCase))
				{
					ApplyTextColor(element, value);
				}
				else
				{
					if (key.Equals("font-family", StringComparison.OrdinalIgnoreCase))
					{
						ApplyFontFamily(element, value);
					}
					else
					{
						if (key.Equals("font-size", StringComparison.OrdinalIgnoreCase))
						{
							if (!TryParseFontSize(value, out double fontSize))
							{
								throw new FormatException("Font size must be a number from 1 to 512.");
							}

							ApplyFontSize(element, fontSize);
						}
					}
				}
				// Any exception above propagates before this point, so the dictionary and Tag keep
				// their previous value and PropertyItem can roll the grid back.
				properties[key] = value;
				// Tag is rebuilt from every property on each edit, pairs joined by ';', rather
				// than updated for the one key.
				element.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
				var childContainer = element as Border;
				if (childContainer != null && element.Uid == "Child")
				{
					// Only Child borders are re-split here, using the container's new width and
					// height; each pane is reflowed from its captured old size to its new size.
					if (key.Equals("orientation", StringComparison.OrdinalIgnoreCase) || key.Equals("splitter", StringComparison.OrdinalIgnoreCase))
					{
						ConfigureChildSplit(childContainer, properties);
						double width = GetElementSize(childContainer, WidthProperty);
						double height = GetElementSize(childContainer, HeightProperty);
						foreach (Canvas pane in GetChildPaneCanvases(childContainer))
						{
							if (childSplitSizes != null && childSplitSizes.TryGetValue(pane, out CpfSize oldSize))
							{
								editor.ReflowAnchoredCanvas(pane, oldSize, editor.GetChildPaneSize(childContainer, pane.Tag?.ToString() ?? "left", width, height), null);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Holds a container and its former dimensions so each pane's old size can be worked out
		/// later; a pane with no Tag is again treated as "left".
		/// </summary>
		private sealed class ChildPaneResize
		{
			public Border oldContainer;

			public double childWidth;

			public double childHeight;

			public InterfaceEditor editor;

			public ChildPaneResize()
			{
			}

			internal CpfSize GetOldPaneSize(Canvas pane)
			{
				return editor.GetChildPaneSize(oldContainer, pane.Tag?.ToString() ?? "left", childWidth, childHeight);
			}
		}

		/// <summary>
		/// Name matching ignores case. An element that is not a FrameworkElement counts as name ""
		/// for the selection test and as null for the primary test.
		/// </summary>
		private sealed class SelectionNameFilter
		{
			public string[] selectedNames;

			public string primaryName;

			public SelectionNameFilter()
			{
			}

			internal bool HasSelectedName(UIElement element)
			{
				return selectedNames.Contains((element as FrameworkElement)?.Name ?? "", StringComparer.OrdinalIgnoreCase);
			}

			internal bool HasPrimaryName(UIElement element)
			{
				return string.Equals((element as FrameworkElement)?.Name, primaryName, StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class ParentPaneLookup
		{
			public string parentName;

			public Border target;

			public string paneName;

			public ParentPaneLookup()
			{
			}

			/// <summary>
			/// Only Window, Child and SubWindow borders can be parents, matched by name ignoring
			/// case.
			/// </summary>
			internal bool IsParentContainer(Border candidate)
			{
				return candidate.Uid is "Window" or "Child" or "SubWindow" && string.Equals(candidate.Name, parentName, StringComparison.OrdinalIgnoreCase);
			}

			internal bool MatchesPane(Canvas canvas)
			{
				// A non-Window target accepts any canvas; a Window target accepts only the canvas
				// whose Tag equals paneName.
				return !(target.Uid == "Window") || string.Equals(canvas.Tag?.ToString(), paneName, StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class ParentPaneFilter
		{
			public Border parent;

			public string paneName;

			public ParentPaneFilter()
			{
			}

			internal bool MatchesPane(Canvas canvas)
			{
				// Same rule as ParentPaneLookup.MatchesPane, applied to an already known parent.
				return !(parent.Uid == "Window") || string.Equals(canvas.Tag?.ToString(), paneName, StringComparison.OrdinalIgnoreCase);
			}
		}
	}

	public class PropertyItem : INotifyPropertyChanged
	{
		private string _value;
		/// <summary>
		/// Last value the setter accepted without throwing; the setter restores it when a later
		/// value fails.
		/// </summary>
		private string _acceptedValue;
		private bool _isValid = true;
		private string _error = "";

		public string Name { get; }

		private readonly Action<string> Setter;

		public bool IsReadOnly { get; }

		public bool IsValid
		{
			get { return _isValid; }
			private set
			{
				_isValid = value;
				OnPropertyChanged(nameof(IsValid));
			}
		}

		public string Error
		{
			get { return _error; }
			private set
			{
				_error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		public string Value
		{
			get { return _value; }

			set
			{
				// Assigning an equal value does nothing, so the setter is not called again.
				if (_value != value)
				{
					_value = value;
					// The attempted value is announced first. On failure Value is announced again
					// with the restored text, so a bound editor snaps back while Error shows the
					// message.
					OnPropertyChanged(nameof(Value));
					try
					{
						// With no setter every value is accepted.
						Setter?.Invoke(value);
						_acceptedValue = value;
						Error = "";
						IsValid = true;
					}
					catch (Exception ex)
					{
						_value = _acceptedValue;
						OnPropertyChanged(nameof(Value));
						Error = ex.Message;
						IsValid = false;
					}
				}
			}
		}

		internal void RefreshValue(string value)
		{
			// An identical value is skipped only when the item is valid, so refreshing with the
			// same text still clears a pending error.
			if (_value == value && _isValid)
			{
				return;
			}

			// Unlike the Value setter, this path takes a value from the model and never calls the
			// setter.
			_value = value;
			_acceptedValue = value;
			OnPropertyChanged(nameof(Value));
			Error = "";
			IsValid = true;
		}

		public PropertyItem(string name, string value, Action<string> setter, bool isReadOnly = false)
		{
			Name = name;
			_value = value;
			_acceptedValue = value;
			Setter = setter;
			IsReadOnly = isReadOnly;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string prop)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
		}
	}

	public partial class InterfaceEditorPopup : Window
	{
		public InterfaceEditorPopup()
		{
			InitializeComponent();
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			Grid grid = Content as Grid;
			// Expects the editor as the first child of the root Grid; with any other layout the
			// button does nothing.
			if (grid != null && grid.Children.Count > 0)
			{
				InterfaceEditor editor = grid.Children[0] as InterfaceEditor;
				if (editor != null)
				{
					// Access private method Toolbar_Save_Click
					var toolbarMethod = typeof(InterfaceEditor).GetMethod("Toolbar_Save_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
					// The popup is passed as sender. If the method is not found, toolbarMethod is
					// null and nothing is saved.
					toolbarMethod?.Invoke(editor, new object[] { this, new RoutedEventArgs() });
				}
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
