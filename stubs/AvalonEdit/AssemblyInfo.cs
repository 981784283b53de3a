// Stand-in for the AvalonEdit package, written for Craft++ (only the members Craft++ calls).
// Lets src/editorwindow.xaml write <avalonEdit:TextEditor> through the usual xmlns.

[assembly: System.Windows.Markup.XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
