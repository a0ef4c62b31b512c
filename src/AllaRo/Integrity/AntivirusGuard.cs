using System.Threading;
using System.Windows;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// The warning that a security stop may come from antivirus software. A warning that could not
    /// be shown stays pending, and the next error message shows it instead.
    /// </summary>
    internal static class AntivirusGuard
    {
        private static string pendingText;

        /// <summary>Shows the warning for the reason; callable from any thread.</summary>
        internal static void ShowWarning(string reason)
        {
            string text = StringTable.AntivirusWarningPrefix() + reason + StringTable.AntivirusWarningSuffix();
            Interlocked.Exchange(ref pendingText, text);
            try
            {
                MessageBox.Show(text, StringTable.CachedText1759(), MessageBoxButton.OK, MessageBoxImage.Warning);
                Interlocked.CompareExchange(ref pendingText, null, text);
            }
            catch
            {
            }
        }

        /// <summary>Returns the pending warning once, or null.</summary>
        internal static string TakePendingText()
        {
            return Interlocked.Exchange(ref pendingText, null);
        }
    }
}
