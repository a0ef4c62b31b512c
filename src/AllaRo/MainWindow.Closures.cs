using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Integrity;
using StringTable = global::App.Strings.StringTable;

namespace AllaRo
{
    // The state that MainWindow's callbacks carry, and the callbacks themselves.
    public partial class MainWindow
    {
        /// <summary>
        /// Callbacks that capture nothing, created once.
        /// </summary>
        private sealed class DelegateCache
        {
            /// <summary>
            /// A single shared instance, so these method groups become delegates without capturing
            /// any state.
            /// </summary>
            internal static readonly DelegateCache Instance = new DelegateCache();
            internal static Func<NewsItem, DateTime> NewsPublishedAtSelector;

            // The same scan as the cheat-check timer of App: detected, and what was found.
            internal Tuple<bool, string> RunCheatScan()
            {
                string resultText;
                bool detected = PathSafety.TryFindBlockedPath(false, out resultText);
                return Tuple.Create(detected, resultText);
            }

            // The account handle the reports carry, or null when there is none.
            internal string LoadClaimedUser()
            {
                string user = ReportClient.LoadClaimedUser();
                // An empty handle is treated the same as no handle.
                return string.IsNullOrEmpty(user) ? null : user;
            }

            internal bool HasDictionaryEntries(Dictionary<string, object> entry)
            {
                return entry.Count > 0;
            }

            internal string ConvertObjectToString(object value)
            {
                return Convert.ToString(value);
            }

            internal bool IsNonBlankValue(string value)
            {
                return !string.IsNullOrWhiteSpace(value);
            }

            // An unknown version (0) sorts last.
            internal int GetTupleKeyOrMax(Tuple<int, string> candidate)
            {
                return candidate.Item1 > 0 ? candidate.Item1 : int.MaxValue;
            }

            /// <summary>
            /// Lets the search prefer exactly Java 8 when the requirement is 8 or below.
            /// </summary>
            internal bool IsTupleKeyEight(Tuple<int, string> candidate)
            {
                return candidate.Item1 == 8;
            }

            internal int GetTupleFirstItem(Tuple<int, string> candidate)
            {
                return candidate.Item1;
            }

            internal DateTime GetNewsPublishedOrMin(NewsItem item)
            {
                return item == null ? DateTime.MinValue : item.PublishedAt;
            }
        }

        /// <summary>
        /// These holders carry the values a callback needs when it runs later on the dispatcher or
        /// from an event.
        /// </summary>
        private sealed class OnlineCountUpdate
        {
            internal MainWindow Window;
            internal string count;

            internal void UpdateOnlineCount()
            {
                Window.UpdateOnlineCount(count);
            }
        }

        private sealed class LaunchTimelineClosure
        {
            internal MainWindow Window;
            internal string detail;

            internal void SendSlowLaunchReport()
            {
                Window.SendSlowLaunchReport(detail);
            }
        }

        private sealed class SafeDispatchAction
        {
            internal MainWindow Window;
            internal Action action;

            internal void InvokeIfAlive()
            {
                Window.InvokeIfAlive(action);
            }
        }

        private sealed class LaunchProgressUpdate
        {
            internal MainWindow Window;
            internal int percent;
            internal string text;

            internal void UpdateLaunchProgress()
            {
                // The panel is made visible on every update, so the first progress call shows it.
                Window.LaunchProgressPanel.Visibility = Visibility.Visible;
                Window.LaunchProgressBar.Value = percent;
                Window.StatusText.Text = text;
                // While a launch timeline runs, each progress step fills the marks it reaches.
                Stopwatch clock = Window.launchTimelineClock;
                if (clock != null)
                {
                    Window.RecordLaunchMark(percent, clock.ElapsedMilliseconds);
                }
            }
        }

        private sealed class BitmapUiState
        {
            internal MainWindow Owner;
            internal BitmapImage bitmap;

            internal void ApplySkinImage()
            {
                Owner.TopRightSkinImage.Source = bitmap;
                Owner.TopRightSkinFallbackText.Visibility = Visibility.Collapsed;
            }
        }

        private sealed class PanelSwitchState
        {
            internal Grid fromPanel;
            internal TranslateTransform fromTransform;

            // The panel left behind is hidden and its offset cleared once it has faded out.
            internal void OnTransitionCompleted(object sender, EventArgs e)
            {
                fromPanel.Visibility = Visibility.Collapsed;
                // The animation has to be removed first. While an animation holds X, the local
                // value set next would not take effect.
                fromTransform.BeginAnimation(TranslateTransform.XProperty, null);
                fromTransform.X = 0;
            }
        }

        private sealed class NewsListUiState
        {
            internal MainWindow Owner;
            internal IList<NewsItem> newsList;

            internal void RenderNewsItems()
            {
                Owner.NewsContainer.Children.Clear();
                foreach (NewsItem item in newsList)
                {
                    Owner.AddNewsCard(item.Title, item.Description, item.ImageUrl, item.ArticleUrl);
                }

                // The loading text stays visible when the list is empty.
                Owner.NewsLoadingText.Visibility = newsList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private sealed class NewsIndexLookup
        {
            internal List<NewsItem> collected;

            internal int GetNewsIndex(NewsItem item)
            {
                // Uses equality lookup, so an item not in collected gives -1.
                return collected.IndexOf(item);
            }
        }

        private sealed class NewsCardHandlers
        {
            internal string linkUrl;
            internal SolidColorBrush defaultBorderBrush;
            internal SolidColorBrush hoverBorderBrush;
            internal Border cardBorder;

            internal void OnCardClicked(object sender, MouseButtonEventArgs e)
            {
                if (string.IsNullOrWhiteSpace(linkUrl))
                {
                    return;
                }

                try
                {
                    // The link is opened through the shell. Failure to start it is ignored, so a
                    // bad link does nothing on click.
                    Process.Start(new ProcessStartInfo(linkUrl) { UseShellExecute = true });
                }
                catch
                {
                }
            }

            internal void OnCardMouseEnter(object sender, MouseEventArgs e)
            {
                cardBorder.BorderBrush = hoverBorderBrush;
            }

            internal void OnCardMouseLeave(object sender, MouseEventArgs e)
            {
                cardBorder.BorderBrush = defaultBorderBrush;
            }
        }

        private sealed class AvatarImageSource
        {
            internal MainWindow Owner;
            internal string cachePath;

            // The skin saved by the last successful download, or null when there is none.
            internal BitmapImage LoadCachedSkinImage()
            {
                if (!File.Exists(cachePath))
                {
                    return null;
                }

                // Errors from reading or decoding the file are not caught here.
                return Owner.DecodeImage(File.ReadAllBytes(cachePath), 64);
            }
        }

        private sealed class ConfirmationDialogRunner
        {
            internal MainWindow Window;
            internal CoordinatorStatus facts;
            internal MessageBoxResult answer;

            internal void ShowConfirmationDialog()
            {
                // The choice is kept in answer for the code that ran this callback.
                answer = MessageBox.Show(Window, StringTable.RepairPromptText() + facts.Status + facts.ExitCodeText(), StringTable.CachedText1759(), MessageBoxButton.YesNo, MessageBoxImage.Warning);
            }
        }

        private sealed class JavaSearchContext
        {
            internal MainWindow Window;
            internal int required;

            internal bool IsRequiredVersion(Tuple<int, string> candidate)
            {
                // Uses the same rule as the runtime search: exactly 8 for requirements up to 8,
                // otherwise the required major or newer.
                return Window.IsJavaVersionSatisfied(candidate.Item1, required);
            }
        }

        private sealed class ZipEntryFilter
        {
            internal List<string> excludes;

            // Entries under an excluded prefix of the library (such as META-INF/) are skipped.
            internal string GetZipEntryFileName(ZipArchiveEntry entry)
            {
                foreach (string exclude in excludes)
                {
                    // Prefix matching is ordinal and case-sensitive.
                    if (entry.FullName.StartsWith(exclude, StringComparison.Ordinal))
                    {
                        return null;
                    }
                }

                return entry.FullName;
            }
        }
    }
}
