/*
 * Wraps MessageBox.Show in one-button dialogs that differ only in their icon, plus a Yes/No
 * question that returns a bool.
 */
using System.Windows.Forms;

namespace EdExtensions
{
    /// <summary>
    /// Стандартные окна сообщений
    /// </summary>
    public static class EdMessageBox
    {
        public static void ShowError(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowInfo(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void ShowWarning(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowStop(string message, string caption)
        {
            // In Windows Forms, MessageBoxIcon.Stop has the same value as Error and Hand, so this
            // shows the same icon as ShowError.
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        /// <summary>
        /// Вопрос Да/Нет; true - пользователь ответил "Да"
        /// </summary>
        public static bool IsAgree(string message, string caption, MessageBoxIcon icon)
        {
            // Only a Yes answer gives true, and No gives false.
            return MessageBox.Show(message, caption, MessageBoxButtons.YesNo, icon) == DialogResult.Yes;
        }
    }
}
