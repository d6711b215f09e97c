/*
 * Edits a WPF TextBox's text in place, then puts the caret back, moved left by the number of
 * characters removed.
 */
using SolteTia.Extensions;
using System.Collections.Generic;
using System.Windows.Controls;

namespace MELVILIA.AIS.App
{
    public class ControlHelper
    {
        /// <summary>
        /// Example: '12a3' with the caret at 4 becomes '123' with the caret at 3. If the shift goes
        /// below zero, the caret stays where the text assignment left it. Any selection is cleared.
        /// </summary>
        public static void TextBoxRemoveNonDigit(TextBox box)
        {
            var oldPos = box.SelectionStart;
            var oldLen = box.Text.Length;

            box.Text = StringExtensions.RemoveNonDigit(box.Text);

            oldPos -= oldLen - box.Text.Length;
            if (oldPos > -1) box.SelectionStart = oldPos;

            box.SelectionLength = 0;
        }

        /// <summary>
        /// Text no longer than numSym is left alone. Example: '123456' with numSym 4 and the caret
        /// at 6 becomes '1234' with the caret at 4.
        /// </summary>
        public static void TextBoxSetTextLength(TextBox box, int numSym)
        {
            if (box.Text.Length <= numSym) return;

            int curPos = box.SelectionStart;
            int oldLen = box.Text.Length;

            box.Text = box.Text.Remove(numSym);

            curPos -= oldLen - box.Text.Length;
            if (curPos > -1) box.SelectionStart = curPos;

            box.SelectionLength = 0;
        }
    }
}
