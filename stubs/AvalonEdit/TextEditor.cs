// Stand-in for the AvalonEdit text editor, which the package registry here does not serve: a
// plain WPF text box that really edits, with the document, caret and scrolling members the Hosts
// page uses. Colouring is the renderer's part and is not rebuilt; the line transformers are kept.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

public sealed class TextEditorOptions
{
    public bool ConvertTabsToSpaces { get; set; } = true;
    public bool EnableHyperlinks { get; set; } = true;
    public bool EnableEmailHyperlinks { get; set; } = true;
}

public sealed class TextEditor : TextBox
{
    public TextEditor()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        TextWrapping = TextWrapping.NoWrap;
        // The caret is drawn in the text's colour, whatever the background.
        SetBinding(CaretBrushProperty, new Binding(nameof(Foreground)) { Source = this });
        Document = new TextDocument(this);
        TextArea = new TextArea(this);
    }

    public TextDocument Document { get; }
    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; } = new();
    public bool ShowLineNumbers { get; set; }
    public Brush? LineNumbersForeground { get; set; }

    public int CaretOffset
    {
        get => CaretIndex;
        set => CaretIndex = value;
    }

    /// <summary>Lines are counted from 1, as in the document.</summary>
    public new void ScrollToLine(int line) => base.ScrollToLine(line - 1);

    /// <summary>Enter ends the line with the ending the text already uses there, not always "\r\n".</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && !IsReadOnly)
        {
            SelectedText = Ending(SelectionStart);
            Select(SelectionStart + SelectionLength, 0);
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>The ending of the line at this offset; on a last line without one, the text's last ending.</summary>
    string Ending(int at)
    {
        string text = Text;
        int end = text.IndexOfAny(['\r', '\n'], at);
        if (end < 0 && text.Length > 0) end = text.LastIndexOfAny(['\r', '\n']);
        if (end < 0) return "\r\n";
        if (text[end] == '\n') return end > 0 && text[end - 1] == '\r' ? "\r\n" : "\n";
        return end + 1 < text.Length && text[end + 1] == '\n' ? "\r\n" : "\r";
    }
}
