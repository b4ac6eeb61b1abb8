// Stand-in for AvalonEdit's document: the editor's text, its lines and their offsets.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class DocumentLine(int lineNumber, int offset, int length)
{
    public int LineNumber { get; } = lineNumber;
    public int Offset { get; } = offset;
    /// <summary>Without the line's separator.</summary>
    public int Length { get; } = length;
}

public sealed class TextDocument(TextEditor editor)
{
    public string Text
    {
        get => editor.Text;
        set => editor.Text = value;
    }

    /// <summary>"\r\n", a lone "\r" and "\n" each end a line; the text after the last one is a line too.</summary>
    public int LineCount => Lines().Count;

    public DocumentLine GetLineByNumber(int number) => Lines()[number - 1];

    public string GetText(DocumentLine line) => Text.Substring(line.Offset, line.Length);

    List<DocumentLine> Lines()
    {
        var text = Text;
        var lines = new List<DocumentLine>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('\r' or '\n')) continue;
            lines.Add(new DocumentLine(lines.Count + 1, start, i - start));
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            start = i + 1;
        }
        lines.Add(new DocumentLine(lines.Count + 1, start, text.Length - start));
        return lines;
    }
}
