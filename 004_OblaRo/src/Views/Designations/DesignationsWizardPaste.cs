using System;
using System.Windows.Controls;
using System.Windows.Documents;


namespace OblaRo.Views.Designations
{
    /// <summary>
    /// Make pasted text "do what I mean".
    /// </summary>
    internal static class DesignationsWizardPaste
    {
        private const string LineBreak = "\r\n";


        public static string KeepOnOwnLines(string pastedText, RichTextBox editor)
        {
            var selection = editor.Selection;
            return KeepOnOwnLines(
                                  pastedText,
                                  LineTextBefore(selection.Start),
                                  selection.Text,
                                  LineTextAfter(selection.End));
        }


        public static string KeepOnOwnLines(
            string pastedText,
            string lineBefore,
            string selectedText,
            string lineAfter)
        {
            // Do nothing when there is no text.
            if (string.IsNullOrEmpty(pastedText))
            {
                return pastedText;
            }

            // Some determinations to make when
            // beginning and ending lines

            var hasSelectedLineBreak = HasLineBreak(selectedText.AsSpan());

            // With no line breaks, the selection and its neighbours share one line. That line
            // begins alone only if nothing follows on it, and ends alone only if nothing precedes
            // it.
            bool
                beginsAlone,
                endsAlone;

            // Check for line breaks in the selected text
            if (hasSelectedLineBreak)
            {
                // If there are line breaks, 
                // consider only the selection

                beginsAlone = IsBlank(FirstLine(selectedText.AsSpan()));
                // If the selection spans lines, a blank first or last selected line means the
                // paste sits on its own line on that side.
                endsAlone   = IsBlank(LastLine(selectedText.AsSpan()));
            }
            else
            {
                // If there are no line breaks, 
                // consider the text around the selection

                beginsAlone = IsBlank(selectedText.AsSpan()) && IsBlank(lineAfter.AsSpan());
                endsAlone   = IsBlank(lineBefore.AsSpan()) && IsBlank(selectedText.AsSpan());
            }

            // Whether pasteboard text has its own lines already
            var hasLineBreaks = hasSelectedLineBreak || HasLineBreak(pastedText.AsSpan().Trim(LineBreak.AsSpan()));

            // Whether the selection begins on an empty line and 
            // the incoming text doesn't already begin with a line break.
            // Normal: Don't automatically begin the pasted text on a new line.
            bool paddThisLineBreak = beginsAlone &&                    // It won't have any text before it anyway
                                     !IsBlank(lineBefore.AsSpan()) &&  // Immediately before isn't blank, it's not the empty first line
                                     !IsLineBreak(pastedText[0]) &&    // The incoming text isn't already on a new line
                                     (hasLineBreaks ||                 // has line breaks
                                      IsTag(FirstLine(pastedText.AsSpan())) ||            // has a tag or
                                      IsTag(lineBefore.AsSpan()));                        // it is immediately after a tag, no blank between;

            // Whether the selection ends on it's own 
            // and the incoming text doesn't already end with a line break
            // Normal: Don't automatically end the pasted text on a new line.
            bool paddLastLineBreak = endsAlone &&                     // It won't have any text after it anyway
                                     !IsBlank(lineAfter.AsSpan()) &&  // Immediately after isn't blank, it's not the last empty line
                                     !IsLineBreak(pastedText[^1]) &&  // The incoming text isn't already on a new line
                                     (hasLineBreaks ||                // has line breaks
                                      IsTag(LastLine(pastedText.AsSpan())) ||              // has a tag or
                                      IsTag(lineAfter.AsSpan()));                          // it is immediately before a tag, no blank between;

            return (paddThisLineBreak ? LineBreak : string.Empty) +
                   pastedText +
                   (paddLastLineBreak ? LineBreak : string.Empty);
        }


        /// <returns>
        /// The text before the specified position 
        /// for the positions current line.
        /// </returns>
        private static string LineTextBefore(TextPointer position)
        {
            // A position outside a paragraph has no surrounding line text, so it is treated as
            // blank.
            return position.Paragraph is { } paragraph
                       ? // Text from the start of the paragraph to here
                       LastLine(new TextRange(paragraph.ContentStart, position).Text.AsSpan()).ToString()
                       : // This is the first paragraph, so nothing came before.
                       string.Empty;
        }


        /// <returns>
        /// The text after the specified position 
        /// for the positions current line.
        /// </returns>
        private static string LineTextAfter(TextPointer position)
        {
            return position.Paragraph is { } paragraph
                       ? // Text from here to the end of the text box
                       FirstLine(new TextRange(position, paragraph.ContentEnd).Text.AsSpan()).ToString()
                       : // This is the last paragraph, so nothing comes after.
                       string.Empty;
        }


        /// <returns>
        /// The first line of the specified text,
        /// or the entire text when there are no line breaks in it.
        /// </returns>
        private static ReadOnlySpan<char> FirstLine(ReadOnlySpan<char> text)
        {
            // A "\r\n" break is found at its '\r', so the result holds no part of the break.
            var index = text.IndexOfAny('\r', '\n');
            return index >= 0 ? text[..index] : text;
        }


        /// <returns>
        /// The last line of the specified text,
        /// or the entire text when there are no line breaks in it.
        /// </returns>
        private static ReadOnlySpan<char> LastLine(ReadOnlySpan<char> text)
        {
            var index = text.LastIndexOfAny('\r', '\n');
            // After "\r\n" the last index is the '\n', so nothing of the break is kept.
            return index >= 0 ? text[(index + 1)..] : text;
        }


        /// <returns>
        /// True when the text contains line breaks.
        /// </returns>
        private static bool HasLineBreak(ReadOnlySpan<char> text)
        {
            return text.IndexOfAny('\r', '\n') >= 0;
        }


        private static bool IsLineBreak(char c)
        {
            return c is '\n' or '\r';
        }


        /// <returns>
        /// True when the text is white space.
        /// </returns>
        private static bool IsBlank(ReadOnlySpan<char> text)
        {
            // An empty span counts as blank as well.
            return text.IsWhiteSpace();
        }


        private static bool IsTag(ReadOnlySpan<char> line)
        {
            line = line.Trim();
            // At least two characters are needed, so a lone "[" is not a tag; "[]" and " [x] " are
            // tags.
            return line.Length > 1 &&
                   line[0] == '[' &&
                   line[^1] == ']';
        }
    }
}
