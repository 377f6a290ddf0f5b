/*
 * Builds and runs the launcher's main window in code, with no markup. The constructor sets up two
 * columns. The left column stacks a login sidebar and a dashboard sidebar. The right column holds
 * a tab header above a settings form and a read-only console. The saved login flag picks which
 * sidebar shows first; after that, login, logout and the two account-less paths switch it, and
 * each of them writes the shared config object and saves it. DoLogin reads the typed credentials
 * on the UI thread, sends the request from a pool thread, and hands every result back to the UI
 * thread through the dispatcher.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace LorneTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the window in code: the login and dashboard sidebars share the left column, the
        /// right area holds the tab header with the status indicators over the settings and
        /// console views, and the changelog modal lies over everything, collapsed.
        /// </summary>
        public MainWindow()
        {
            // The config is loaded first because BuildLoginView, BuildDashboardView and
            // BuildSettingsView all read its values while they create their controls.
            config = Config.Load();
            Title = "LorneTia";
            Width = 1040;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(17, 26, 46));

            // The first column has a fixed width of 340 units for the sidebars, and the second
            // column takes whatever width is left.
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            // ShowLogin and ShowDashboard decide which of the two sidebars is visible.
            Grid sidebars = new Grid { Background = new SolidColorBrush(Color.FromRgb(25, 31, 45)) };
            // Both sidebars are built here, whatever the login state. They sit in the same single
            // cell and overlap, so setting one to Collapsed is what reveals the other.
            loginView = BuildLoginView();
            dashboardView = BuildDashboardView();
            sidebars.Children.Add(loginView);
            sidebars.Children.Add(dashboardView);
            root.Children.Add(sidebars);

            // The content panel sits in the second column, and its header docks to the top. The
            // views grid is the last child, so it fills the rest of the panel.
            DockPanel content = new DockPanel { Margin = new Thickness(28, 30, 28, 28) };
            Grid.SetColumn(content, 1);
            // LastChildFill is false so the last docked child, the game indicator, keeps its
            // natural width and does not stretch across the gap between the tabs and the
            // indicators.
            DockPanel header = new DockPanel { LastChildFill = false, Margin = new Thickness(10, 0, 10, 24) };
            DockPanel.SetDock(header, Dock.Top);
            // Each pair holds the visible label first and, second, the key that is passed to
            // SwitchTab.
            foreach (string[] tab in new[] { new[] { "Настройки", "settings" }, new[] { "Консоль", "console" } })
            {
                // Copying the key into a local inside the loop lets each button's click handler
                // capture its own key.
                string tabName = tab[1];
                Button btnTab = new Button
                {
                    Content = tab[0],
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(166, 178, 200)),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 18, 0)
                };
                btnTab.Click += (s, e) => SwitchTab(tabName);
                DockPanel.SetDock(btnTab, Dock.Left);
                header.Children.Add(btnTab);
            }
            // Docked right in this order, the game indicator stands left of the Java one.
            txtJavaStatus = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            txtGameStatus = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(txtJavaStatus, Dock.Right);
            DockPanel.SetDock(txtGameStatus, Dock.Right);
            header.Children.Add(txtJavaStatus);
            header.Children.Add(txtGameStatus);
            content.Children.Add(header);

            // The settings view and the console share the single cell of this grid, and SwitchTab
            // decides which of them shows.
            Grid views = new Grid();
            settingsView = BuildSettingsView();
            views.Children.Add(settingsView);
            // The console starts collapsed. It is read-only and only ever grows: AppendLog adds
            // lines and scrolls to the end, from whichever thread calls it.
            txtConsole = new TextBox
            {
                IsReadOnly = true,
                Visibility = Visibility.Collapsed,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 175, 200)),
                Background = new SolidColorBrush(Color.FromRgb(25, 31, 45)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8)
            };
            views.Children.Add(txtConsole);
            content.Children.Add(views);
            root.Children.Add(content);

            // The modal covers both columns. btnViewChangelog shows it; its close button, ShowLogin
            // and ShowDashboard hide it.
            changelogModal = new Grid { Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), Visibility = Visibility.Collapsed };
            // The modal spans both columns and is the last child added to root. A Grid draws later
            // children above earlier ones in the same cells, so the dimmed backdrop covers both
            // sidebars and the content.
            Grid.SetColumnSpan(changelogModal, 2);
            StackPanel modalPanel = new StackPanel();
            modalPanel.Children.Add(new TextBlock
            {
                Text = "Список изменений",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            });
            modalPanel.Children.Add(new TextBlock
            {
                Text = "Текущая версия: 1.0.1",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254)),
                Margin = new Thickness(0, 6, 0, 18)
            });
            Button btnCloseChangelog = new Button
            {
                Height = 34,
                Content = "Закрыть",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 195, 220)),
                Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The close button only hides the modal; it changes nothing else.
            btnCloseChangelog.Click += (s, e) => { changelogModal.Visibility = Visibility.Collapsed; };
            modalPanel.Children.Add(btnCloseChangelog);
            // The dialog is a fixed 420 units wide and centred. The backdrop has a background, so
            // it takes clicks outside the dialog and the controls beneath cannot be reached while
            // it is shown.
            changelogModal.Children.Add(new Border
            {
                Width = 420,
                Background = new SolidColorBrush(Color.FromRgb(25, 31, 45)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = modalPanel
            });
            root.Children.Add(changelogModal);

            // Content is assigned before the calls below. SwitchTab and the Show methods only
            // change the visibility and text of controls that already exist.
            Content = root;
            // The settings view is built Collapsed, so this call is what shows it first.
            SwitchTab("settings");
            if (config.IsLoggedIn)
            {
                // A saved login skips the login sidebar entirely. No request is made here to check
                // the stored tokens.
                ShowDashboard();
            }
            else
            {
                ShowLogin();
                // ShowDashboard refreshes the indicators itself, so only this branch needs the
                // extra call.
                UpdateStatusIndicators();
            }
        }

        /// <summary>
        /// Runs on the UI thread when the login button is clicked or Enter is pressed in the
        /// password box. It checks the input locally, then hands the network work to a pool thread,
        /// and every result comes back through Dispatcher.Invoke.
        /// </summary>
        private void DoLogin()
        {
            // Both values are read here on the UI thread, because the worker below must not touch
            // the controls. The name is trimmed and the password is not, so spaces around a
            // password are sent as typed.
            string u = txtLoginUser != null ? txtLoginUser.Text.Trim() : "";
            string p = txtLoginPass != null ? txtLoginPass.Password : "";

            // An empty field stops here, before anything is queued. The button and progress bar
            // are left as they were.
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p))
            {
                if (txtLoginError != null)
                {
                    txtLoginError.Text = "Введите никнейм и пароль!";
                    txtLoginError.Visibility = Visibility.Visible;
                }
                return;
            }

            if (txtLoginError != null) txtLoginError.Visibility = Visibility.Collapsed;
            // Disabling the button blocks a second submit while a request is in flight, from the
            // button and from Enter in the password box alike.
            if (btnDoLogin != null) btnDoLogin.IsEnabled = false;
            if (prgLogin != null) prgLogin.Visibility = Visibility.Visible;

            // Everything inside this delegate runs on a pool thread. Each change to controls or
            // config is wrapped in Dispatcher.Invoke, which waits until the UI thread has run it.
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // This length rule gives the same message as a refused login but sends no
                    // request. For example, "ab" with any password, or "abc" with "123", stops
                    // here; "abc" with "1234" goes on.
                    if (u.Length < 3 || p.Length < 4)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (txtLoginError != null)
                            {
                                txtLoginError.Text = "Неверный никнейм или пароль!";
                                txtLoginError.Visibility = Visibility.Visible;
                            }
                            if (btnDoLogin != null) btnDoLogin.IsEnabled = true;
                            if (prgLogin != null) prgLogin.Visibility = Visibility.Collapsed;
                        }));
                        return;
                    }

                    // The endpoint "auth/login.php" below is resolved relative to this base
                    // address.
                    Uri apiBase = new Uri("https://project-site.example/api/launcher/");
                    // A fresh cookie container is made for each attempt and passed to SendRequest.
                    CookieContainer container = new CookieContainer();

                    // Before the request, this block runs on the UI thread. If no custom mirror is
                    // set and the mirror prefix is empty, blank or equal to one specific value,
                    // the prefix is replaced with another fixed value and saved. Any other prefix
                    // is left as it is.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if ((config.CustomMirrorURL == null || config.CustomMirrorURL.Trim() == "") && 
                            (config.GithubMirrorPrefix == null || config.GithubMirrorPrefix.Trim() == "" || config.GithubMirrorPrefix == "https://mirror.ghproxy.com/"))
                        {
                            config.GithubMirrorPrefix = "https://ghproxy.net/";
                            config.Save();
                        }
                    }));

                    // The JSON body is built by string concatenation. Both values pass through
                    // Config.Escape before being placed between the quotes.
                    HttpWebRequest req = LauncherForm.SendRequest(apiBase, "auth/login.php", "POST", "{\"username\":\"" + Config.Escape(u) + "\",\"password\":\"" + Config.Escape(p) + "\"}", container);
                    // A null request is treated as no connection: nothing is read or parsed, and
                    // the user is asked whether to continue without an account.
                    if (req == null)
                    {
                        // The dialog asks a Yes/No question, and only the answer decides what
                        // happens next.
                        MessageBoxResult resChoice = MessageBox.Show(
                            "Ошибка соединения с сервером авторизации LorneTia.\n\n1. Статус по вашему запросу сейчас недоступен. Подождите 10-15 минут, пока сервер успеет подняться.\n2. Проблемы с интернетом или прокси, ошибка SSL-сертификата.\n\nСделать запасное игровое удостоверение \"Lornetia\" без аккаунта?",
                            "Launcher Error",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Error);

                        // The button and progress bar are restored before the answer is acted on,
                        // so the form is usable whichever answer is given.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (btnDoLogin != null) btnDoLogin.IsEnabled = true;
                            if (prgLogin != null) prgLogin.Visibility = Visibility.Collapsed;
                        }));

                        // On Yes, an account-less profile is saved: the typed name becomes both
                        // username and nickname, with uid 0 and role "player". The token fields
                        // are not written here. Then the same view switch and refresh as a
                        // successful login follow.
                        if (resChoice == MessageBoxResult.Yes)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                config.IsLoggedIn = true;
                                config.AuthUsername = u;
                                config.Nickname = u;
                                config.AuthUid = 0;
                                config.AuthRole = "player";
                                config.Save();
                                if (loginView != null) loginView.Visibility = Visibility.Collapsed;
                                if (dashboardView != null) dashboardView.Visibility = Visibility.Visible;
                                UpdateUserProfile();
                                UpdateStatusIndicators();
                            }));
                        }
                        return;
                    }

                    // A null parse result and a result whose ok flag is false both fall through to
                    // the else branch, which shows the invalid-credentials message.
                    LauncherResp response = LauncherForm.ParseResponse(LauncherForm.ReadResponse(req));
                    if (response != null && response.ok)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            config.IsLoggedIn = true;
                            // Missing token and expiry strings are stored as empty strings rather
                            // than null.
                            config.AuthToken = response.token ?? "";
                            config.GuardToken = response.guardToken ?? "";
                            config.AuthExpiresAt = response.expiresAt ?? "";
                            // The nickname is chosen in order: the top-level nickname, then
                            // user.nickname, then the typed name. For example, with no top-level
                            // nickname and user.nickname "abc", the saved nickname is "abc".
                            config.Nickname = response.nickname ?? (response.user != null && response.user.nickname != null ? response.user.nickname : u);
                            config.AuthUsername = response.username ?? u;
                            // The uid is copied as it is, and the role falls back to "player" when
                            // it is missing.
                            config.AuthUid = response.uid;
                            config.AuthRole = response.role ?? "player";
                            config.Save();
                            
                            // The views are switched directly here rather than through
                            // ShowDashboard, so this path does not change the changelog modal's
                            // visibility.
                            if (loginView != null) loginView.Visibility = Visibility.Collapsed;
                            if (dashboardView != null) dashboardView.Visibility = Visibility.Visible;
                            UpdateUserProfile();
                            UpdateStatusIndicators();

                            // The progress bar and button are restored last, after the profile and
                            // indicators have been refreshed.
                            if (prgLogin != null) prgLogin.Visibility = Visibility.Collapsed;
                            if (btnDoLogin != null) btnDoLogin.IsEnabled = true;
                        }));
                    }
                    else
                    {
                        // This branch handles a refusal from the server and an unreadable reply
                        // alike; both show the same message as the local length rule.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (txtLoginError != null)
                            {
                                txtLoginError.Text = "Неверный никнейм или пароль!";
                                txtLoginError.Visibility = Visibility.Visible;
                            }
                            if (btnDoLogin != null) btnDoLogin.IsEnabled = true;
                            if (prgLogin != null) prgLogin.Visibility = Visibility.Collapsed;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown in the worker ends up here. Its message is shown after
                    // a prefix, and the button and progress bar are restored so another attempt
                    // can be made.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (txtLoginError != null)
                        {
                            txtLoginError.Text = "Ошибка: " + ex.Message;
                            txtLoginError.Visibility = Visibility.Visible;
                        }
                        if (btnDoLogin != null) btnDoLogin.IsEnabled = true;
                        if (prgLogin != null) prgLogin.Visibility = Visibility.Collapsed;
                    }));
                }
            });
        }

        /// <summary>
        /// Changes only visibility. Logout clears the config before it calls this method, and the
        /// login fields keep whatever text they hold.
        /// </summary>
        private void ShowLogin()
        {
            if (loginView != null) loginView.Visibility = Visibility.Visible;
            if (dashboardView != null) dashboardView.Visibility = Visibility.Collapsed;
            if (changelogModal != null) changelogModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Besides switching sidebars, it refreshes the status line and the header indicators,
        /// because the config may have changed since the dashboard was built.
        /// </summary>
        private void ShowDashboard()
        {
            if (loginView != null) loginView.Visibility = Visibility.Collapsed;
            if (dashboardView != null) dashboardView.Visibility = Visibility.Visible;
            if (changelogModal != null) changelogModal.Visibility = Visibility.Collapsed;
            UpdateUserProfile();
            UpdateStatusIndicators();
        }

        /// <summary>
        /// Each view is shown only when the key matches its own name exactly, so any other key
        /// collapses both.
        /// </summary>
        private void SwitchTab(string tab)
        {
            settingsView.Visibility = tab == "settings" ? Visibility.Visible : Visibility.Collapsed;
            txtConsole.Visibility = tab == "console" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Callable from any thread: the line reaches the console and launcher_debug.log on the UI
        /// thread, so lines from several threads never write the file at once.
        /// </summary>
        private void AppendLog(string line)
        {
            // BeginInvoke queues the work and returns at once, so a worker that logs is never
            // blocked waiting for the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // ScrollToEnd keeps the newest line in view. The console uses "\n" as the line
                // break, while the file below uses "\r\n".
                txtConsole.AppendText(line + "\n");
                txtConsole.ScrollToEnd();
                // File errors are swallowed. By this point the line is already in the console, so
                // a failed write loses only the file copy.
                try
                {
                    // The log file sits in the same folder as the config file. For example, the
                    // line "start" logged at 14:05:09 is written as "14:05:09 start" followed by a
                    // CRLF.
                    string logPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Config.GetConfigPath()), "launcher_debug.log");
                    File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " " + line + "\r\n");
                }
                catch { }
            }));
        }

        /// <summary>
        /// The header's indicators: the accent colour when the game or Java is there, red when not.
        /// </summary>
        private void UpdateStatusIndicators()
        {
            // This runs again on every edit of the game folder input, so the game indicator
            // follows what is being typed.
            bool installed = IsGameInstalled(config.GameDir);
            txtGameStatus.Text = installed ? "● Игра установлена" : "● Игра не установлена";
            txtGameStatus.Foreground = new SolidColorBrush(installed ? Color.FromRgb(142, 190, 254) : Color.FromRgb(255, 95, 95));
            // Any non-null result from ResolveJava counts as found. The text and colour are set
            // together so the two always agree.
            bool javaFound = ResolveJava() != null;
            txtJavaStatus.Text = javaFound ? "● Java найдена" : "● Java не найдена";
            txtJavaStatus.Foreground = new SolidColorBrush(javaFound ? Color.FromRgb(142, 190, 254) : Color.FromRgb(255, 95, 95));
        }

        /// <summary>
        /// Touches only the status line. It shows player details only when the login flag is set
        /// and the nickname is not empty; otherwise it shows the ready text.
        /// </summary>
        private void UpdateUserProfile()
        {
            if (txtStatusMsg != null)
            {
                // For example, nickname "abc" with uid 42 gives text ending in "abc (UID #42)".
                // The same expression sets txtStatusMsg's first text in BuildDashboardView, so the
                // two must be kept in step.
                txtStatusMsg.Text = config.IsLoggedIn && !string.IsNullOrEmpty(config.Nickname) ? "Игрок: " + config.Nickname + " (UID #" + config.AuthUid + ")" : "Готов к запуску";
            }
        }

        /// <summary>
        /// Builds the logged-in sidebar from top to bottom: the version row, the changelog link,
        /// the RAM reading and slider, the launch button and its progress bar, the status line, the
        /// social buttons and the logout link. It also clamps the saved RAM to what the machine
        /// has.
        /// </summary>
        private Grid BuildDashboardView()
        {
            Grid grid = new Grid();
            // The total is read once, when the sidebar is built. The slider handler captures it
            // for its label.
            int totalRamMb = GetTotalSystemRamMb();

            // The saved value is clamped to the total. A value under 1024 is replaced with 4096,
            // or with the total if that is smaller. Examples: 16384 on an 8192 machine becomes
            // 8192; 0 becomes 4096 with 8192 total, or 2048 with 2048 total.
            int savedRam = config.RamMb;
            if (savedRam > totalRamMb) savedRam = totalRamMb;
            if (savedRam < 1024) savedRam = Math.Min(4096, totalRamMb);
            // This writes the clamped value to the config in memory only. It reaches the file the
            // next time anything calls Save.
            config.RamMb = savedRam;

            StackPanel sidebar = new StackPanel
            {
                Margin = new Thickness(28, 86, 28, 20),
                VerticalAlignment = VerticalAlignment.Top
            };

            // The version row shows a fixed label and a fixed version number side by side,
            // centred.
            StackPanel verStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            verStack.Children.Add(new TextBlock
            {
                Text = "Current Version ",
                FontSize = 21,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            });
            verStack.Children.Add(new TextBlock
            {
                Text = "1.0.1",
                FontSize = 21,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254))
            });
            sidebar.Children.Add(verStack);

            // The whole button, both words included, opens the changelog modal. The bottom margin
            // of 52 separates it from the RAM row.
            Button btnViewChangelog = new Button
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 52)
            };
            StackPanel chanStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            chanStack.Children.Add(new TextBlock { Text = "View ", FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(166, 178, 200)) });
            TextBlock tbLink = new TextBlock { Text = "Changelog", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254)) };
            chanStack.Children.Add(tbLink);
            btnViewChangelog.Content = chanStack;
            btnViewChangelog.Click += (s, e) =>
            {
                if (changelogModal != null) changelogModal.Visibility = Visibility.Visible;
            };
            sidebar.Children.Add(btnViewChangelog);

            // The RAM row docks its label left and its value right. LastChildFill is false, so the
            // value is not stretched.
            DockPanel dpStat = new DockPanel { LastChildFill = false };
            TextBlock tbStatLabel = new TextBlock
            {
                Text = "RAM",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(176, 189, 212))
            };
            DockPanel.SetDock(tbStatLabel, Dock.Left);
            dpStat.Children.Add(tbStatLabel);

            // The reading is "used / total" in megabytes, for example "4096 / 16384".
            txtRamVal = new TextBlock
            {
                Text = savedRam + " / " + totalRamMb,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254))
            };
            DockPanel.SetDock(txtRamVal, Dock.Right);
            dpStat.Children.Add(txtRamVal);
            sidebar.Children.Add(dpStat);

            // The range runs from 1024 to the total. With snapping, ticks fall every 512 from the
            // minimum, so a drag near 3000 settles on 3072. Value is set before the handler is
            // attached, so building the slider saves nothing.
            sliderRam = new Slider
            {
                Minimum = 1024,
                Maximum = totalRamMb,
                Value = savedRam,
                SmallChange = 512,
                LargeChange = 1024,
                IsSnapToTickEnabled = true,
                TickFrequency = 512,
                Height = 22,
                Margin = new Thickness(0, 8, 0, 18),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            sliderRam.ValueChanged += (s, e) =>
            {
                // The new value is truncated to an int for both the label and the config. Snapped
                // values are whole numbers anyway.
                if (txtRamVal != null) txtRamVal.Text = ((int)e.NewValue) + " / " + totalRamMb;
                // Saved like the settings' inputs, so both launch flows use the chosen RAM.
                config.RamMb = (int)e.NewValue;
                // Save runs on every change, so one drag across several ticks writes the config
                // file once per tick.
                config.Save();
            };
            sidebar.Children.Add(sliderRam);

            // This button is a field, so other members of the class can reach it; its clicks go to
            // BtnPlay_Click.
            btnPlay = new Button
            {
                Height = 46,
                Content = "Launch",
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 26, 46)),
                Background = new LinearGradientBrush(Color.FromRgb(158, 200, 254), Color.FromRgb(182, 214, 254), new Point(0, 0), new Point(1, 1)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 10),
                Effect = new DropShadowEffect { Color = Color.FromRgb(142, 190, 254), Direction = 270, ShadowDepth = 0, Opacity = 0.35, BlurRadius = 16 }
            };

            // This template replaces the button's default look with a Border that has 12-unit
            // corners. The Border takes its background and effect from the button through template
            // bindings. Because the default chrome is dropped, the default hover and press visuals
            // are gone too.
            ControlTemplate playBtnTmpl = new ControlTemplate(typeof(Button));
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.EffectProperty, new System.Windows.TemplateBindingExtension(Button.EffectProperty));
            
            System.Windows.FrameworkElementFactory contentPresenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // The ContentPresenter centred inside the Border is what still shows the button's
            // "Launch" text once the template is replaced.
            border.AppendChild(contentPresenter);
            
            playBtnTmpl.VisualTree = border;
            btnPlay.Template = playBtnTmpl;
            btnPlay.Click += BtnPlay_Click;
            sidebar.Children.Add(btnPlay);

            // Hidden rather than Collapsed keeps the bar's 3 units and its margin reserved, so the
            // status text below does not shift when the bar appears.
            progressBar = new ProgressBar
            {
                Height = 3,
                IsIndeterminate = true,
                Visibility = Visibility.Hidden,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254)),
                Background = new SolidColorBrush(Color.FromRgb(30, 38, 54)),
                Margin = new Thickness(0, 0, 0, 6)
            };
            sidebar.Children.Add(progressBar);

            // The first text uses the same rule as UpdateUserProfile, so the line is correct even
            // before that method first runs.
            txtStatusMsg = new TextBlock
            {
                Text = config.IsLoggedIn && !string.IsNullOrEmpty(config.Nickname) ? "Игрок: " + config.Nickname + " (UID #" + config.AuthUid + ")" : "Готов к запуску",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(140, 154, 178)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24)
            };
            sidebar.Children.Add(txtStatusMsg);

            // The social row holds two icon buttons with a 20-unit spacer between them.
            StackPanel socialsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0)
            };

            // Each social button is a transparent 30-by-30 button whose only content is a vector
            // path. Entering and leaving the button swap the path's fill between the accent colour
            // and the muted colour.
            Button btnTelegram = new Button
            {
                Width = 30,
                Height = 30,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Telegram канал LorneTia"
            };
            System.Windows.Shapes.Path tgPath = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 3,11 L 19,4 L 15,19 L 10,14 L 15,8 L 8,12.5 Z"),
                Fill = new SolidColorBrush(Color.FromRgb(88, 107, 136)),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 18,
                Height = 18
            };
            btnTelegram.Content = tgPath;
            btnTelegram.MouseEnter += (s, e) => { tgPath.Fill = new SolidColorBrush(Color.FromRgb(142, 190, 254)); };
            btnTelegram.MouseLeave += (s, e) => { tgPath.Fill = new SolidColorBrush(Color.FromRgb(88, 107, 136)); };
            // Starting the address with UseShellExecute hands it to the system's default handler.
            // Any failure is ignored, and the user is not told.
            btnTelegram.Click += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://t.me/project_channel") { UseShellExecute = true }); } catch { }
            };
            socialsPanel.Children.Add(btnTelegram);
            
            // This empty Border is only the gap between the two icons.
            socialsPanel.Children.Add(new Border { Width = 20 });

            // This follows the same pattern as the first social button, with a 20-by-20 icon and
            // its own address.
            Button btnDiscord = new Button
            {
                Width = 30,
                Height = 30,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Discord сообщество LorneTia"
            };
            System.Windows.Shapes.Path dcPath = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 5,4 C 2.5,4 1.5,5.5 1.5,5.5 C 1.5,5.5 0.5,13.5 3,18 C 4.5,19 6.5,19 6.5,19 L 7.5,17.5 C 5,16.8 4.2,15.5 4.2,15.5 C 4.2,15.5 4.6,15.8 5.5,16.2 C 7,17 9.5,17.5 12,17.5 C 14.5,17.5 17,17 18.5,16.2 C 19.4,15.8 19.8,15.5 19.8,15.5 C 19.8,15.5 19,16.8 16.5,17.5 L 17.5,19 C 17.5,19 19.5,19 21,18 C 23.5,13.5 22.5,5.5 22.5,5.5 C 22.5,5.5 21.5,4 19,4 C 17.5,4.8 16.5,6.5 16.5,6.5 C 15,6 13.5,5.8 12,5.8 C 10.5,5.8 9,6 7.5,6.5 C 7.5,6.5 6.5,4.8 5,4 Z M 8.5,10 C 9.3,10 10,10.7 10,11.5 C 10,12.3 9.3,13 8.5,13 C 7.7,13 7,12.3 7,11.5 C 7,10.7 7.7,10 8.5,10 Z M 15.5,10 C 16.3,10 17,10.7 17,11.5 C 17,12.3 16.3,13 15.5,13 C 14.7,13 14,12.3 14,11.5 C 14,10.7 14.7,10 15.5,10 Z"),
                Fill = new SolidColorBrush(Color.FromRgb(88, 107, 136)),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 20,
                Height = 20
            };
            btnDiscord.Content = dcPath;
            btnDiscord.MouseEnter += (s, e) => { dcPath.Fill = new SolidColorBrush(Color.FromRgb(142, 190, 254)); };
            btnDiscord.MouseLeave += (s, e) => { dcPath.Fill = new SolidColorBrush(Color.FromRgb(88, 107, 136)); };
            btnDiscord.Click += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true }); } catch { }
            };
            socialsPanel.Children.Add(btnDiscord);

            sidebar.Children.Add(socialsPanel);

            // Despite its label, this link only logs out; picking another account happens
            // afterwards on the login sidebar.
            Button btnLogout = new Button
            {
                Content = "[ Сменить аккаунт ]",
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromArgb(90, 160, 175, 200)),
                FontSize = 10.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Clears the login flag and both tokens, saves, and returns to the login sidebar.
            // Username, nickname, uid and role stay in the config.
            btnLogout.Click += (s, e) =>
            {
                config.IsLoggedIn = false;
                config.AuthToken = "";
                config.GuardToken = "";
                config.Save();
                ShowLogin();
            };
            sidebar.Children.Add(btnLogout);

            grid.Children.Add(sidebar);
            return grid;
        }

        /// <summary>
        /// Builds the sign-in sidebar: a title, name and password inputs, a hidden error line and
        /// progress bar, the login button, an account-less button and a registration link. Its
        /// fields are the controls that DoLogin reads and updates.
        /// </summary>
        private Grid BuildLoginView()
        {
            Grid grid = new Grid();
            StackPanel sidebar = new StackPanel
            {
                Margin = new Thickness(32, 86, 32, 20),
                VerticalAlignment = VerticalAlignment.Top
            };

            TextBlock logo = new TextBlock
            {
                Text = "LorneTia",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            sidebar.Children.Add(logo);

            TextBlock tag = new TextBlock
            {
                Text = "Вход в аккаунт",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 22)
            };
            sidebar.Children.Add(tag);

            TextBlock lblUser = new TextBlock
            {
                Text = "Логин / Никнейм:",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 175, 200)),
                Margin = new Thickness(0, 0, 0, 4)
            };
            sidebar.Children.Add(lblUser);

            Border uBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(25, 31, 45)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The name input is filled with the saved username only at build time; later changes
            // to the config do not update it.
            txtLoginUser = new TextBox
            {
                Text = config.AuthUsername,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                BorderThickness = new Thickness(0),
                CaretBrush = System.Windows.Media.Brushes.White
            };
            uBorder.Child = txtLoginUser;
            sidebar.Children.Add(uBorder);

            TextBlock lblPass = new TextBlock
            {
                Text = "Пароль:",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 175, 200)),
                Margin = new Thickness(0, 0, 0, 4)
            };
            sidebar.Children.Add(lblPass);

            Border pBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(25, 31, 45)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10)
            };
            // A PasswordBox is used, so the secret is read through Password rather than Text, as
            // DoLogin does.
            txtLoginPass = new PasswordBox
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                BorderThickness = new Thickness(0),
                CaretBrush = System.Windows.Media.Brushes.White
            };
            // Enter in the password box submits, the same as clicking the login button, and is
            // ignored while that button is disabled by a request in flight.
            txtLoginPass.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return && (btnDoLogin == null || btnDoLogin.IsEnabled)) DoLogin();
            };
            pBorder.Child = txtLoginPass;
            sidebar.Children.Add(pBorder);

            // The error line stays collapsed and empty until DoLogin gives it a message. It wraps,
            // so long exception messages fit the sidebar.
            txtLoginError = new TextBlock
            {
                Text = "",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 95, 95)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            sidebar.Children.Add(txtLoginError);

            // Collapsed takes no space until DoLogin shows the bar during a request.
            prgLogin = new ProgressBar
            {
                Height = 3,
                IsIndeterminate = true,
                Visibility = Visibility.Collapsed,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254)),
                Background = new SolidColorBrush(Color.FromRgb(30, 38, 54)),
                Margin = new Thickness(0, 0, 0, 10)
            };
            sidebar.Children.Add(prgLogin);

            // DoLogin turns IsEnabled off and back on again; the Enter handler above checks the
            // same flag.
            btnDoLogin = new Button
            {
                Height = 42,
                Content = "Войти",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 26, 46)),
                Background = new LinearGradientBrush(Color.FromRgb(158, 200, 254), Color.FromRgb(182, 214, 254), new Point(0, 0), new Point(1, 1)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new DropShadowEffect { Color = Color.FromRgb(142, 190, 254), Direction = 270, ShadowDepth = 0, Opacity = 0.35, BlurRadius = 14 }
            };

            // This is the same template as the launch button, with 11-unit corners.
            ControlTemplate loginBtnTmpl = new ControlTemplate(typeof(Button));
            System.Windows.FrameworkElementFactory loginBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
            loginBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            loginBorder.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
            loginBorder.SetValue(Border.EffectProperty, new System.Windows.TemplateBindingExtension(Button.EffectProperty));
            System.Windows.FrameworkElementFactory loginContent = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            loginContent.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            loginContent.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            loginBorder.AppendChild(loginContent);
            loginBtnTmpl.VisualTree = loginBorder;
            btnDoLogin.Template = loginBtnTmpl;

            btnDoLogin.Click += (s, e) => DoLogin();
            sidebar.Children.Add(btnDoLogin);

            // The account-less button has a translucent fill and a thin outline instead of a
            // gradient.
            Button btnOffline = new Button
            {
                Height = 34,
                Content = "Играть без аккаунта",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 195, 220)),
                Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Unlike the gradient buttons, this template also binds BorderBrush and
            // BorderThickness, so the 1-unit outline survives when the default template is
            // replaced.
            ControlTemplate offBtnTmpl = new ControlTemplate(typeof(Button));
            System.Windows.FrameworkElementFactory offlineBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
            offlineBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            offlineBorder.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
            offlineBorder.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Button.BorderBrushProperty));
            offlineBorder.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Button.BorderThicknessProperty));
            System.Windows.FrameworkElementFactory offlineContent = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            offlineContent.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            offlineContent.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            offlineBorder.AppendChild(offlineContent);
            offBtnTmpl.VisualTree = offlineBorder;
            btnOffline.Template = offBtnTmpl;

            // Signs in without a request. The profile gets uid 0 and role "player", and no tokens
            // are written.
            btnOffline.Click += (s, e) =>
            {
                config.IsLoggedIn = true;
                // The name is trimmed, and an empty name falls back to "Player". For example, "
                // abc " is saved as "abc".
                config.AuthUsername = string.IsNullOrEmpty(txtLoginUser.Text.Trim()) ? "Player" : txtLoginUser.Text.Trim();
                config.Nickname = config.AuthUsername;
                config.AuthUid = 0;
                config.AuthRole = "player";
                config.Save();
                // ShowDashboard then shows the chosen name with UID #0 on the status line.
                ShowDashboard();
            };
            sidebar.Children.Add(btnOffline);

            Button btnReg = new Button
            {
                Content = "Нет аккаунта? Зарегистрироваться на сайте",
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(142, 190, 254)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Opens the site's address with the default handler; failures are ignored, as with the
            // social buttons.
            btnReg.Click += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://project-site.example") { UseShellExecute = true }); } catch { }
            };
            sidebar.Children.Add(btnReg);

            grid.Children.Add(sidebar);
            return grid;
        }

        /// <summary>
        /// Built Collapsed; SwitchTab reveals it. Each input saves to the config on every change,
        /// with no confirm step.
        /// </summary>
        private Grid BuildSettingsView()
        {
            Grid grid = new Grid { Visibility = Visibility.Collapsed };
            StackPanel panel = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };

            panel.Children.Add(new TextBlock 
            {
                Text = "Параметры запуска и директории",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // Each handler is attached after its input is created with the saved value, so filling
            // the inputs at build time triggers no save.
            panel.Children.Add(CreateFormLabel("Папка игры (gameDir):"));
            TextBox txtDir = CreateSettingInput(config.GameDir);
            // Each keystroke writes the folder, saves the file and refreshes both header
            // indicators.
            txtDir.TextChanged += (s, e) => { config.GameDir = txtDir.Text; config.Save(); UpdateStatusIndicators(); };
            panel.Children.Add(txtDir);

            panel.Children.Add(CreateFormLabel("Кастомный путь к java.exe (оставьте пустым для автопоиска):"));
            TextBox txtJava = CreateSettingInput(config.CustomJavaPath);
            // Changing the Java path saves it, but this handler does not refresh the indicators.
            // The Java status changes on the next call to UpdateStatusIndicators.
            txtJava.TextChanged += (s, e) => { config.CustomJavaPath = txtJava.Text; config.Save(); };
            panel.Children.Add(txtJava);

            panel.Children.Add(CreateFormLabel("Аргументы JVM (Java Virtual Machine):"));
            TextBox txtJvm = CreateSettingInput(config.JvmArgs);
            // The JVM arguments are stored as the raw typed string; nothing here splits or checks
            // them.
            txtJvm.TextChanged += (s, e) => { config.JvmArgs = txtJvm.Text; config.Save(); };
            panel.Children.Add(txtJvm);

            grid.Children.Add(panel);
            return grid;
        }

        /// <summary>
        /// A label in the style of the login view's.
        /// </summary>
        private TextBlock CreateFormLabel(string text)
        {
            // The font size, colour and bottom margin match the login view's field labels.
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 175, 200)),
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// A text box that carries the login view's input frame itself, since the settings view
        /// adds it without a Border around it.
        /// </summary>
        private TextBox CreateSettingInput(string value)
        {
            // The padding, border and bottom margin repeat the values of the Border the login view
            // wraps around its inputs.
            return new TextBox
            {
                Text = value,
                Background = new SolidColorBrush(Color.FromRgb(25, 31, 45)),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 12),
                CaretBrush = System.Windows.Media.Brushes.White
            };
        }
    }
}
