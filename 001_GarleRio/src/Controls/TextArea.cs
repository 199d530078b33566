/*
 * A multi-line TextBox that accepts Enter and Tab, and on each Tab inserts TabSize spaces (4 by
 * default) at the caret instead of a tab character.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarleRio.Controls
{
    public class TextArea : TextBox
    {
        public TextArea()
        {
            TabSize = 4;
            AcceptsReturn = true;
            AcceptsTab = true;
        }

        public int TabSize { get; set; }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                var tab = new String(' ', TabSize);
                var caret = CaretIndex;
                Text = Text.Insert(caret, tab);
                // The caret goes past the inserted spaces: caret 7 with TabSize 4 ends at 11.
                CaretIndex = caret + TabSize;
                // Marking the key handled keeps the TextBox from also inserting its own tab
                // character.
                e.Handled = true;
            }
        }
    }
}
