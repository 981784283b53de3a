// Stand-in for the AvalonEdit package, written for Craft++ (only the members Craft++ calls).

using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>One entry of a <see cref="CompletionWindow"/> (implemented by DmCompletionData / DmSnippetData).</summary>
    public interface ICompletionData
    {
        /// <summary>The text the entry stands for.</summary>
        string Text { get; }

        /// <summary>What the list shows for the entry.</summary>
        object Content { get; }

        /// <summary>Shown as the entry's tooltip.</summary>
        object Description { get; }

        /// <summary>Small icon shown before the content.</summary>
        ImageSource? Image { get; }

        /// <summary>The entry with the highest priority is selected first.</summary>
        double Priority { get; }

        /// <summary>Inserts the entry, replacing <paramref name="completionSegment"/>.</summary>
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }
}
