// Stand-in for AvalonEdit's text area and rendering: the selection look, the line transformers and
// Redraw. No visual lines are built, so a colouriser is kept but has no line parts to change.
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    public sealed class TextArea(TextEditor editor)
    {
        public TextView TextView { get; } = new(editor);

        public Brush SelectionBrush
        {
            get => editor.SelectionBrush;
            set => editor.SelectionBrush = value;
        }

        public Brush? SelectionForeground { get; set; }
        public Pen? SelectionBorder { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public sealed class TextView(TextEditor editor)
    {
        public List<DocumentColorizingTransformer> LineTransformers { get; } = [];

        /// <summary>Draws the text again, as after a change of colours.</summary>
        public void Redraw() => editor.InvalidateVisual();
    }

    public interface ITextRunConstructionContext
    {
        TextDocument Document { get; }
    }

    public sealed class TextRunProperties
    {
        public Brush? ForegroundBrush { get; private set; }
        public Typeface? Typeface { get; private set; }
        public void SetForegroundBrush(Brush brush) => ForegroundBrush = brush;
        public void SetTypeface(Typeface typeface) => Typeface = typeface;
    }

    public sealed class VisualLineElement
    {
        public TextRunProperties TextRunProperties { get; } = new();
    }

    public abstract class DocumentColorizingTransformer
    {
        protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

        protected abstract void ColorizeLine(DocumentLine line);

        /// <summary>No visual line is built here, so there is no part of one to change.</summary>
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action) { }
    }
}
