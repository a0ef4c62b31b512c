/*
 * Shows a splash window that plays an intro storyboard, keeps itself open for a minimum time, and
 * then opens the login window and closes. The login window keeps a history of up to ten account
 * names in a UTF-8 file under the roaming application-data folder, one line per entry with a tier
 * tag in front of the name. On construction it loads that file into the in-memory list, builds one
 * panel row per entry, and prefills the newest name. Selecting, editing, deleting and logging in
 * all change the shared list and the editingOriginalAccount field, and each change is followed by
 * a write to the file and a rebuild of the rows. Logging in opens MainWindow with the typed name,
 * and both windows can be dragged by a left press on empty space.
 */
using Launcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using App.Strings;

namespace AllaRo
{
    public partial class LoadingScreen : Window
    {
        /// <summary>
        /// The minimum is counted from the Loaded event, not from construction, so time spent
        /// building the window does not count toward it.
        /// </summary>
        private const int MinimumVisibleMilliseconds = 1800;
        /// <summary>
        /// Set by the first Completed event, so any later event returns at once.
        /// </summary>
        private bool _transitioned;
        /// <summary>
        /// Recorded in OnLoaded and subtracted from the current time in OnIntroCompleted to find
        /// how much longer to wait.
        /// </summary>
        private DateTime _shownAtUtc;

        public LoadingScreen()
        {
            InitializeComponent();
            VersionTextBlock.Text = GetCurrentVersionString();
            MouseDown += Window_MouseDown;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _shownAtUtc = DateTime.UtcNow;
            // Completed is the only path from the splash to the login window, so the handler is
            // attached before Begin starts the animation.
            var storyboard = Resources[StringTable.IntroStoryboardKey()] as Storyboard;
            if (storyboard != null)
            {
                storyboard.Completed += OnIntroCompleted;
                // Begin is given this window as the element whose name scope resolves the
                // storyboard's named targets.
                storyboard.Begin(this);
            }
        }

        /// <summary>
        /// The flag and the unsubscribe make sure the login window opens only once, even if
        /// Completed fires again.
        /// </summary>
        private async void OnIntroCompleted(object sender, EventArgs e)
        {
            if (_transitioned) return;
            _transitioned = true;

            var storyboard = sender as Storyboard;
            if (storyboard != null) storyboard.Completed -= OnIntroCompleted;

            // Keeps the splash up for at least 1800 ms in total. For example, if the intro ends at
            // 1200 ms, a further 600 ms delay follows.
            int remaining = MinimumVisibleMilliseconds - (int)(DateTime.UtcNow - _shownAtUtc).TotalMilliseconds;
            // When the intro has already run for 1800 ms or longer, remaining is zero or negative
            // and there is no extra wait.
            if (remaining > 0) await Task.Delay(remaining);

            // The login window is shown before this one closes, so one window stays open
            // throughout the switch.
            new LoginForm().Show();
            Close();
        }

        private static string GetCurrentVersionString()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Version components are shown as major, minor and build. Revision is left out.
            if (version == null) return StringTable.UnknownVersionText();
            return string.Format(StringTable.VersionFormat(), version.Major, version.Minor, version.Build);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so other buttons are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }

    public partial class LoginForm : Window
    {
        /// <summary>
        /// Both the load and the save keep the history at no more than this many entries, newest
        /// first.
        /// </summary>
        private const int MaxSavedUsernames = 10;
        private const string FreeAccountPrefix = "free|";
        private const string PremiumAccountPrefix = "premium|";

        /// <summary>
        /// Ordered newest first. This list is the single source for both the history file and the
        /// panel rows, so after a change it must be written and the rows rebuilt.
        /// </summary>
        private readonly List<SavedAccount> managedUsernameHistory = new List<SavedAccount>();
        /// <summary>
        /// The path is fixed once, when the window is built, under the roaming application-data
        /// folder.
        /// </summary>
        private readonly string usernameHistoryFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.AppDataFolderName(), StringTable.HistoryFileName());
        /// <summary>
        /// Non-null only while an entry is being edited. While it is set, the login button reads as
        /// save changes and the next login replaces this entry.
        /// </summary>
        private SavedAccount editingOriginalAccount;

        public LoginForm()
        {
            InitializeComponent();
            // The list has to be loaded before the rows are built, or the panel would show the
            // empty-history text.
            LoadUsernameHistory();
            RefreshUsernameHistory();

            if (managedUsernameHistory.Count > 0)
            {
                // Index 0 is the most recent entry, so the last name used is prefilled.
                UsernameTextBox.Text = managedUsernameHistory[0].Username;
                UsernameTextBox.CaretIndex = UsernameTextBox.Text.Length;
            }

            MouseDown += Window_MouseDown;
            LoginButton.Click += BtnLogin_Click;
            // Selecting all lets the prefilled most recent name be replaced by typing straight
            // away.
            Loaded += delegate { UsernameTextBox.Focus(); Keyboard.Focus(UsernameTextBox); UsernameTextBox.SelectAll(); };
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed name is both the one saved to the history and the one handed to the
            // launcher window.
            string username = UsernameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show(StringTable.EmptyUsernameMessage(), StringTable.EmptyUsernameTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Saved before the window closes, so the name is written to disk even if the launcher
            // window fails later.
            SaveUsernameToHistory(username);
            LaunchLauncher(username);
        }

        private void LaunchLauncher(string username)
        {
            // Only the name is passed to the launcher; the saved tier is not.
            MainWindow launcherWindow = new MainWindow(username);
            launcherWindow.Show();
            Close();
        }

        /// <summary>
        /// An immutable name and tier pair. Lookups compare entries by name, ignoring case, and by
        /// tier through SameAccount and RemoveSavedAccount, not by reference.
        /// </summary>
        private sealed class SavedAccount
        {
            public SavedAccount(string username, bool isPremium)
            {
                Username = username;
                IsPremium = isPremium;
            }

            public string Username { get; private set; }
            public bool IsPremium { get; private set; }
        }

        /// <summary>
        /// Keeps the file order, skips blank lines and duplicates (same name ignoring case, same
        /// tier), and stops at ten. Read errors leave an empty list.
        /// </summary>
        private void LoadUsernameHistory()
        {
            // Clearing first means a repeated load starts from the file alone.
            managedUsernameHistory.Clear();
            try
            {
                if (File.Exists(usernameHistoryFile))
                {
                    foreach (string line in File.ReadAllLines(usernameHistoryFile, Encoding.UTF8))
                    {
                        SavedAccount account = ParseSavedAccount(line);
                        // For example, lines for Ann as free, ANN as free and Ann as premium give
                        // two entries: the second line repeats the first, and the third differs by
                        // tier.
                        if (account != null && !managedUsernameHistory.Any(candidate => SameAccount(candidate, account)))
                        {
                            managedUsernameHistory.Add(account);
                            // Lines after the tenth kept entry are ignored, and the next save
                            // overwrites the file with only the kept entries.
                            if (managedUsernameHistory.Count >= MaxSavedUsernames) break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tags are matched ignoring case. A line with no tag is read as a free account, and a tag
        /// with no name after it yields null.
        /// </summary>
        private SavedAccount ParseSavedAccount(string line)
        {
            string value = (line ?? string.Empty).Trim();
            if (value.Length == 0) return null;
            if (value.StartsWith(StringTable.PremiumAccountTag(), StringComparison.OrdinalIgnoreCase))
            {
                return CreateSavedAccount(value.Substring(StringTable.PremiumAccountTag().Length), true);
            }
            if (value.StartsWith(StringTable.FreeAccountTag(), StringComparison.OrdinalIgnoreCase))
            {
                return CreateSavedAccount(value.Substring(StringTable.FreeAccountTag().Length), false);
            }
            // A line with no tag is kept whole, trimmed, as the name.
            return CreateSavedAccount(value, false);
        }

        private SavedAccount CreateSavedAccount(string username, bool isPremium)
        {
            string normalized = (username ?? string.Empty).Trim();
            // Whitespace-only names give null, which tells LoadUsernameHistory to skip the line.
            if (normalized.Length == 0) return null;
            return new SavedAccount(normalized, isPremium);
        }

        /// <summary>
        /// Write errors are swallowed, so the history shown can differ from the file.
        /// </summary>
        private void PersistUsernameHistory()
        {
            try
            {
                string directory = Path.GetDirectoryName(usernameHistoryFile);
                // CreateDirectory also creates any missing parent folders and does nothing when
                // the folder already exists.
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                // The whole file is overwritten with one line per entry, written as tag plus name,
                // in list order, so the next load reads back the same order and tiers.
                File.WriteAllLines(usernameHistoryFile, managedUsernameHistory
                    .Select(account => (account.IsPremium ? StringTable.PremiumAccountTag() : StringTable.FreeAccountTag()) + account.Username).ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// When editing, the original entry is removed first, so a rename replaces it instead of
        /// adding a new one. Every account with this name, of either tier, is then dropped, and the
        /// name is reinserted at the top as free.
        /// </summary>
        private void SaveUsernameToHistory(string username)
        {
            if (editingOriginalAccount != null)
            {
                // For example, renaming Bob to Rob removes the free Bob entry here, then removes
                // any Rob below, then puts Rob at the top.
                RemoveSavedAccount(editingOriginalAccount.Username, editingOriginalAccount.IsPremium, false);
                editingOriginalAccount = null;
            }
            // Passing false defers the write and the rebuild, which happen once below after the
            // insert.
            RemoveSavedAccount(username, null, false);
            managedUsernameHistory.Insert(0, new SavedAccount(username, false));
            while (managedUsernameHistory.Count > MaxSavedUsernames) managedUsernameHistory.RemoveAt(managedUsernameHistory.Count - 1);
            PersistUsernameHistory();
            RefreshUsernameHistory();
            // Resets the button text from save changes, because edit mode ended above.
            LoginButton.Content = StringTable.LoginButtonText();
        }

        /// <summary>
        /// A null isPremium removes entries of both tiers. Otherwise only the matching tier is
        /// removed.
        /// </summary>
        private void RemoveSavedAccount(string username, bool? isPremium, bool persistAndRefresh)
        {
            managedUsernameHistory.RemoveAll(account =>
                account.Username.Equals(username, StringComparison.OrdinalIgnoreCase)
                && (!isPremium.HasValue || account.IsPremium == isPremium.Value));
            // Only the delete button passes true. SaveUsernameToHistory passes false because it
            // writes and rebuilds itself after inserting.
            if (persistAndRefresh)
            {
                PersistUsernameHistory();
                RefreshUsernameHistory();
            }
        }

        private bool SameAccount(SavedAccount left, SavedAccount right)
        {
            // Returns false if either entry is null. Names are compared ignoring case, and the
            // tiers must be equal.
            return left != null && right != null &&
                left.IsPremium == right.IsPremium &&
                left.Username.Equals(right.Username, StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshUsernameHistory()
        {
            // Every row is rebuilt on each refresh, and each row's click handlers capture their
            // own SavedAccount instance.
            UsernameHistoryPanel.Children.Clear();
            HistoryEmptyText.Visibility = managedUsernameHistory.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            foreach (SavedAccount savedAccount in managedUsernameHistory)
                UsernameHistoryPanel.Children.Add(CreateHistoryRow(savedAccount));
        }

        private UIElement CreateHistoryRow(SavedAccount savedAccount)
        {
            // The row has a star-sized column for the name button and two 32 px columns for the
            // edit and delete buttons.
            Border row = new Border { CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)), Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(8, 4, 5, 4) };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            Button selectAccount = CreateHistoryButton(CreateHistoryHeader(savedAccount), 13, FontWeights.SemiBold);
            selectAccount.HorizontalContentAlignment = HorizontalAlignment.Left;
            selectAccount.Padding = new Thickness(2, 0, 0, 0);
            selectAccount.ToolTip = savedAccount.IsPremium ? StringTable.PremiumAccountToolTip() : StringTable.FreeAccountToolTip();
            selectAccount.Click += delegate
            {
                // Selecting an entry leaves edit mode, so logging in afterward saves the name as a
                // new top entry instead of replacing the entry being edited.
                editingOriginalAccount = null;
                LoginButton.Content = StringTable.LoginButtonText();
                UsernameTextBox.Text = savedAccount.Username;
                UsernameTextBox.CaretIndex = UsernameTextBox.Text.Length;
                UsernameTextBox.Focus();
            };

            Button editButton = CreateCommandButton(StringTable.EditGlyph(), StringTable.EditToolTip());
            // Premium entries cannot be renamed. The click handler checks this too, in case the
            // button is enabled some other way.
            editButton.IsEnabled = !savedAccount.IsPremium;
            editButton.Opacity = savedAccount.IsPremium ? 0.35 : 1.0;
            editButton.ToolTip = savedAccount.IsPremium ? StringTable.EditDisabledToolTip() : StringTable.EditToolTip();
            editButton.Click += delegate
            {
                if (savedAccount.IsPremium) return;
                // Removal later matches by name and tier, so this captured entry still identifies
                // the right one after the rows are rebuilt.
                editingOriginalAccount = savedAccount;
                LoginButton.Content = StringTable.SaveChangesText();
                UsernameTextBox.Text = savedAccount.Username;
                UsernameTextBox.Focus();
                UsernameTextBox.SelectAll();
            };

            Button deleteButton = CreateCommandButton(StringTable.DeleteGlyph(), StringTable.DeleteToolTip());
            deleteButton.Click += delegate
            {
                // Deleting the entry being edited leaves edit mode, so a later save does not try
                // to remove an entry that is already gone.
                if (editingOriginalAccount != null && SameAccount(editingOriginalAccount, savedAccount))
                {
                    editingOriginalAccount = null;
                    LoginButton.Content = StringTable.LoginButtonText();
                }
                // The text box is cleared only when it shows the deleted name, ignoring case. The
                // tier is not checked here.
                if (UsernameTextBox.Text.Trim().Equals(savedAccount.Username, StringComparison.OrdinalIgnoreCase))
                    UsernameTextBox.Clear();
                // Passing true writes the file and rebuilds the panel, which removes this row.
                RemoveSavedAccount(savedAccount.Username, savedAccount.IsPremium, true);
            };

            Grid.SetColumn(selectAccount, 0);
            Grid.SetColumn(editButton, 1);
            Grid.SetColumn(deleteButton, 2);
            grid.Children.Add(selectAccount);
            grid.Children.Add(editButton);
            grid.Children.Add(deleteButton);
            row.Child = grid;
            return row;
        }

        private object CreateHistoryHeader(SavedAccount savedAccount)
        {
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Only premium entries get the four-square badge in front of the name.
            if (savedAccount.IsPremium)
                header.Children.Add(CreateMicrosoftLogo());
            // The narrower width leaves room for the 16 px badge and its 7 px margin.
            header.Children.Add(new TextBlock { Text = savedAccount.Username, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = savedAccount.IsPremium ? 135 : 155 });
            return header;
        }

        private UIElement CreateMicrosoftLogo()
        {
            // A 16 by 16 grid of two rows and two columns. Each 1 px square margin leaves gaps
            // between the four colored squares.
            Grid logo = new Grid { Width = 16, Height = 16, Margin = new Thickness(0, 0, 7, 0) };
            logo.RowDefinitions.Add(new RowDefinition());
            logo.RowDefinitions.Add(new RowDefinition());
            logo.ColumnDefinitions.Add(new ColumnDefinition());
            logo.ColumnDefinitions.Add(new ColumnDefinition());
            AddMicrosoftSquare(logo, 0, 0, Color.FromRgb(242, 80, 34));
            AddMicrosoftSquare(logo, 0, 1, Color.FromRgb(127, 186, 0));
            AddMicrosoftSquare(logo, 1, 0, Color.FromRgb(0, 164, 239));
            AddMicrosoftSquare(logo, 1, 1, Color.FromRgb(255, 185, 0));
            return logo;
        }

        private void AddMicrosoftSquare(Grid owner, int row, int column, Color color)
        {
            System.Windows.Shapes.Rectangle square = new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(color), Margin = new Thickness(1), RadiusX = 1, RadiusY = 1 };
            Grid.SetRow(square, row);
            Grid.SetColumn(square, column);
            owner.Children.Add(square);
        }

        private Button CreateCommandButton(string text, string toolTip)
        {
            // Command buttons reuse the transparent history style. Their fixed 28 by 24 size fits
            // inside the 32 px columns of each row.
            Button command = CreateHistoryButton(text, 13, FontWeights.Normal);
            command.Width = 28;
            command.Height = 24;
            command.ToolTip = toolTip;
            command.FontFamily = new FontFamily(StringTable.GlyphFontFamily());
            command.Foreground = new SolidColorBrush(Color.FromRgb(255, 211, 92));
            return command;
        }

        private Button CreateHistoryButton(object content, double fontSize, FontWeight fontWeight)
        {
            return new Button
            {
                Content = content,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.White,
                FontSize = fontSize,
                FontWeight = fontWeight,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Walks up the visual tree so that clicks inside buttons, text boxes or scroll areas are
        /// not taken as a window drag.
        /// </summary>
        private bool IsInteractiveOrScrollbarSource(DependencyObject source)
        {
            while (source != null)
            {
                // The walk stops at the first matching ancestor and returns false once it passes
                // the root.
                if (source is Button || source is TextBox || source is System.Windows.Controls.Primitives.ScrollBar || source is ScrollViewer) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // When the original source is not a DependencyObject, the cast gives null, the walk
            // finds nothing, and the press starts a drag.
            if (e.LeftButton == MouseButtonState.Pressed && !IsInteractiveOrScrollbarSource(e.OriginalSource as DependencyObject))
                DragMove();
        }
    }
}
