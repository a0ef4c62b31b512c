/*
 * Shows a consent window and keeps the entrant's acceptance as a small text record under the
 * launcher root. IsConsentRecorded counts consent only when the record exists, is at most 512
 * bytes, and has a first line that matches NoticeVersion exactly. Changing that constant therefore
 * makes every earlier record stale. The Accept and Decline buttons only set DialogResult, so the
 * caller decides when to call WriteConsentRecord.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AllaRo;

public partial class AntiCheatConsentDialog : Window
{
	internal const string NoticeVersion = "eac-notice-2026-09";

	private const string RecordFileName = "anticheat-consent.v1";

	private const string PrivacyUrl = "https://www.epicgames.com/site/en-US/privacypolicy";

	private const string AboutUrl = "https://www.easy.ac/";

	public AntiCheatConsentDialog()
	{
		InitializeComponent();
	}

	// Line 1 = notice version the entrant explicitly accepted; line 2 = UTC timestamp.
	internal static bool IsConsentRecorded(string launcherRoot)
	{
		try
		{
			string recordPath = Path.Combine(launcherRoot, RecordFileName);
			FileInfo fileInfo = new FileInfo(recordPath);
			// A missing file, or one larger than 512 bytes, reads as no consent without its
			// contents being loaded.
			if (!fileInfo.Exists || fileInfo.Length > 512)
			{
				return false;
			}
			string[] lines = File.ReadAllLines(recordPath, Encoding.UTF8);
			if (lines.Length >= 1)
			{
				return string.Equals(lines[0], NoticeVersion, StringComparison.Ordinal);
			}
			return false;
		}
		catch
		{
			// Any I/O or access failure counts as not consented, so the dialog is asked for again
			// rather than assumed accepted.
			return false;
		}
	}

	internal static void WriteConsentRecord(string launcherRoot)
	{
		try
		{
			Directory.CreateDirectory(launcherRoot);
			// Overwrites any earlier record. Write failures are swallowed, so a failed write only
			// means consent is asked for again on the next check.
			File.WriteAllLines(Path.Combine(launcherRoot, RecordFileName), new string[2]
			{
				NoticeVersion,
				"accepted-utc=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
			}, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		}
		catch
		{
		}
	}

	private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		try
		{
			// DragMove throws unless the left button is down, hence both this check and the empty
			// catch.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				DragMove();
			}
		}
		catch
		{
		}
	}

	private void Accept_Click(object sender, RoutedEventArgs e)
	{
		base.DialogResult = true;
	}

	private void Decline_Click(object sender, RoutedEventArgs e)
	{
		base.DialogResult = false;
	}

	private void Privacy_Click(object sender, RoutedEventArgs e)
	{
		OpenLink(PrivacyUrl);
	}

	private void TermsAbout_Click(object sender, RoutedEventArgs e)
	{
		OpenLink(AboutUrl);
	}

	private static void OpenLink(string url)
	{
		try
		{
			// UseShellExecute hands the URL to the system's default handler instead of treating it
			// as an executable path.
			Process.Start(new ProcessStartInfo(url)
			{
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}
}
