using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace codelanguage;

/// <summary>
/// Visual theme manager for CodeLanguage IDE.
/// Supports multiple themes including BYOND 516.1648 style (dark grey/black),
/// VS Dark, VS Light, and Classic BYOND.
/// </summary>
public class VisualThemeManager
{
    public enum Theme
    {
        BYOND_DARK,
        VS_DARK,
        VS_LIGHT,
        CLASSIC_BYOND
    }

    private static Theme _currentTheme = Theme.BYOND_DARK;

    // BYOND 516.1648 style colors - Dark grey/black theme matching Dream Maker
    private static readonly Dictionary<string, Color> BYOND_DARK_COLORS = new()
    {
        // Background colors - BYOND's signature dark grey
        { "Background", Color.FromRgb(30, 30, 30) },           // BYOND #1e1e1e
        { "SurfaceDark", Color.FromRgb(21, 21, 21) },          // BYOND #151515
        { "SurfaceLight", Color.FromRgb(37, 37, 38) },         // BYOND #252526
        { "Border", Color.FromRgb(60, 60, 60) },               // BYOND #3c3c3c
        { "BorderLight", Color.FromRgb(85, 85, 85) },          // BYOND #555555

        // Text colors
        { "Text", Color.FromRgb(212, 212, 212) },              // BYOND #d4d4d4
        { "TextMuted", Color.FromRgb(136, 136, 136) },         // BYOND #888888
        { "TextDisabled", Color.FromRgb(85, 85, 85) },         // BYOND #555555

        // Accent colors - BYOND traditional blue
        { "Accent1", Color.FromRgb(0, 122, 204) },             // BYOND #007acc - Primary blue
        { "Accent2", Color.FromRgb(0, 152, 255) },             // BYOND #0098ff - Light blue
        { "AccentActive", Color.FromRgb(0, 90, 158) },         // BYOND #005a9e - Dark blue

        // Syntax highlighting colors - BYOND 515 style
        { "Keyword", Color.FromRgb(86, 156, 214) },            // BYOND #569cd6 - Blue
        { "Type", Color.FromRgb(78, 201, 176) },               // BYOND #4ec9b0 - Teal
        { "String", Color.FromRgb(206, 145, 120) },            // BYOND #ce9178 - Orange
        { "Comment", Color.FromRgb(106, 147, 117) },           // BYOND #6a9375 - Green
        { "Number", Color.FromRgb(181, 206, 168) },            // BYOND #b5cea8 - Light green
        { "Operator", Color.FromRgb(212, 212, 212) },          // BYOND #d4d4d4 - Light grey
        { "Identifier", Color.FromRgb(156, 216, 255) },        // BYOND #9cd8ff - Light blue
        { "Punctuation", Color.FromRgb(212, 212, 212) },       // BYOND #d4d4d4 - Light grey
        { "BuiltinProc", Color.FromRgb(215, 186, 149) },       // BYOND #d7ba95 - Gold
        { "Variable", Color.FromRgb(156, 216, 255) },          // BYOND #9cd8ff - Light blue
        { "Preprocessor", Color.FromRgb(197, 134, 192) },      // BYOND #c586c0 - Purple

        // Code editor colors
        { "LineNumberBackground", Color.FromRgb(30, 30, 30) },  // BYOND #1e1e1e
        { "LineNumberText", Color.FromRgb(85, 85, 85) },       // BYOND #555555
        { "LineHighlight", Color.FromRgb(41, 41, 41) },         // BYOND #292929
        { "Breakpoint", Color.FromRgb(244, 68, 68) },           // BYOND #f44444
        { "BreakpointDisabled", Color.FromRgb(119, 68, 68) },   // BYOND #774444
        { "CurrentLine", Color.FromRgb(38, 69, 111) },         // BYOND #26456f
        { "Selection", Color.FromRgb(38, 69, 111) },            // BYOND #26456f
        { "FindHighlight", Color.FromRgb(90, 72, 0) },          // BYOND #5a4800

        // Status colors
        { "Success", Color.FromRgb(78, 201, 176) },            // BYOND #4ec9b0 - Teal
        { "Error", Color.FromRgb(244, 68, 68) },                // BYOND #f44444 - Red
        { "Warning", Color.FromRgb(205, 200, 80) },            // BYOND #cdc850 - Yellow
        { "Info", Color.FromRgb(0, 154, 205) }                   // BYOND #009acd - Cyan
    };

    // VS Light theme colors
    private static readonly Dictionary<string, Color> VS_LIGHT_COLORS = new()
    {
        { "Background", Color.FromRgb(250, 250, 250) },
        { "SurfaceDark", Color.FromRgb(224, 224, 224) },
        { "SurfaceLight", Color.FromRgb(255, 255, 255) },
        { "Border", Color.FromRgb(192, 192, 192) },
        { "BorderLight", Color.FromRgb(208, 208, 208) },
        { "Text", Color.FromRgb(32, 32, 32) },
        { "TextMuted", Color.FromRgb(96, 96, 96) },
        { "TextDisabled", Color.FromRgb(160, 160, 160) },
        { "Accent1", Color.FromRgb(0, 122, 255) },
        { "Accent2", Color.FromRgb(0, 176, 255) },
        { "AccentActive", Color.FromRgb(0, 96, 204) },
        { "Keyword", Color.FromRgb(0, 69, 170) },
        { "Type", Color.FromRgb(0, 128, 128) },
        { "String", Color.FromRgb(192, 64, 0) },
        { "Comment", Color.FromRgb(0, 128, 0) },
        { "Number", Color.FromRgb(0, 96, 96) },
        { "Operator", Color.FromRgb(64, 64, 64) },
        { "Identifier", Color.FromRgb(0, 0, 128) },
        { "Punctuation", Color.FromRgb(64, 64, 64) },
        { "BuiltinProc", Color.FromRgb(170, 96, 0) },
        { "Variable", Color.FromRgb(0, 0, 128) },
        { "Preprocessor", Color.FromRgb(128, 0, 128) },
        { "LineNumberBackground", Color.FromRgb(224, 224, 224) },
        { "LineNumberText", Color.FromRgb(112, 112, 112) },
        { "LineHighlight", Color.FromRgb(255, 255, 204) },
        { "Breakpoint", Color.FromRgb(255, 68, 68) },
        { "BreakpointDisabled", Color.FromRgb(204, 68, 68) },
        { "CurrentLine", Color.FromRgb(192, 216, 255) },
        { "Selection", Color.FromRgb(176, 208, 255) },
        { "FindHighlight", Color.FromRgb(255, 255, 128) },
        { "Success", Color.FromRgb(0, 128, 0) },
        { "Error", Color.FromRgb(255, 0, 0) },
        { "Warning", Color.FromRgb(255, 165, 0) },
        { "Info", Color.FromRgb(0, 64, 128) }
    };

    // VS Dark theme colors
    private static readonly Dictionary<string, Color> VS_DARK_COLORS = new(BYOND_DARK_COLORS)
    {
        // Override syntax colors to match VS Dark theme
        ["Keyword"] = Color.FromRgb(86, 156, 214),    // VS Blue
        ["String"] = Color.FromRgb(206, 145, 120),    // VS Orange
        ["Comment"] = Color.FromRgb(106, 147, 117),   // VS Green
        ["Number"] = Color.FromRgb(181, 206, 168),    // VS Light Green
        ["Identifier"] = Color.FromRgb(156, 216, 255) // VS Blue
    };

    // Classic BYOND theme colors
    private static readonly Dictionary<string, Color> CLASSIC_BYOND_COLORS = new()
    {
        { "Background", Color.FromRgb(8, 8, 8) },
        { "SurfaceDark", Color.FromRgb(0, 0, 0) },
        { "SurfaceLight", Color.FromRgb(32, 32, 32) },
        { "Border", Color.FromRgb(64, 64, 64) },
        { "BorderLight", Color.FromRgb(96, 96, 96) },
        { "Text", Color.FromRgb(255, 255, 255) },
        { "TextMuted", Color.FromRgb(128, 128, 128) },
        { "TextDisabled", Color.FromRgb(64, 64, 64) },
        { "Accent1", Color.FromRgb(0, 128, 255) },
        { "Accent2", Color.FromRgb(0, 160, 255) },
        { "AccentActive", Color.FromRgb(0, 96, 170) },
        { "Keyword", Color.FromRgb(0, 255, 255) },    // Cyan
        { "Type", Color.FromRgb(0, 255, 255) },       // Cyan
        { "String", Color.FromRgb(255, 255, 0) },     // Yellow
        { "Comment", Color.FromRgb(0, 255, 0) },      // Green
        { "Number", Color.FromRgb(255, 255, 255) },
        { "Operator", Color.FromRgb(255, 255, 255) },
        { "Identifier", Color.FromRgb(255, 255, 255) },
        { "Punctuation", Color.FromRgb(255, 255, 255) },
        { "BuiltinProc", Color.FromRgb(255, 255, 0) },
        { "Variable", Color.FromRgb(255, 255, 255) },
        { "Preprocessor", Color.FromRgb(255, 0, 255) },
        { "LineNumberBackground", Color.FromRgb(8, 8, 8) },
        { "LineNumberText", Color.FromRgb(64, 64, 64) },
        { "LineHighlight", Color.FromRgb(21, 21, 21) },
        { "Breakpoint", Color.FromRgb(255, 0, 0) },
        { "BreakpointDisabled", Color.FromRgb(128, 0, 0) },
        { "CurrentLine", Color.FromRgb(0, 64, 128) },
        { "Selection", Color.FromRgb(0, 64, 128) },
        { "FindHighlight", Color.FromRgb(128, 96, 0) },
        { "Success", Color.FromRgb(0, 255, 0) },
        { "Error", Color.FromRgb(255, 0, 0) },
        { "Warning", Color.FromRgb(255, 255, 0) },
        { "Info", Color.FromRgb(0, 128, 255) }
    };

    /// <summary>
    /// Sets the active theme.
    /// </summary>
    public static void SetTheme(Theme theme)
    {
        _currentTheme = theme;
    }

    /// <summary>
    /// Gets the current theme.
    /// </summary>
    public static Theme CurrentTheme => _currentTheme;

    /// <summary>
    /// Gets a color from the active theme.
    /// </summary>
    public static Color GetColor(string colorName)
    {
        return _currentTheme switch
        {
            Theme.BYOND_DARK => GetFromDict(BYOND_DARK_COLORS, colorName),
            Theme.VS_DARK => GetFromDict(VS_DARK_COLORS, colorName),
            Theme.VS_LIGHT => GetFromDict(VS_LIGHT_COLORS, colorName),
            Theme.CLASSIC_BYOND => GetFromDict(CLASSIC_BYOND_COLORS, colorName),
            _ => Colors.White
        };
    }

    private static Color GetFromDict(Dictionary<string, Color> dict, string name)
    {
        return dict.TryGetValue(name, out var color) ? color : Colors.White;
    }

    /// <summary>
    /// Gets a SolidColorBrush from the active theme.
    /// </summary>
    public static Brush GetBrush(string colorName)
    {
        var brush = new SolidColorBrush(GetColor(colorName));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Gets syntax highlighting color for a specific token type.
    /// </summary>
    public static Color GetSyntaxColor(HighlightTokenType tokenType)
    {
        return tokenType switch
        {
            HighlightTokenType.Keyword => GetColor("Keyword"),
            HighlightTokenType.Type => GetColor("Type"),
            HighlightTokenType.String => GetColor("String"),
            HighlightTokenType.Comment => GetColor("Comment"),
            HighlightTokenType.Number => GetColor("Number"),
            HighlightTokenType.Operator => GetColor("Operator"),
            HighlightTokenType.Identifier => GetColor("Identifier"),
            HighlightTokenType.Punctuation => GetColor("Punctuation"),
            HighlightTokenType.BuiltinProc => GetColor("BuiltinProc"),
            HighlightTokenType.Variable => GetColor("Variable"),
            HighlightTokenType.Preprocessor => GetColor("Preprocessor"),
            _ => GetColor("Text")
        };
    }

    /// <summary>
    /// Gets style for specific UI element type.
    /// </summary>
    public static (Color Foreground, Color Background, double FontSize) GetElementStyle(string elementType)
    {
        return elementType switch
        {
            "CodeEditor" => (GetColor("Text"), GetColor("Background"), 12),
            "LineNumber" => (GetColor("LineNumberText"), GetColor("LineNumberBackground"), 11),
            "Breakpoint" => (GetColor("Breakpoint"), GetColor("Background"), 12),
            "CurrentExecutionLine" => (GetColor("Text"), GetColor("CurrentLine"), 12),
            "CompletionItem" => (GetColor("Text"), GetColor("SurfaceLight"), 11),
            "CompletionItemSelected" => (Colors.White, GetColor("Accent1"), 11),
            _ => (GetColor("Text"), GetColor("Background"), 12)
        };
    }
}
