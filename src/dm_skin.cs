using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
#if WINDOWS
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
#endif

namespace codelanguage
{
    /// <summary>
    /// This system is a "Skin and DM Emulation System". It is designed as a service layer
    /// that handles two specific tasks:
    /// 1. Skinning: Changing appearance of UI elements (Windows, Maps, Outputs) and their properties dynamically.
    /// 2. DM Emulation: Providing the "winset" and "winget" and "winexists" built-in functions 
    ///    that DreamMaker uses to manipulate the interface at runtime.
    /// It acts as a "Controller" for the UI, processing the parameter strings sent
    /// by the runtime and applying them to internal control definitions.
    /// </summary>
    public class DmSkinSystem
    {
        public enum SkinControlType
        {
            Window,
            Map,
            Output,
            Input,
            Info,
            Browser,
            Label,
            Button,
            Child,
            Bar,
            Grid,
            Tab,
            Canvas
        }

        public class SkinControl
        {
            public string Id { get; set; } = "";
            public SkinControlType ControlType { get; set; } = SkinControlType.Output;
            public Dictionary<string, string> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>What winset and winshow set since the control was registered; its element shows them when it is bound.</summary>
            public Dictionary<string, string> Changes { get; } = new(StringComparer.OrdinalIgnoreCase);

#if WINDOWS
            public FrameworkElement? Element { get; set; }
#endif

            public string Get(string key, string defaultVal = "")
            {
                return Properties.TryGetValue(key, out var val) ? val : defaultVal;
            }

            public void Set(string key, string value)
            {
                Properties[key] = Changes[key] = value;
            }
        }

        private static DmSkinSystem? _instance;
        public static DmSkinSystem Current => _instance ??= new DmSkinSystem();

        // All registered UI controls
        private readonly ConcurrentDictionary<string, SkinControl> _controls = new(StringComparer.OrdinalIgnoreCase);

        // Visibility state
        private readonly ConcurrentDictionary<string, bool> _visibility = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The interface document the current controls were registered from (null while the default skin stands).</summary>
        public DmfInterfaceDocument? Document { get; private set; }

        // Raised by NotifyBrowserReady with the id of the browser control.
        public event Action<string>? BrowserReady;

        // Raised by Winclone with the clone's element (its template's under the clone's id), which the Document now holds.
        public event Action<CpfControl>? Cloned;

        public DmSkinSystem()
        {
            RegisterDefaultSkin();
        }

        private void RegisterDefaultSkin()
        {
            // main – root window container
            AddControl("main", SkinControlType.Window, new Dictionary<string, string>
            {
                ["title"] = "Craft++ World",
                ["size"] = "800x600",
                ["min-size"] = "400x300",
                ["can-resize"] = "true",
                ["icon"] = "",
                ["menu"] = "",
                ["background-color"] = "#000000",
                ["is-default"] = "true",
                ["titlebar"] = "true",
                ["macro"] = "default"
            });

            // map – left panel
            AddControl("map", SkinControlType.Map, new Dictionary<string, string>
            {
                ["pos"] = "0,0",
                ["size"] = "480x480",
                ["anchor1"] = "0,0",
                ["anchor2"] = "80,100",
                ["is-visible"] = "true",
                ["zoom"] = "0",
                ["is-default"] = "true",
                ["scrollbar-x"] = "false",
                ["scrollbar-y"] = "false",
                ["icon-size"] = "32",
                ["tile-movement"] = "true",
                ["letterbox"] = "true",
                ["zoom-mode"] = "normal",
                ["left-click-only"] = "false",
                ["allow-default-scroll"] = "true"
            });

            // output – output console (right panel top)
            AddControl("output", SkinControlType.Output, new Dictionary<string, string>
            {
                ["pos"] = "480,0",
                ["size"] = "320x432",
                ["anchor1"] = "80,0",
                ["anchor2"] = "100,72",
                ["is-visible"] = "true",
                ["font-family"] = "Verdana",
                ["font-size"] = "13",
                ["background-color"] = "#000000",
                ["color"] = "#FFFFFF",
                ["link-color"] = "#00AAFF",
                ["is-default"] = "true",
                ["highlight-color"] = "#FFFF00",
                ["flashback"] = "false",
                ["select-color"] = "#1A1A80",
                ["enable-http-links"] = "true"
            });

            // input – command input box (right panel)
            AddControl("input", SkinControlType.Input, new Dictionary<string, string>
            {
                ["pos"] = "480,432",
                ["size"] = "320x24",
                ["anchor1"] = "80,72",
                ["anchor2"] = "100,100",
                ["is-visible"] = "true",
                ["font-family"] = "Verdana",
                ["font-size"] = "13",
                ["background-color"] = "#1A1A1A",
                ["color"] = "#FFFFFF",
                ["max-history"] = "100",
                ["command"] = ""
            });

            // info – info panel (right panel bottom)
            AddControl("info", SkinControlType.Info, new Dictionary<string, string>
            {
                ["pos"] = "480,456",
                ["size"] = "320x144",
                ["anchor1"] = "80,76",
                ["anchor2"] = "100,100",
                ["is-visible"] = "true",
                ["background-color"] = "#1A1A1A",
                ["font-family"] = "Verdana",
                ["font-size"] = "13",
                ["tab-text-color"] = "#FFFFFF",
                ["is-default"] = "true",
                ["tab-background-color"] = "#2A2A2A"
            });

            // browser – HTML panel (hidden by default)
            AddControl("browser", SkinControlType.Browser, new Dictionary<string, string>
            {
                ["pos"] = "0,480",
                ["size"] = "800x120",
                ["anchor1"] = "0,80",
                ["anchor2"] = "100,100",
                ["is-visible"] = "false",
                ["on-close"] = "",
                ["can-close"] = "false",
                ["browser-options"] = "",
                ["inner-background-color"] = "",
                ["mouse-pos"] = "0,0",
                ["inner-mouse-pos"] = "0,0",
                ["outer-mouse-pos"] = "0,0"
            });
        }

        /// <summary>
        /// Winset: Updates properties for a given control ID.
        /// paramString is a semicolon-separated list of "key=value" pairs.
        /// </summary>
        public void Winset(string controlId, string paramString)
        {
            var props = ParseParams(paramString);
            if (string.IsNullOrEmpty(controlId) || controlId == ".")
            {
                // "control.param=value" sets the named control; a plain "param=value" applies to all controls
                foreach (var group in props.GroupBy(kv => kv.Key.LastIndexOf('.') is var dot and > 0 ? kv.Key[..dot] : ""))
                {
                    var values = group.ToDictionary(kv => kv.Key[(kv.Key.LastIndexOf('.') + 1)..], kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                    foreach (var ctrl in group.Key.Length > 0 ? new[] { GetOrCreate(group.Key) } : _controls.Values.ToArray())
                    {
                        ApplyProperties(ctrl, values);
                    }
                }
            }
            else
            {
                var ctrl = GetOrCreate(controlId);
                ApplyProperties(ctrl, props);
            }
        }

        /// <summary>
        /// Winget: Returns the value of a single requested property, or a semicolon-separated
        /// string of "key=value" pairs when several properties are requested.
        /// </summary>
        public string Winget(string controlId, string paramString)
        {
            if (string.IsNullOrEmpty(controlId))
            {
                return "";
            }

            if (!_controls.TryGetValue(controlId, out var ctrl))
            {
                return "";
            }

            var keys = paramString.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim()).ToList();

            if (keys.Count == 1)
            {
                return ctrl.Get(keys[0]);
            }

            var parts = keys.Select(k => $"{k}={ctrl.Get(k)}");
            return string.Join(";", parts);
        }

        /// <summary>
        /// Winexists: Returns true if a control with the given ID is registered.
        /// </summary>
        public bool Winexists(string controlId)
        {
            return !string.IsNullOrEmpty(controlId) && _controls.ContainsKey(controlId);
        }

        /// <summary>
        /// Winshow: Makes a control visible or hidden.
        /// </summary>
        public void Winshow(string controlId, bool show)
        {
            if (string.IsNullOrEmpty(controlId))
            {
                return;
            }

            _visibility[controlId] = show;

            if (_controls.TryGetValue(controlId, out var ctrl))
            {
                ctrl.Set("is-visible", show ? "true" : "false");
                ApplyVisibility(ctrl, show);
            }
        }

        /// <summary>
        /// Winclone: Creates a copy of an existing control with a new ID.
        /// </summary>
        public bool Winclone(string sourceId, string destinationId)
        {
            if (string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(destinationId))
            {
                return false;
            }

            if (!_controls.TryGetValue(sourceId, out var source))
            {
                return false;
            }

            var clone = new SkinControl
            {
                Id = destinationId,
                ControlType = source.ControlType
            };
            foreach (var kv in source.Properties)
            {
                clone.Properties[kv.Key] = kv.Value;
            }

            foreach (var kv in source.Changes)
            {
                clone.Changes[kv.Key] = kv.Value;
            }

            _controls[destinationId] = clone;

            // The clone stands in the document as its template does, so the Seeker builds it with the same builder.
            if (Document?.Elements.FirstOrDefault(e => string.Equals(e.Id, sourceId, StringComparison.OrdinalIgnoreCase)) is { } template)
            {
                var element = new CpfControl { Type = template.Type, Id = destinationId, Left = template.Left, Top = template.Top, Width = template.Width, Height = template.Height, Text = template.Text, Source = template.Source, Background = template.Background, Properties = template.Properties };
                Document.Elements.RemoveAll(e => string.Equals(e.Id, destinationId, StringComparison.OrdinalIgnoreCase));
                Document.Elements.Add(element);
                Cloned?.Invoke(element);
            }

            if (_visibility.TryGetValue(sourceId, out var vis))
            {
                _visibility[destinationId] = vis;
            }

            return true;
        }

        public SkinControl? GetControl(string controlId)
        {
            return _controls.TryGetValue(controlId, out var ctrl) ? ctrl : null;
        }

        /// <summary>Returns all registered skin controls.</summary>
        public IEnumerable<SkinControl> GetAllControls() => _controls.Values;

        // ── Ids of the controls of each type that are marked as default.
        public string DefaultOutputControlId => _controls.Values
            .FirstOrDefault(c => c.ControlType == SkinControlType.Output &&
                                 string.Equals(c.Get("is-default", ""), "true", StringComparison.OrdinalIgnoreCase))?.Id;

        public string DefaultMapControlId => _controls.Values
            .FirstOrDefault(c => c.ControlType == SkinControlType.Map &&
                                 string.Equals(c.Get("is-default", ""), "true", StringComparison.OrdinalIgnoreCase))?.Id;

        public string DefaultInfoControlId => _controls.Values
            .FirstOrDefault(c => c.ControlType == SkinControlType.Info &&
                                 string.Equals(c.Get("is-default", ""), "true", StringComparison.OrdinalIgnoreCase))?.Id;

        /// <summary>
        /// Raises BrowserReady for the given control ID.
        /// </summary>
        public void NotifyBrowserReady(string controlId = "browser")
        {
            BrowserReady?.Invoke(controlId);
        }

        /// <summary>
        /// Associates a live WPF FrameworkElement with the skin control for real-time updates.
        /// </summary>
#if WINDOWS
        public void BindElement(string controlId, FrameworkElement element)
        {
            var ctrl = GetOrCreate(controlId);
            ctrl.Element = element;
            // What the world set before the element stood reaches it as a later winset would.
            ApplyProperties(ctrl, new Dictionary<string, string>(ctrl.Changes, StringComparer.OrdinalIgnoreCase));
        }
#endif

        /// <summary>
        /// Registers the controls of a loaded interface document (the world's own skin) in place of the current ones.
        /// </summary>
        public void RegisterSkin(DmfInterfaceDocument document)
        {
            _controls.Clear();
            _visibility.Clear();
            Document = document;
            foreach (var element in document.Elements)
            {
                var props = DmfInterfaceDocument.ParseProperties(element.Properties);
                props["pos"] = FormattableString.Invariant($"{element.Left:0.##},{element.Top:0.##}");
                props["size"] = FormattableString.Invariant($"{element.Width:0.##}x{element.Height:0.##}");
                if (!string.IsNullOrEmpty(element.Text)) props[element.Type is "Window" or "SubWindow" ? "title" : "text"] = element.Text;
                if (!string.IsNullOrEmpty(element.Background)) props["background-color"] = element.Background;
                if (!string.IsNullOrEmpty(element.Source)) props["macro"] = element.Source;
                var typeName = element.Type switch { "SubWindow" => "Window", "Checkbox" or "Radio" => "Button", "Tabs" => "Tab", "Panel" => "Child", _ => element.Type };
                AddControl(element.Id, Enum.TryParse<SkinControlType>(typeName, true, out var type) ? type : SkinControlType.Canvas, props);
            }
        }

        /// <summary>
        /// Resets the skin system to defaults.
        /// </summary>
        public void Reset()
        {
            _controls.Clear();
            _visibility.Clear();
            Document = null;
            RegisterDefaultSkin();
        }

        /// <summary>
        /// The world's skin file: the first one in the resource folder's "resource" directory, else in the project folder
        /// ("interface.*" before others); null when the world has none.
        /// </summary>
        public static string? FindSkinFile(string? resourcePath, string? projectPath)
        {
            var extensions = new[] { ".cpf", ".cskin", ".dmsk", ".dmf" };
            string? Find(string? directory) => string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ? null
                : Directory.EnumerateFiles(directory, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(file => Path.GetFileName(file).StartsWith("interface.", StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
            return Find(string.IsNullOrWhiteSpace(resourcePath) ? null : Path.Combine(resourcePath, "resource")) ?? Find(projectPath);
        }

        /// <summary>Reads a skin file and registers its controls in place of the current ones.</summary>
        public DmfInterfaceDocument LoadSkin(string skinPath)
        {
            var document = DmfInterfaceDocument.Parse(File.ReadAllText(skinPath));
            RegisterSkin(document);
            return document;
        }

        // ==== Private helpers ====

        private void AddControl(string id, SkinControlType type, Dictionary<string, string> defaults)
        {
            var ctrl = new SkinControl { Id = id, ControlType = type };
            foreach (var kv in defaults)
            {
                ctrl.Properties[kv.Key] = kv.Value;
            }

            _controls[id] = ctrl;
        }

        private SkinControl GetOrCreate(string id)
        {
            if (!_controls.TryGetValue(id, out var ctrl))
            {
                ctrl = new SkinControl { Id = id, ControlType = SkinControlType.Output };
                _controls[id] = ctrl;
            }

            return ctrl;
        }

        private static void ApplyProperties(SkinControl ctrl, Dictionary<string, string> props)
        {
            foreach (var kv in props)
            {
                ctrl.Set(kv.Key, kv.Value);
            }

#if WINDOWS
            // Also apply to the live WPF element if bound
            if (ctrl.Element == null)
            {
                return;
            }

            try
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    if (props.TryGetValue("is-visible", out var vis))
                    {
                        ctrl.Element.Visibility = vis.Equals("true", StringComparison.OrdinalIgnoreCase)
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                    }

                    if (props.TryGetValue("background-color", out var bg))
                    {
                        var col = ParseColor(bg);
                        if (col.HasValue)
                        {
                            if (ctrl.Element is Panel p)
                            {
                                p.Background = new SolidColorBrush(col.Value);
                            }
                        }
                    }

                    if (props.TryGetValue("title", out var title) && ctrl.Element is Window window)
                    {
                        window.Title = title;
                    }

                    if (props.TryGetValue("size", out var sz))
                    {
                        var parts = sz.Split('x');
                        if (parts.Length == 2 && double.TryParse(parts[0], out var w) &&
                            double.TryParse(parts[1], out var h))
                        {
                            ctrl.Element.Width = w;
                            ctrl.Element.Height = h;
                        }
                    }

                    if (!props.TryGetValue("pos", out var pos))
                    {
                        return;
                    }

                    var coords = pos.Split(',');
                    if (coords.Length != 2 || !double.TryParse(coords[0], out var x) ||
                        !double.TryParse(coords[1], out var y))
                    {
                        return;
                    }

                    Canvas.SetLeft(ctrl.Element, x);
                    Canvas.SetTop(ctrl.Element, y);
                }), Array.Empty<object>());
            }
            catch
            {
            }
#endif
        }

        private static void ApplyVisibility(SkinControl ctrl, bool show)
        {
#if WINDOWS
            if (ctrl.Element == null)
            {
                return;
            }

            try
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Func<Visibility>(() =>
                    ctrl.Element.Visibility = show ? Visibility.Visible : Visibility.Collapsed), Array.Empty<object>());
            }
            catch
            {
            }
#endif
        }

        /// <summary>
        /// Parse "key1=val1;key2=val2" parameter strings into a dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseParams(string paramString)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var parts = paramString.Split(new[] { ';', '&' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var key = part[..eq].Trim();
                var val = part[(eq + 1)..].Trim();
                result[key] = Uri.UnescapeDataString(val);
            }

            return result;
        }

#if WINDOWS
        /// <summary>
        /// Parse a "#"-prefixed color string into System.Windows.Media.Color.
        /// </summary>
        private static Color? ParseColor(string hex)
        {
            if (!hex.StartsWith("#"))
            {
                return null;
            }

            try
            {
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return null;
            }
        }
#endif
    }
}
