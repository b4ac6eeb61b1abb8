// Stand-in for the AvalonEdit text editor, which the package registry here does not serve: a
// plain WPF text box that really edits, with the document, caret and scrolling members the Hosts
// page uses. Colouring is the renderer's part and is not rebuilt; the line transformers are kept.
using System.Windows;
using System.Windows.Controls;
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
}
