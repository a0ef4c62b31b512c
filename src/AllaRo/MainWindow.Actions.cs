/*
 * Handles the main window's user actions and the helpers behind them. Log text passes through
 * SanitizeText, which applies fixed replacements, then regex rewrites (some anchored at
 * launcherFolder), then SanitizeLogLine. News HTML is cut into cards by ParseNewsItems, which
 * builds NewsItem values with StripHtml, MakeAbsoluteUrl and ParseNewsDate; TakeNewestNewsItems
 * keeps up to three, and AddNewsCard adds one bordered card to NewsContainer per call. Work that
 * must reach controls (bitmap, news list, progress) is packed into small state objects whose
 * method is handed to RunOnUiThread. Paths that should bring the login window back set
 * reopenLoginAfterClose before calling Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using App.Strings;
namespace AllaRo
{
    // UI actions of the main window: panel navigation, news cards, folder and link shortcuts,
    // launch progress, window closing and log text sanitizing.
    public partial class MainWindow
    {
        /// <summary>
        /// Returns null or empty input unchanged. Otherwise order matters: the plain Replace calls
        /// run first, masking the StringTable sources and the extracted library's JarFileName.
        /// Next, three regexes prefixed with the escaped launcherFolder rewrite only paths under
        /// that folder. Then patterns 4 and 5 run unanchored, and SanitizeLogLine handles the final
        /// text.
        /// </summary>
        private string SanitizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string masked = text.Replace(StringTable.LogMaskSource1(), StringTable.LogMaskReplacement1()).Replace(global::Launcher.ExtractedLibrary.JarFileName, StringTable.LogMaskReplacement1()).Replace(StringTable.LogMaskSource2(), StringTable.LogMaskReplacement2()).Replace(StringTable.LogMaskSource3(), StringTable.LogMaskReplacement2()).Replace(StringTable.LogMaskSource4(), StringTable.LogMaskReplacement2());
            // Regex.Escape makes backslashes, dots and other metacharacters in the folder path
            // match literally; unescaped, a path like a Windows folder would be read as regex
            // syntax and could fail to match or throw.
            string folderPattern = Regex.Escape(launcherFolder);
            // IgnoreCase lets the folder prefix and the other patterns match even when the log
            // spells them in a different letter case.
            return SanitizeLogLine(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(masked, folderPattern + StringTable.LogPathPattern1(), StringTable.LogPathReplacement1(), RegexOptions.IgnoreCase), folderPattern + StringTable.LogPathPattern2(), StringTable.LogPathReplacement2(), RegexOptions.IgnoreCase), folderPattern + StringTable.LogPathPattern3(), StringTable.LogPathReplacement3(), RegexOptions.IgnoreCase), StringTable.LogPathPattern4(), StringTable.LogPathReplacement4(), RegexOptions.IgnoreCase), StringTable.LogPathPattern5(), StringTable.LogPathReplacement5(), RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Does nothing for a null bitmap or once isClosing is set. Otherwise the window and bitmap
        /// are captured in a BitmapUiState, and its ApplySkinImage is queued through RunOnUiThread
        /// rather than run on the caller's thread.
        /// </summary>
        private void ApplyBitmap(BitmapImage bitmap)
        {
            BitmapUiState state = new BitmapUiState();
            state.Owner = this;
            state.bitmap = bitmap;
            if (state.bitmap == null || isClosing)
            {
                return;
            }

            RunOnUiThread(new Action(state.ApplySkinImage));
        }

        private string GetInitial(string name)
        {
            // A null, empty or whitespace name falls back to CachedText97; otherwise the name is
            // trimmed. The first character is then upper-cased, e.g. "  anna" gives "A".
            // Substring(0, 1) throws on an empty string, so the fallback text needs at least one
            // character.
            return (string.IsNullOrWhiteSpace(name) ? StringTable.CachedText97() : name.Trim()).Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Returns null for null or empty data and for bytes that fail the PNG/JPEG signature
        /// check; a rejection logs only the byte count, never the content. A positive
        /// decodePixelWidth shrinks the decoded image; 0 keeps its full size.
        /// </summary>
        private BitmapImage DecodeImage(byte[] data, int decodePixelWidth = 0)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            if (!global::Integrity.ImageSignature.IsPngOrJpeg(data))
            {
                AppendLauncherLog(StringTable.ImageRejectedPrefix() + data.Length + StringTable.ImageRejectedSuffix());
                return null;
            }

            using (MemoryStream stream = new MemoryStream(data))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad decodes the whole image during EndInit, which is what allows the
                // MemoryStream to be disposed when the using block ends; a delayed cache option
                // would leave the bitmap reading from a closed stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (decodePixelWidth > 0)
                {
                    // Setting only the width makes WPF scale the height to keep the aspect ratio,
                    // so a large picture can be decoded straight to thumbnail size.
                    image.DecodePixelWidth = decodePixelWidth;
                }

                image.EndInit();
                // A frozen bitmap is immutable and can be used from threads other than the one
                // that decoded it, which lets it be handed to the UI thread.
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Ignores a null target or a switch to the panel already shown. With no source panel, the
        /// target is shown at once with no animation. forward=true slides the old panel out to -84
        /// and brings the new one in from +84; false mirrors this, as BtnHome_Click does.
        /// </summary>
        private void AnimatePanelSwitch(System.Windows.Controls.Grid fromPanel, System.Windows.Controls.Grid toPanel, bool forward = true)
        {
            // The state object keeps fromPanel and fromTransform so OnTransitionCompleted can
            // still reach them after this method returns.
            PanelSwitchState state = new PanelSwitchState();
            state.fromPanel = fromPanel;
            if (toPanel == null || state.fromPanel == toPanel)
            {
                return;
            }

            if (state.fromPanel == null)
            {
                toPanel.Visibility = System.Windows.Visibility.Visible;
                toPanel.Opacity = 1;
                currentPanel = toPanel;
                return;
            }

            double exitOffset = forward ? -84 : 84;
            double enterOffset = forward ? 84 : -84;
            System.Windows.Media.Animation.CubicEase easeOut = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            };

            System.Windows.Media.Animation.CubicEase easeIn = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
            };

            // An existing TranslateTransform is reused; any other RenderTransform is replaced by a
            // new TranslateTransform, dropping the old transform.
            state.fromTransform = state.fromPanel.RenderTransform as System.Windows.Media.TranslateTransform;
            if (state.fromTransform == null)
            {
                state.fromTransform = new System.Windows.Media.TranslateTransform();
                state.fromPanel.RenderTransform = state.fromTransform;
            }

            System.Windows.Media.TranslateTransform toTransform = toPanel.RenderTransform as System.Windows.Media.TranslateTransform;
            if (toTransform == null)
            {
                toTransform = new System.Windows.Media.TranslateTransform();
                toPanel.RenderTransform = toTransform;
            }

            // Passing null removes animations left from an earlier switch, so the local values set
            // below take effect instead of an older timeline's values.
            state.fromPanel.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
            toPanel.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
            state.fromTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            toTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            // The incoming panel gets the higher z-index, so it draws above the outgoing one while
            // both are visible.
            System.Windows.Controls.Panel.SetZIndex(state.fromPanel, 1);
            System.Windows.Controls.Panel.SetZIndex(toPanel, 2);
            state.fromPanel.Opacity = 1;
            toPanel.Visibility = System.Windows.Visibility.Visible;
            // Start state matches the From values of fadeIn and slideIn: visible, fully
            // transparent and offset by enterOffset.
            toTransform.X = enterOffset;
            toPanel.Opacity = 0;
            // The outgoing panel fades in 0.18 s and slides in 0.24 s with ease-in. The incoming
            // one fades in 0.28 s and slides in 0.32 s with ease-out, so the old panel is gone
            // before the new one settles.
            System.Windows.Media.Animation.DoubleAnimation fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.18),
                EasingFunction = easeIn
            };

            System.Windows.Media.Animation.DoubleAnimation slideOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = exitOffset,
                Duration = TimeSpan.FromSeconds(0.24),
                EasingFunction = easeIn
            };

            System.Windows.Media.Animation.DoubleAnimation fadeIn = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.28),
                EasingFunction = easeOut
            };

            System.Windows.Media.Animation.DoubleAnimation slideIn = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = enterOffset,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.32),
                EasingFunction = easeOut
            };

            // Only the fade-out has a Completed handler, so OnTransitionCompleted runs when the
            // old panel's fade ends, not when the slide-in finishes.
            fadeOut.Completed += state.OnTransitionCompleted;
            state.fromPanel.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeOut);
            state.fromTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideOut);
            toPanel.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeIn);
            toTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideIn);
            // currentPanel changes now, not at completion. A second switch started mid-animation
            // therefore treats this target as its source.
            currentPanel = toPanel;
        }

        // Sidebar button visual state. Only the active nav button keeps the selected color.
        private void HighlightNavButton(System.Windows.Controls.Button activeButton)
        {
            // Only BtnHome and BtnNews are covered; passing any other button leaves both dimmed to
            // 0.72.
            foreach (System.Windows.Controls.Button button in new System.Windows.Controls.Button[] { BtnHome, BtnNews })
            {
                if (button == activeButton)
                {
                    button.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.NavSelectedColor()));
                    button.Opacity = 1;
                }
                else
                {
                    // ClearValue drops the local brush so the style or inherited foreground
                    // applies again, instead of a hard-coded colour.
                    button.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
                    button.Opacity = 0.72;
                }
            }
        }

        private void BtnHome_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HighlightNavButton(BtnHome);
            AnimatePanelSwitch(currentPanel, HomePanel, false);
        }

        /// <summary>
        /// Captures the list in a NewsListUiState and queues its RenderNewsItems through
        /// RunOnUiThread.
        /// </summary>
        private void ShowNewsItems(IList<NewsItem> newsList)
        {
            NewsListUiState state = new NewsListUiState();
            state.Owner = this;
            state.newsList = newsList;
            RunOnUiThread(new Action(state.RenderNewsItems));
        }

        /// <summary>
        /// Each match of NewsCardPattern is one card. Group 1 plus NewsCardTerminator is searched
        /// for link, image, category, date, title and description, with Singleline so fields may
        /// span lines. A missing link or title takes a StringTable default, and a missing or blank
        /// category takes defaultCategory. Cards whose stripped title has fewer than two characters
        /// are dropped.
        /// </summary>
        private List<NewsItem> ParseNewsItems(string html, string defaultCategory)
        {
            List<NewsItem> items = new List<NewsItem>();
            string cardPattern = StringTable.NewsCardPattern();
            foreach (Match cardMatch in Regex.Matches(html, cardPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string card = cardMatch.Groups[1].Value + StringTable.NewsCardTerminator();
                Match linkMatch = Regex.Match(card, StringTable.NewsLinkPattern(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string articleUrl = linkMatch.Success ? linkMatch.Groups[1].Value.Trim() : StringTable.NewsDefaultLink();
                string imageUrl = StringTable.CachedText180();
                Match imageMatch = Regex.Match(card, StringTable.NewsImagePattern(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (imageMatch.Success)
                {
                    imageUrl = imageMatch.Groups[1].Value.Trim();
                }

                Match categoryMatch = Regex.Match(card, StringTable.NewsCategoryPattern(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string category = categoryMatch.Success ? StripHtml(categoryMatch.Groups[1].Value) : defaultCategory;
                string dateText = StringTable.CachedText180();
                MatchCollection dateMatches = Regex.Matches(card, StringTable.NewsDatePattern(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (dateMatches.Count > 0)
                {
                    // When a card holds several date matches, the last one is used.
                    dateText = StripHtml(dateMatches[dateMatches.Count - 1].Groups[1].Value);
                }

                Match titleMatch = Regex.Match(card, StringTable.NewsTitlePattern(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string title = titleMatch.Success ? titleMatch.Groups[1].Value.Trim() : StringTable.NewsDefaultTitle();
                Match descriptionMatch = Regex.Match(card, StringTable.NewsDescriptionPattern(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string description = descriptionMatch.Success ? descriptionMatch.Groups[1].Value.Trim() : StringTable.CachedText180();
                title = StripHtml(title);
                description = StripHtml(description);
                // A title that strips down to nothing or to one character, e.g. a lone "-",
                // produces no item.
                if (!string.IsNullOrEmpty(title) && title.Length >= 2)
                {
                    // Descriptions over 110 characters keep their first 110 plus Ellipsis, e.g.
                    // 150 characters become 110 followed by the Ellipsis text.
                    if (description.Length > 110)
                    {
                        description = description.Substring(0, 110) + StringTable.Ellipsis();
                    }

                    // Image and article URLs are made absolute here, and the date text is parsed,
                    // with DateTime.MinValue standing for an unreadable date.
                    items.Add(new NewsItem
                    {
                        Title = title,
                        Description = description,
                        ImageUrl = MakeAbsoluteUrl(imageUrl),
                        ArticleUrl = MakeAbsoluteUrl(articleUrl),
                        Category = string.IsNullOrWhiteSpace(category) ? defaultCategory : category,
                        PublishedAt = ParseNewsDate(dateText)
                    });
                }
            }

            return items;
        }

        // Newest first, ties keep their original order; at most three items.
        private List<NewsItem> TakeNewestNewsItems(List<NewsItem> collected)
        {
            NewsIndexLookup lookup = new NewsIndexLookup();
            lookup.collected = collected;
            if (lookup.collected == null || lookup.collected.Count == 0)
            {
                return new List<NewsItem>();
            }

            return lookup.collected.OrderByDescending(MainWindow.DelegateCache.NewsPublishedAtSelector ?? (MainWindow.DelegateCache.NewsPublishedAtSelector = new Func<NewsItem, DateTime>(MainWindow.DelegateCache.Instance.GetNewsPublishedOrMin))).ThenBy(new Func<NewsItem, int>(lookup.GetNewsIndex)).Take(3).ToList();
        }

        /// <summary>
        /// Returns DateTime.MinValue for blank text, no regex match, a day or year that is not a
        /// number, or an unknown month. An impossible date such as day 31 with month 2 also gives
        /// MinValue, because the DateTime constructor throws and the catch maps the exception to
        /// MinValue.
        /// </summary>
        private DateTime ParseNewsDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return DateTime.MinValue;
            }

            Match match = Regex.Match(text, StringTable.NewsDateRegex(), RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return DateTime.MinValue;
            }

            int day;
            int year;
            int hour = 0;
            int minute = 0;
            if (!int.TryParse(match.Groups[StringTable.DateGroupDay()].Value, out day) || !int.TryParse(match.Groups[StringTable.DateGroupYear()].Value, out year))
            {
                return DateTime.MinValue;
            }

            // TryParse leaves 0 when a group is missing or not numeric, so an absent time means
            // midnight. An out-of-range value such as hour 25 still parses here, but the
            // constructor below rejects it.
            int.TryParse(match.Groups[StringTable.DateGroupHour()].Value, out hour);
            int.TryParse(match.Groups[StringTable.DateGroupMinute()].Value, out minute);
            int month = ParseMonthNumber(match.Groups[StringTable.DateGroupMonth()].Value);
            if (month <= 0)
            {
                return DateTime.MinValue;
            }

            try
            {
                return new DateTime(year, month, day, hour, minute, 0);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Normalizes the text with NormalizeSearchText and requires exactly three characters. It
        /// then compares the text with MonthKey01 to MonthKey12 in turn and returns 1 to 12; 0
        /// means no match, which ParseNewsDate treats as failure.
        /// </summary>
        private int ParseMonthNumber(string monthText)
        {
            string key = NormalizeSearchText(monthText);
            if (key == null || key.Length != 3)
            {
                return 0;
            }

            if (key == StringTable.MonthKey01())
            {
                return 1;
            }

            if (key == StringTable.MonthKey02())
            {
                return 2;
            }

            if (key == StringTable.MonthKey03())
            {
                return 3;
            }

            if (key == StringTable.MonthKey04())
            {
                return 4;
            }

            if (key == StringTable.MonthKey05())
            {
                return 5;
            }

            if (key == StringTable.MonthKey06())
            {
                return 6;
            }

            if (key == StringTable.MonthKey07())
            {
                return 7;
            }

            if (key == StringTable.MonthKey08())
            {
                return 8;
            }

            if (key == StringTable.MonthKey09())
            {
                return 9;
            }

            if (key == StringTable.MonthKey10())
            {
                return 10;
            }

            if (key == StringTable.MonthKey11())
            {
                return 11;
            }

            if (key == StringTable.MonthKey12())
            {
                return 12;
            }

            return 0;
        }

        /// <summary>
        /// Keys an item by its trimmed ArticleUrl, falling back to the trimmed Title when the URL
        /// is blank, and to an empty string for a null item. Two items with no URL and the same
        /// title therefore share a key.
        /// </summary>
        private string GetArticleKey(NewsItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(item.ArticleUrl))
            {
                return (item.Title ?? string.Empty).Trim();
            }

            return item.ArticleUrl.Trim();
        }

        /// <summary>
        /// Tags are removed before HtmlDecode runs, so escaped markup such as &amp;lt;b&amp;gt;
        /// survives as the literal text &lt;b&gt; instead of being stripped. Whitespace runs then
        /// become CachedText84, and the result is trimmed.
        /// </summary>
        private string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, StringTable.HtmlTagPattern(), string.Empty)), StringTable.WhitespacePattern(), StringTable.CachedText84()).Trim();
        }

        /// <summary>
        /// Blank input gives an empty string, and a URL starting with HttpPrefix (any case) is
        /// returned as is. Anything else is appended to NewsSiteBaseUrl; CachedText158 is inserted
        /// between them only when the URL does not already begin with it, so the separator is never
        /// doubled.
        /// </summary>
        private string MakeAbsoluteUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            url = url.Trim();
            if (url.StartsWith(StringTable.HttpPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            return StringTable.NewsSiteBaseUrl() + (url.StartsWith(StringTable.CachedText158()) ? StringTable.CachedText180() : StringTable.CachedText158()) + url;
        }

        /// <summary>
        /// NewsCardHandlers keeps the link and both border brushes so the click, enter and leave
        /// handlers attached at the end can reach them.
        /// </summary>
        private void AddNewsCard(string title, string description, string imageUrl, string linkUrl)
        {
            NewsCardHandlers handlers = new NewsCardHandlers();
            handlers.linkUrl = linkUrl;
            handlers.defaultBorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.NewsCardBorderColor()));
            // The frozen brushes are immutable, so the hover handlers can swap between them
            // without copies.
            handlers.defaultBorderBrush.Freeze();
            handlers.hoverBorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.NewsCardHoverColor()));
            handlers.hoverBorderBrush.Freeze();
            handlers.cardBorder = new System.Windows.Controls.Border
            {
                Height = 362,
                Margin = new System.Windows.Thickness(10, 8, 10, 6),
                CornerRadius = new System.Windows.CornerRadius(18),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.NewsCardBackgroundColor())),
                BorderBrush = handlers.defaultBorderBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            // ShadowDepth 0 spreads the shadow evenly around the card instead of offsetting it;
            // the Performance bias trades shadow quality for rendering speed.
            handlers.cardBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = 0.22,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
            };

            System.Windows.Controls.Grid layout = new System.Windows.Controls.Grid
            {
                ClipToBounds = true
            };

            // Row 0 is a fixed 182 px image strip, and row 1 takes the rest of the 362 px card for
            // the text.
            layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = new System.Windows.GridLength(182, System.Windows.GridUnitType.Pixel)
            });

            layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });

            System.Windows.Controls.Border imageHost = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(18, 18, 0, 0),
                ClipToBounds = true,
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.NewsImageBackgroundColor()))
            };

            System.Windows.Controls.Grid.SetRow(imageHost, 0);
            System.Windows.Controls.Image image = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                SnapsToDevicePixels = true
            };

            // LowQuality scaling reduces the cost of resampling the image when the card is
            // stretched or resized.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.LowQuality);
            // The Image control is passed to LoadImageAsync before it is placed in the card; that
            // method receives the control and the URL.
            LoadImageAsync(image, imageUrl);
            imageHost.Child = image;
            System.Windows.Controls.Border textHost = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new System.Windows.Thickness(16, 14, 16, 16)
            };

            System.Windows.Controls.Grid.SetRow(textHost, 1);
            System.Windows.Controls.StackPanel textStack = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            // MaxHeight 48 with a fixed LineHeight of 20 fits two lines (40 px) but not a third
            // (60 px), so longer titles are cut with an ellipsis.
            System.Windows.Controls.TextBlock titleBlock = new System.Windows.Controls.TextBlock
            {
                Text = title,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 15,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxHeight = 48,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                LineHeight = 20,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };

            // A blank description is replaced by NewsDefaultDescription, so the text area is not
            // left empty.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = StringTable.NewsDefaultDescription();
            }

            // MaxHeight 96 with LineHeight 18 shows five lines (90 px) before trimming.
            System.Windows.Controls.TextBlock descriptionBlock = new System.Windows.Controls.TextBlock
            {
                Text = description,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.NewsDescriptionColor())),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxHeight = 96,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                LineHeight = 18
            };

            textStack.Children.Add(titleBlock);
            textStack.Children.Add(descriptionBlock);
            textHost.Child = textStack;
            layout.Children.Add(imageHost);
            layout.Children.Add(textHost);
            handlers.cardBorder.Child = layout;
            handlers.cardBorder.MouseDown += handlers.OnCardClicked;
            handlers.cardBorder.MouseEnter += handlers.OnCardMouseEnter;
            handlers.cardBorder.MouseLeave += handlers.OnCardMouseLeave;
            NewsContainer.Children.Add(handlers.cardBorder);
        }

        private void BtnGoToSite_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenUrl(StringTable.SiteUrl());
        }

        private string ResourcePackFolder
        {
            get
            {
                return Path.Combine(launcherFolder, StringTable.CachedText14());
            }
        }

        private void OpenLinkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenUrl(StringTable.FirstLinkUrl());
        }

        private void OpenSecondLinkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenUrl(StringTable.SecondLinkUrl());
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL with its default handler. Any exception is
        /// swallowed, so a failed launch is neither shown nor logged.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void OnMinimizeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void OnQuitClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void OnExitClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Unchecks the exit menu toggle and sets the flag that brings the login window back after
        /// Close.
        /// </summary>
        private void OnReopenLoginClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ExitMenuButton.IsChecked = false;
            reopenLoginAfterClose = true;
            Close();
        }

        private void SwallowMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling to parent elements.
            e.Handled = true;
        }

        private void OnLoginTileMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Unlike OnLoginTextMouseDown, this handler also marks the event handled before
            // closing.
            e.Handled = true;
            CloseAndReturnToLogin();
        }

        private void OnLoginTextMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CloseAndReturnToLogin();
        }

        private void CloseAndReturnToLogin()
        {
            reopenLoginAfterClose = true;
            Close();
        }

        /// <summary>
        /// Packs percent and text into a LaunchProgressUpdate and queues UpdateLaunchProgress on
        /// the UI thread. No range check is done here.
        /// </summary>
        private void SetProgress(int percent, string text)
        {
            LaunchProgressUpdate update = new LaunchProgressUpdate();
            update.Window = this;
            update.percent = percent;
            update.text = text;
            RunOnUiThread(new Action(update.UpdateLaunchProgress));
        }

        private void OpenModsFolder()
        {
            OpenFolderInExplorer(StringTable.CachedText120(), StringTable.ModsFolderLabel());
        }

        private void OpenShaderPacksFolder()
        {
            OpenFolderInExplorer(StringTable.CachedText15(), StringTable.CachedText17());
        }

        /// <summary>
        /// Creates the folder under launcherFolder if it is missing. Explorer is then started from
        /// the Windows folder with UseShellExecute off and the path wrapped in CachedText86 on both
        /// sides. Success or failure is logged with the label; a failure logs only the exception
        /// type name.
        /// </summary>
        private void OpenFolderInExplorer(string folderName, string label)
        {
            try
            {
                string folderPath = Path.Combine(launcherFolder, folderName);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.ExplorerExeName()), StringTable.CachedText86() + folderPath + StringTable.CachedText86())
                {
                    UseShellExecute = false
                };

                // The using block disposes the returned Process handle at once; a null return from
                // Process.Start is also tolerated.
                using (Process.Start(startInfo))
                {
                }

                AppendLauncherLog(label + StringTable.FolderOpenedSuffix());
            }
            catch (Exception ex)
            {
                AppendLauncherLog(label + StringTable.FolderOpenFailedSuffix() + ex.GetType().Name);
            }
        }


        private string ShaderPackFolder
        {
            get
            {
                return Path.Combine(launcherFolder, StringTable.CachedText15());
            }
        }

        /// <summary>
        /// A URL is opened only if ValidatePlayerUrl returns a non-null value, and only if at least
        /// 2 seconds have passed since the last open. The log records only the host.
        /// </summary>
        private void OpenPlayerUrl(string url)
        {
            try
            {
                string safeUrl = global::Integrity.DrainDiagnostics.ValidatePlayerUrl(url);
                if (safeUrl == null)
                {
                    AppendLauncherLog(StringTable.PlayerUrlRejected());
                    return;
                }

                // UtcNow keeps the interval unaffected by local time-zone changes. For example, a
                // second call 1.5 s after the first is refused and logged.
                DateTime now = DateTime.UtcNow;
                if ((now - lastPlayerUrlOpenUtc).TotalSeconds < 2)
                {
                    AppendLauncherLog(StringTable.PlayerUrlThrottled());
                    return;
                }

                // The timestamp is updated before Process.Start, so even a launch that then fails
                // still starts a new 2-second wait.
                lastPlayerUrlOpenUtc = now;
                ProcessStartInfo startInfo = new ProcessStartInfo(safeUrl)
                {
                    UseShellExecute = true
                };

                using (Process.Start(startInfo))
                {
                }

                AppendLauncherLog(StringTable.PlayerUrlOpenedPrefix() + new Uri(safeUrl).Host);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.PlayerUrlFailedPrefix() + ex.GetType().Name);
            }
        }
    }
}
