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
			public FrameworkElement element;
			public string key;
			public Dictionary<string, string> properties;
			public InterfaceEditor editor;

			internal void Apply(string value)
			{
				var childSplitSizes = default(Dictionary<Canvas, CpfSize>);
				var resizingChild = element as Border;
				bool flag = resizingChild != null && element.Uid is "Child" or "SubWindow";
				if (flag)
				{
					bool flag2 = key.Equals("orientation", StringComparison.OrdinalIgnoreCase) || key.Equals("splitter", StringComparison.OrdinalIgnoreCase);
					if (flag2)
					{
						double oldWidth = GetElementSize(resizingChild, WidthProperty);
						double oldHeight = GetElementSize(resizingChild, HeightProperty);
						childSplitSizes = GetChildPaneCanvases(resizingChild).ToDictionary((Canvas pane) => pane, (Canvas pane) => editor.GetChildPaneSize(resizingChild, pane.Tag?.ToString() ?? "left", oldWidth, oldHeight));
					}

				}
				value = ValidateSkinPropertyValue(key, value);
				bool flag3 = key.Equals("html-content", StringComparison.OrdinalIgnoreCase);
				if (flag3)
				{
					value = Uri.EscapeDataString(value);
				}
				var tabControl = element as TabControl;
				bool flag4 = tabControl != null && key.Equals("tabs", StringComparison.OrdinalIgnoreCase);
				if (flag4)
				{
					string selected = (tabControl.SelectedItem as TabItem)?.Header?.ToString() ?? "";
					ConfigureTabPages(tabControl, ParseTabPages(value), selected);
					value = string.Join("|", tabControl.Items.OfType<TabItem>().Select((TabItem item) => item.Header?.ToString() ?? ""));
				}
				else
				{
					var tabControl2 = element as TabControl;
					bool flag5 = tabControl2 != null && key.Equals("current-tab", StringComparison.OrdinalIgnoreCase);
					if (flag5)
					{
						var pageItem = tabControl2.Items.OfType<TabItem>().FirstOrDefault((TabItem item) => string.Equals(item.Header?.ToString(), value.Trim(), StringComparison.OrdinalIgnoreCase));
						bool flag6 = pageItem == null;
						if (flag6)
						{
							throw new InvalidOperationException("Current tab must match one of the configured page names.");
						}

						tabControl2.SelectedItem = pageItem;
						value = pageItem.Header?.ToString() ?? "";
					}

				}
				var menu = element as Menu;
				bool flag7 = menu != null && key.Equals("items", StringComparison.OrdinalIgnoreCase);
				if (flag7)
				{
					value = ValidateMenuTree(value);
					ConfigureMenu(menu, value);
				}
				var border = element as Border;
				bool flag8 = border != null && element.Uid == "Macro";
				if (flag8)
				{
					var text = border.Child as TextBlock;
					bool flag9 = text != null && key.Equals("bindings", StringComparison.OrdinalIgnoreCase);
					if (flag9)
					{
						value = ValidateMacroBindings(value);
						text.Text = FormatMacroSummary(value);
					}
				}
				bool flag10 = key.Equals("is-checked", StringComparison.OrdinalIgnoreCase);
				if (flag10)
				{
					bool checkedState = default(bool);
					bool flag11 = !bool.TryParse(value, out checkedState);
					if (flag11)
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

					value = ((!checkedState) ? "false" : "true");
				}
				bool flag13 = element is Border && element.Uid is "Child" or "SubWindow";
				if (flag13)
				{
					bool flag14 = key.Equals("orientation", StringComparison.OrdinalIgnoreCase) || key.Equals("splitter", StringComparison.OrdinalIgnoreCase);
					if (flag14)
					{
						bool flag15 = key.Equals("orientation", StringComparison.OrdinalIgnoreCase) && value is not ("horizontal" or "vertical") && !value.Equals("horizontal", StringComparison.OrdinalIgnoreCase) && !value.Equals("vertical", StringComparison.OrdinalIgnoreCase);
						if (flag15)
						{
							throw new FormatException("Orientation must be horizontal or vertical.");
						}

						bool flag16 = key.Equals("splitter", StringComparison.OrdinalIgnoreCase);
						if (flag16)
						{
							double splitter = default(double);
							bool flag17 = !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out splitter) || !double.IsFinite(splitter);
							if (!flag17)
							{
								flag17 = splitter < 10.0 || splitter > 90.0;
							}

							bool flag18 = flag17;
							if (flag18)
							{
								throw new FormatException("Split position must be from 10 to 90 percent.");
							}
						}

					}
				}
				bool flag20 = key.Equals("anchor1", StringComparison.OrdinalIgnoreCase) || key.Equals("anchor2", StringComparison.OrdinalIgnoreCase);
				if (flag20)
				{
					value = ValidateAnchorPair(value);
				}
				bool flag21 = key.Equals("min-width", StringComparison.OrdinalIgnoreCase) || key.Equals("max-width", StringComparison.OrdinalIgnoreCase) || key.Equals("min-height", StringComparison.OrdinalIgnoreCase) || key.Equals("max-height", StringComparison.OrdinalIgnoreCase);
				if (flag21)
				{
					ValidateConstraintRange(properties, key, value);
				}
				bool flag22 = key.Equals("min-size", StringComparison.OrdinalIgnoreCase) || key.Equals("max-size", StringComparison.OrdinalIgnoreCase);
				if (flag22)
				{
					ValidateWindowSizeRange(properties, key, value);
				}
				bool flag23 = key.Equals("text-color", StringComparison.OrdinalIgnoreCase);
				if (flag23)
				{
					ApplyTextColor(element, value);
				}
				else
				{
					bool flag24 = key.Equals("font-family", StringComparison.OrdinalIgnoreCase);
					if (flag24)
					{
						ApplyFontFamily(element, value);
					}
					else
					{
						bool flag25 = key.Equals("font-size", StringComparison.OrdinalIgnoreCase);
						if (flag25)
						{
							double fontSize = default(double);
							bool flag26 = !TryParseFontSize(value, out fontSize);
							if (flag26)
							{
								throw new FormatException("Font size must be a number from 1 to 512.");
							}

							ApplyFontSize(element, fontSize);
						}
					}
				}
				properties[key] = value;
				element.Tag = string.Join(";", properties.Select((KeyValuePair<string, string> pair) => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
				var border2 = element as Border;
				bool flag27 = border2 != null && element.Uid == "Child";
				if (flag27)
				{
					bool flag28 = key.Equals("orientation", StringComparison.OrdinalIgnoreCase) || key.Equals("splitter", StringComparison.OrdinalIgnoreCase);
					if (flag28)
					{
						ConfigureChildSplit(border2, properties);
						double width = GetElementSize(border2, WidthProperty);
						double height = GetElementSize(border2, HeightProperty);
						foreach (Canvas pane in GetChildPaneCanvases(border2))
						{
							if (childSplitSizes != null && childSplitSizes.TryGetValue(pane, out CpfSize oldSize))
							{
								editor.ReflowAnchoredCanvas(pane, oldSize, editor.GetChildPaneSize(border2, pane.Tag?.ToString() ?? "left", width, height), null);
							}
						}
					}
				}
			}
		}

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

			internal bool IsParentContainer(Border candidate)
			{
				return candidate.Uid is "Window" or "Child" or "SubWindow" && string.Equals(candidate.Name, parentName, StringComparison.OrdinalIgnoreCase);
			}

			internal bool MatchesPane(Canvas canvas)
			{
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
				return !(parent.Uid == "Window") || string.Equals(canvas.Tag?.ToString(), paneName, StringComparison.OrdinalIgnoreCase);
			}
		}
	}

	public class PropertyItem : INotifyPropertyChanged
	{
		private string _value;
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
				if (_value != value)
				{
					_value = value;
					OnPropertyChanged(nameof(Value));
					try
					{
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
			if (_value == value && _isValid)
			{
				return;
			}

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
			if (grid != null && grid.Children.Count > 0)
			{
				InterfaceEditor editor = grid.Children[0] as InterfaceEditor;
				if (editor != null)
				{
					// Access private method Toolbar_Save_Click
					var toolbarMethod = typeof(InterfaceEditor).GetMethod("Toolbar_Save_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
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
