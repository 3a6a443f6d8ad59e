/*
 * Runs the app's main window: it starts on a sign-in form and, after a successful login, replaces
 * its content with a grouped, filterable list of remote computers, plus menus for sessions,
 * enrollment codes, SOS support, password changes and updates. Each server call goes through the
 * current Client. When an await returns, the result is checked against the generation counter and
 * the closing flag, so replies that arrive after sign-out, a newer sign-in or window close are
 * dropped. A 15-second timer reloads the dashboard into computers and rebuilds the tree, and may
 * then run an update check. Open remote desktops are kept in sessions, keyed by computer id, and
 * are shut down on sign-out, on a 401 reply, after a password change and when the window closes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Connect.Updates;

namespace EllaRel.Windows
{
    public class MainWindow : Window
    {
        /// <summary>
        /// Loaded when the window is created. Favorites, the remember-login flag and saved
        /// credentials are read and written through this one object for the rest of the window's
        /// life.
        /// </summary>
        private Preferences preferences = Preferences.Load();
        /// <summary>
        /// client and user are null whenever the sign-in form is showing. OnKeyDown, Refresh, the
        /// timer tick and the dialogs test client to decide whether anyone is signed in.
        /// </summary>
        private Client client;
        private User user;
        private List<Computer> computers = new List<Computer>();
        /// <summary>
        /// Holds at most one session window per computer id. An entry is removed by the Closed
        /// handler that Open registers, so a second Open for the same id reuses the existing window
        /// instead of starting another.
        /// </summary>
        private Dictionary<string, SessionWindow> sessions = new Dictionary<string, SessionWindow>();
        /// <summary>
        /// Names of groups the user has collapsed. BuildTree reads this set to restore each group's
        /// expansion after every rebuild, and ShowLogin clears it so the next account starts with
        /// every group expanded.
        /// </summary>
        private HashSet<string> collapsed = new HashSet<string>();
        private DispatcherTimer timer = new DispatcherTimer();
        private TextBlock feedback, account, summary, selection;
        private TextBox search;
        private CheckBox onlineOnly, favoritesOnly;
        private TreeView tree;
        private Button connect, refresh;
        /// <summary>
        /// loading stops Refresh from overlapping itself. closing is set once the window starts
        /// closing or an installer takes over. treeBuilding marks that BuildTree is running, so
        /// nested rebuild calls and expand/collapse events raised during a rebuild are ignored.
        /// </summary>
        private bool loading, closing, treeBuilding;
        /// <summary>
        /// Bumped by each sign-in attempt, by ShowLogin, by Logout and by the Closing handler.
        /// Async handlers copy it before awaiting and discard their result if it has moved. For
        /// example, a dashboard reply captured at generation 3 is dropped if the user signed out
        /// (generation 4) while it was in flight.
        /// </summary>
        private int generation;
        private readonly WindowsUpdates updates = new WindowsUpdates("windows");
        private bool checkingUpdates;
        /// <summary>
        /// The update prompt currently open, if any. It is closed before a newer prompt is shown,
        /// before a new remote session opens, and when the main window closes.
        /// </summary>
        private Window updateNotice;

        public MainWindow()
        {
            Ui.Apply(this);
            Title = "Connect · Computers";
            Width = 490;
            Height = 800;
            MinWidth = 450;
            MinHeight = 600;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 14;
            Background = new SolidColorBrush(Color.FromRgb(247, 246, 250));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The timer is started only after a successful sign-in and is stopped by ShowLogin,
            // Logout and the Closing handler. Each tick first reloads the list. It then considers
            // an update check only if someone is signed in, no session window is open, and the
            // updater reports that a check is due.
            timer.Interval = TimeSpan.FromSeconds(15);
            timer.Tick += async (object sender, EventArgs args) => {
                await Refresh();
                if (client != null && sessions.Count == 0 && updates.Due) await CheckForUpdates(false);
            };
            Loaded += async (object sender, RoutedEventArgs args) => await CheckForUpdates(false);
            // closing is set and generation is bumped before anything is stopped. Any await that
            // completes during shutdown therefore sees a changed state and leaves the UI alone.
            Closing += (object sender, System.ComponentModel.CancelEventArgs args) => {
                if (updateNotice != null) updateNotice.Close();
                closing = true;
                generation++;
                timer.Stop();
                // The values are copied with ToArray first, so a session's Closed handler removing
                // itself from sessions cannot change the dictionary while it is being enumerated.
                foreach (SessionWindow session in sessions.Values.ToArray()) session.ShutdownAndStop();
            };
            // The window starts at the sign-in form; the computer list is built only after a login
            // succeeds.
            ShowLogin();
        }

        /// <summary>
        /// Resets all signed-in state and rebuilds the window content as the sign-in form. Bumping
        /// generation first makes any dashboard load, refresh or dialog result still in flight for
        /// the previous account stale. Stopping the timer keeps a tick from reaching Refresh, which
        /// would otherwise return early on the null client. Called at startup, from Logout, and
        /// when a refresh gets a 401.
        /// </summary>
        private void ShowLogin()
        {
            generation++;
            timer.Stop();
            client = null;
            user = null;
            computers.Clear();
            collapsed.Clear();
            Title = "Connect · Sign in";

            DockPanel root = new DockPanel();
            Border stripe = new Border { Height = 4, Background = Ui.Blue };
            DockPanel.SetDock(stripe, Dock.Top);
            root.Children.Add(stripe);
            Button about = Ui.Button("About · " + BuildInfo.Version);
            about.Click += (object sender, RoutedEventArgs args) => ShowAbout();
            about.Foreground = Ui.Muted;
            about.HorizontalAlignment = HorizontalAlignment.Center;
            about.Margin = new Thickness(0, 12, 0, 18);
            DockPanel.SetDock(about, Dock.Bottom);
            root.Children.Add(about);
            // The form stack is laid out right-to-left, while the email, password, address and pin
            // boxes below are each set back to left-to-right so that addresses and fingerprints
            // keep their normal character order.
            StackPanel stack = new StackPanel { Margin = new Thickness(32, 28, 32, 18), MaxWidth = 400, FlowDirection = FlowDirection.RightToLeft };
            stack.Children.Add(Ui.Brand(190));
            TextBlock subtitle = Ui.Text("Your computers, one click away", 16);
            subtitle.Margin = new Thickness(0, 10, 0, 27);
            subtitle.Foreground = Ui.Muted;
            stack.Children.Add(subtitle);
            StackPanel card = new StackPanel { Margin = new Thickness(23) };
            Border shadow = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(26),
                Child = card
            };
            stack.Children.Add(shadow);
            TextBlock signIn = Ui.Text("Sign in", 21);
            signIn.FontWeight = FontWeights.SemiBold;
            signIn.Margin = new Thickness(0, 0, 0, 21);
            card.Children.Add(signIn);
            card.Children.Add(Ui.Text("Email", 13));
            TextBox email = new TextBox { Text = preferences.Email ?? "", FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 7, 0, 17) };
            AutomationProperties.SetName(email, "Email");
            card.Children.Add(email);
            card.Children.Add(Ui.Text("Password", 13));
            PasswordBox password = new PasswordBox { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 7, 0, 15) };
            AutomationProperties.SetName(password, "Password");
            card.Children.Add(password);
            CheckBox remember = new CheckBox
            {
                Content = "Remember email and password on this computer",
                IsChecked = preferences.RememberLogin,
                Margin = new Thickness(0, 0, 0, 10)
            };
            card.Children.Add(remember);
            TextBlock credentialNote = Ui.Text("Credentials are encrypted for the current Windows user.", 11);
            credentialNote.Foreground = Ui.Muted;
            credentialNote.Margin = new Thickness(0, 0, 0, 14);
            card.Children.Add(credentialNote);
            TextBlock error = Ui.Text("", 12);
            error.Foreground = Brushes.Firebrick;
            error.Margin = new Thickness(0, 0, 0, 6);
            card.Children.Add(error);
            Button login = Ui.Button("Sign in");
            login.Height = 43;
            login.Margin = new Thickness(0, 4, 0, 0);
            login.Background = Ui.Blue;
            login.Foreground = Brushes.White;
            login.IsDefault = true;
            card.Children.Add(login);

            StackPanel serverPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            serverPanel.Children.Add(Ui.Text("Server address", 12));
            // The address box is filled from preferences without an empty-string fallback, unlike
            // email and pin, so it shows whatever saved address the preferences hold.
            TextBox address = new TextBox { Text = preferences.Address, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 12) };
            AutomationProperties.SetName(address, "Server address");
            serverPanel.Children.Add(address);
            serverPanel.Children.Add(Ui.Text("Private certificate SHA-256 fingerprint (optional)", 12));
            TextBox pin = new TextBox { Text = preferences.Pin ?? "", FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetName(pin, "Server certificate fingerprint");
            serverPanel.Children.Add(pin);
            // When the build targets a managed server, the expander is not added. The address and
            // pin boxes still exist, though, and still supply their saved values to the login
            // request and to the saved-password lookup below.
            if (!BuildInfo.ManagedServer)
                stack.Children.Add(new Expander { Header = "Server connection settings", Content = serverPanel, Margin = new Thickness(2, 21, 2, 0), Foreground = Ui.Muted });

            root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            // The saved entry follows the current server address, account email and pin.
            // If it exists, the user sees the saved email/password prefilled
            // and can simply press Sign-In.
            bool autofilled = preferences.TryGetPassword(address.Text, email.Text, pin.Text, out string saved);
            if (autofilled) password.Password = saved;
            // Drops this method's reference to the saved password once the box holds it.
            saved = null;
            // An autofilled password belongs to one address, email and pin. Editing any of those
            // three boxes therefore clears it. A password the user typed is left alone, because
            // autofilled is false at that point.
            TextChangedEventHandler invalidateAutofill = (object sender, TextChangedEventArgs args) => {
                if (autofilled) {
                    password.Clear();
                    autofilled = false;
                }
            };
            email.TextChanged += invalidateAutofill;
            address.TextChanged += invalidateAutofill;
            pin.TextChanged += invalidateAutofill;
            // Unticking the box removes the saved credentials right away rather than waiting for
            // the next login. If removal throws, the error text is shown and the box is ticked
            // again.
            remember.Unchecked += (object sender, RoutedEventArgs args) => {
                try { preferences.ClearLogin(); }
                catch { error.Text = "Saved credentials could not be removed. Check access to the preferences folder."; remember.IsChecked = true; }
            };
            // Disables every input while the request runs, so the values sent cannot change
            // mid-flight. It then logs in and loads the first dashboard with a new Client built
            // from the address and pin boxes. client, user and computers are replaced only after
            // both calls succeed, so a failing login or dashboard call leaves them as they were
            // and shows the exception message.
            login.Click += async (object sender, RoutedEventArgs args) => {
                login.IsEnabled = false;
                email.IsEnabled = address.IsEnabled = pin.IsEnabled = password.IsEnabled = remember.IsEnabled = false;
                login.Content = "Signing in…";
                error.Text = "";
                // Taking a fresh generation means that if another sign-in starts or the window
                // closes before the awaits finish, the check below discards this attempt's
                // dashboard.
                int current = ++generation;
                string plainPassword = password.Password;
                string loginEmail = email.Text.Trim();
                // The remember flag is read now, before the awaits, so ticking or unticking during
                // the request does not change what is stored.
                bool persist = remember.IsChecked == true;
                try {
                    Client api = new Client(address.Text, pin.Text);
                    await api.Send<Reply>("/api/login", new { email = loginEmail, password = plainPassword });
                    Dashboard first = await api.Send<Dashboard>("/api/dashboard");
                    if (closing || current != generation) return;
                    client = api;
                    user = first.user;
                    // A dashboard without a devices array gives an empty list rather than null, so
                    // later LINQ over computers stays valid.
                    computers = (first.devices ?? new Computer[0]).ToList();
                    string credentialWarning = "";
                    // StoreLogin receives the Client's Address and Pin properties rather than the
                    // raw box text, plus the persist flag. A storage failure does not undo the
                    // sign-in; it only produces a warning that is shown once the list view exists.
                    try { preferences.StoreLogin(api.Address, loginEmail, api.Pin, plainPassword, persist); }
                    catch { credentialWarning = "Signed in, but the credentials could not be saved on this computer."; }
                    // Immediately make the app window unable to expose the same password later.
                    password.Clear();
                    ShowComputers();
                    // feedback is created by ShowComputers, so the warning can only be assigned
                    // after that call.
                    feedback.Text = credentialWarning;
                    timer.Start();
                }
                catch (Exception ex) {
                    error.Text = ex.Message;
                }
                finally {
                    // Runs after success as well as failure, so a failed attempt leaves the form
                    // editable and the button ready for another try.
                    plainPassword = null;
                    login.Content = "Sign in";
                    login.IsEnabled = true;
                    email.IsEnabled = address.IsEnabled = pin.IsEnabled = password.IsEnabled = remember.IsEnabled = true;
                }
            };
            L.Apply(this);
        }

        /// <summary>
        /// Replaces the window content with the signed-in layout: main menu and stripe at the top,
        /// a header with search and filters, a summary card docked at the bottom, and the tree
        /// filling the rest. It needs user to be set, and it assigns the search, filter, tree,
        /// connect, refresh and text fields that BuildTree, Refresh and UpdateSelection then use.
        /// </summary>
        private void ShowComputers()
        {
            Title = "Connect · " + user.email;
            // LastChildFill makes the tree's border, the last child added, take all space left
            // over by the docked parts. For that to work, the summary card has to be added before
            // the tree.
            DockPanel root = new DockPanel { LastChildFill = true };
            Content = root;
            Menu mainMenu = BuildMainMenu();
            DockPanel.SetDock(mainMenu, Dock.Top);
            root.Children.Add(mainMenu);
            Border stripe = new Border { Height = 4, Background = Ui.Blue };
            DockPanel.SetDock(stripe, Dock.Top);
            root.Children.Add(stripe);

            StackPanel top = new StackPanel { Margin = new Thickness(16, 14, 16, 4) };
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            DockPanel titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Button addComputer = Ui.Button("+ Add computer");
            addComputer.ToolTip = "Create a deployment code and select a connection policy";
            addComputer.Click += async (object sender, RoutedEventArgs args) => await DeploymentDialog();
            DockPanel.SetDock(addComputer, Dock.Right);
            titleRow.Children.Add(addComputer);
            titleRow.Children.Add(Ui.Brand(142));
            top.Children.Add(titleRow);

            DockPanel accountRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            account = Ui.Text(user.email, 13);
            account.Foreground = Ui.Muted;
            account.FlowDirection = FlowDirection.LeftToRight;
            Menu accountMenu = new Menu
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            MenuItem menu = new MenuItem { Header = "Account" };
            MenuItem manageAccount = new MenuItem { Header = "Manage customers and computers" };
            manageAccount.Click += (object sender, RoutedEventArgs args) => OpenPortal();
            MenuItem forgetCredentials = new MenuItem { Header = "Remove saved credentials" };
            // Removing saved credentials here leaves the current sign-in in place; only what is
            // stored in preferences is cleared, and the outcome is reported in feedback.
            forgetCredentials.Click += (object sender, RoutedEventArgs args) => { try { preferences.ClearLogin(); feedback.Text = "Saved credentials removed"; } catch { feedback.Text = "Saved credentials could not be removed"; } };
            menu.Items.Add(forgetCredentials);
            MenuItem signOut = new MenuItem { Header = "Exit" };
            signOut.Click += async (object sender, RoutedEventArgs args) => await Logout();
            menu.Items.Add(manageAccount);
            menu.Items.Add(signOut);
            accountMenu.Items.Add(menu);
            DockPanel.SetDock(accountMenu, Dock.Right);
            accountRow.Children.Add(accountMenu);
            accountRow.Children.Add(account);
            top.Children.Add(accountRow);

            DockPanel searchRow = new DockPanel { Margin = new Thickness(0, 3, 0, 5) };
            refresh = Ui.Button("↻");
            refresh.ToolTip = "Refresh · F5";
            refresh.Click += async (object sender, RoutedEventArgs args) => { await Refresh(); };
            DockPanel.SetDock(refresh, Dock.Left);
            searchRow.Children.Add(refresh);
            search = new TextBox
            {
                Padding = new Thickness(10, 7, 10, 7),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Search computer or organization · Ctrl+F",
                FlowDirection = FlowDirection.RightToLeft
            };
            AutomationProperties.SetName(search, "Search computer or organization");
            Button clearSearch = Ui.Button("×");
            clearSearch.ToolTip = "Clear search";
            clearSearch.Click += (object sender, RoutedEventArgs args) => { search.Clear(); search.Focus(); };
            DockPanel.SetDock(clearSearch, Dock.Right);
            searchRow.Children.Add(clearSearch);
            Grid searchPanel = new Grid();
            searchPanel.Children.Add(search);
            TextBlock placeholder = Ui.Text("Search computer or organization", 13);
            placeholder.Foreground = Ui.Muted;
            placeholder.FlowDirection = FlowDirection.RightToLeft;
            placeholder.Margin = new Thickness(12, 0, 12, 0);
            // The placeholder sits over the search box in the same grid cell. With hit testing
            // off, clicks pass through it to the box underneath.
            placeholder.IsHitTestVisible = false;
            searchPanel.Children.Add(placeholder);
            search.TextChanged += (object sender, TextChangedEventArgs args) =>
                placeholder.Visibility = string.IsNullOrEmpty(search.Text) ? Visibility.Visible : Visibility.Collapsed;
            searchRow.Children.Add(searchPanel);
            top.Children.Add(searchRow);

            StackPanel filterRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Thickness(0, 6, 0, 10)
            };
            onlineOnly = new CheckBox { Content = "Online only", Margin = new Thickness(0, 0, 0, 0) };
            favoritesOnly = new CheckBox { Content = "Favorites", Margin = new Thickness(18, 0, 0, 0) };
            filterRow.Children.Add(onlineOnly);
            filterRow.Children.Add(favoritesOnly);
            top.Children.Add(filterRow);

            // Builds a View submenu inside the account menu. Each item sets IsExpanded on the
            // group rows that have children, which raises their Expanded or Collapsed handlers and
            // so records the change in collapsed. Each lambda captures its own expand value from
            // the loop.
            MenuItem view = new MenuItem { Header = "View" };
            foreach (bool expand in new[] { true, false }) {
                MenuItem v = new MenuItem { Header = expand ? "Expand all groups" : "Collapse all groups" };
                v.Click += (object sender, RoutedEventArgs args) => {
                    foreach (TreeViewItem folder in tree.Items.OfType<TreeViewItem>().Where(x => x.HasItems)) folder.IsExpanded = expand;
                };
                view.Items.Add(v);
            }
            // Inserting at index 0 puts View before the Account item already in this menu.
            accountMenu.Items.Insert(0, view);

            Border summaryPanel = new Border
            {
                Child = new StackPanel { Margin = new Thickness(12, 4, 12, 12), FlowDirection = FlowDirection.RightToLeft },
                Background = Brushes.White,
                CornerRadius = new CornerRadius(24),
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(14, 10, 14, 14)
            };
            DockPanel.SetDock(summaryPanel, Dock.Bottom);
            root.Children.Add(summaryPanel);
            StackPanel summaryStack = (StackPanel)summaryPanel.Child;
            feedback = Ui.Text("", 12);
            feedback.Foreground = Ui.Muted;
            feedback.Margin = new Thickness(0, 0, 0, 5);
            summaryStack.Children.Add(feedback);
            selection = Ui.Text("Select a computer to connect", 13);
            selection.Margin = new Thickness(6, 10, 6, 6);
            summaryStack.Children.Add(selection);
            connect = Ui.Button("Connect");
            connect.Height = 42;
            connect.Background = Ui.Blue;
            connect.Foreground = Brushes.White;
            connect.IsEnabled = false;
            connect.Click += (object sender, RoutedEventArgs args) => ConnectSelected();
            summaryStack.Children.Add(connect);
            summary = Ui.Text("", 12);
            summary.Foreground = Ui.Muted;
            summary.Margin = new Thickness(0, 6, 0, 0);
            summaryStack.Children.Add(summary);

            tree = new TreeView
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            root.Children.Add(new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(24),
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(14, 0, 14, 0),
                Child = tree
            });
            ScrollViewer.SetHorizontalScrollBarVisibility(tree, ScrollBarVisibility.Disabled);
            tree.SelectedItemChanged += (object sender, RoutedPropertyChangedEventArgs<object> args) => UpdateSelection();
            // A double-click connects only when it lands inside a computer row. FindRow returns
            // null for group headings and for a row's own buttons, and in that case the event is
            // left unhandled.
            tree.MouseDoubleClick += (object sender, System.Windows.Input.MouseButtonEventArgs args) => {
                if (FindRow(args.OriginalSource as DependencyObject) != null)
                {
                    ConnectSelected();
                    args.Handled = true;
                }
            };
            // Enter connects the selected item. ConnectSelected does nothing when a group row is
            // selected, because its Tag is not a Computer.
            tree.KeyDown += (object sender, System.Windows.Input.KeyEventArgs args) => {
                if (args.Key == System.Windows.Input.Key.Return) {
                    ConnectSelected();
                    args.Handled = true;
                }
            };
            // Search text and both filter boxes each trigger a full rebuild. The search box also
            // has the placeholder handler above, and both handlers run on every keystroke.
            search.TextChanged += (object sender, TextChangedEventArgs args) => BuildTree();
            onlineOnly.Checked += (object sender, RoutedEventArgs args) => BuildTree();
            onlineOnly.Unchecked += (object sender, RoutedEventArgs args) => BuildTree();
            favoritesOnly.Checked += (object sender, RoutedEventArgs args) => BuildTree();
            favoritesOnly.Unchecked += (object sender, RoutedEventArgs args) => BuildTree();
            // The first build uses the computers loaded by the login handler.
            BuildTree();
            L.Apply(this);
        }

        /// <summary>
        /// Shortcuts apply only while signed in, since search and the refresh button exist only in
        /// the list view. F5 starts a refresh without awaiting it; if one is already running,
        /// Refresh's loading flag makes this press a no-op.
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (client == null) return;
            if (e.Key == System.Windows.Input.Key.F5) { var _ = Refresh(); e.Handled = true; }
            if (e.Key == System.Windows.Input.Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            { search.Focus(); search.SelectAll(); e.Handled = true; }
        }

        /// <summary>
        /// Walks up from the element that was clicked until it reaches the tree. It returns the
        /// first TreeViewItem found only if that row carries a Computer, and returns null as soon
        /// as a Button is passed, so clicks on a row's star or action buttons are not treated as
        /// row clicks.
        /// </summary>
        private TreeViewItem FindRow(DependencyObject source)
        {
            while (source != null && source != tree)
            {
                if (source is TreeViewItem row) return row.Tag is Computer ? row : null;
                if (source is Button) return null;
                // Content elements such as text runs are not Visuals, so for those nodes the walk
                // uses the logical parent instead of the visual one.
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            return null;
        }

        /// <summary>
        /// Returns null before the list view exists, when nothing is selected, or when the
        /// selection is a group or placeholder row.
        /// </summary>
        private Computer Selected() => (tree == null ? null : tree.SelectedItem as TreeViewItem)?.Tag as Computer;

        /// <summary>
        /// Scopes favorites by server address, user id and computer id, so the same computer id
        /// under another server or account counts as a different favorite. For example, address
        /// "srv", user "7" and computer "42" give "srv|7|42". Needs client and user to be set.
        /// </summary>
        private string FavoriteKey(Computer d) => client.Address + "|" + user.id + "|" + d.id;

        /// <summary>
        /// Enables Connect only for an online computer, and rewrites the button text and hint line
        /// for three cases: no computer selected, online, and offline.
        /// </summary>
        private void UpdateSelection()
        {
            Computer d = Selected();
            connect.IsEnabled = d != null && d.Online;
            connect.Content = d == null ? "Connect" : (d.Online ? "Connect to computer" : "Computer is offline");
            selection.Text = d == null ? "Select a computer to connect" : (d.name ?? "Computer") + " · " + (d.Online ? "Connection follows the deployment policy" : "Check that the computer is awake and the Agent is running");
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T. BuildTree uses it to
        /// find the ScrollViewer inside the tree's template. It returns null when there are no
        /// visual children yet, for example before the template has been applied.
        /// </summary>
        private static T FindVisual<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T found) return found;
                found = FindVisual<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the whole tree from computers. It filters by the two check boxes and the search
        /// text, groups by Group in key order, and adds a placeholder row when nothing matches.
        /// Selection is carried across by computer id and the scroll position is put back
        /// afterwards, so a timer refresh does not move the user's place.
        /// </summary>
        private void BuildTree()
        {
            // The flag makes a nested call, such as one raised by a filter change during a build,
            // return at once instead of clearing the tree mid-build.
            if (tree == null || treeBuilding) return;
            treeBuilding = true;
            // Scroll offset and selection are read before Items.Clear, which discards the rows
            // they belong to.
            ScrollViewer scroll = FindVisual<ScrollViewer>(tree);
            double offset = scroll == null ? 0 : scroll.VerticalOffset;
            Computer selectedDevice = Selected();
            string query = search.Text.Trim();
            tree.Items.Clear();
            // A computer is shown when it passes both filters and the trimmed query appears,
            // ignoring case, in either its name or its Group. For example, "acc" matches a
            // computer named "Accounting-PC", and also any computer whose group is "Accounts". An
            // empty query matches everything.
            var shown = computers.Where(d =>
                (onlineOnly.IsChecked != true || d.Online) &&
                (favoritesOnly.IsChecked != true || preferences.Favorites.Contains(FavoriteKey(d))) &&
                (string.IsNullOrEmpty(query) ||
                 (d.name ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                 d.Group.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();

            // Groups appear in ascending key order, and each heading shows the number of matching
            // computers, not the group's total.
            foreach (IGrouping<string, Computer> folder in shown.GroupBy(d => d.Group).OrderBy(g => g.Key)) {
                TextBlock heading = Ui.Text(folder.Key + "  (" + folder.Count() + ")", 14);
                heading.FontWeight = FontWeights.SemiBold;
                heading.Foreground = new SolidColorBrush(Color.FromRgb(45, 64, 87));
                heading.FlowDirection = L.ContentFlow(folder.Key);
                TreeViewItem parent = new TreeViewItem {
                    Header = heading,
                    IsExpanded = !collapsed.Contains(folder.Key),
                    Padding = new Thickness(1, 7, 1, 7)
                };
                // These handlers keep collapsed in step with what the user does. They ignore
                // events raised while treeBuilding is set, so a rebuild does not rewrite the
                // stored state.
                parent.Collapsed += (object sender, RoutedEventArgs args) => { if (!treeBuilding) collapsed.Add(folder.Key); };
                parent.Expanded += (object sender, RoutedEventArgs args) => { if (!treeBuilding) collapsed.Remove(folder.Key); };

                // Within a group, online computers come first, then each half is ordered by name.
                // For example, offline "A", online "C" and online "B" are listed as B, C, A.
                foreach (Computer d in folder.OrderByDescending(x => x.Online).ThenBy(x => x.name)) {
                    Grid entryRow = new Grid
                    {
                        Margin = new Thickness(6, 7, 6, 7),
                        MinHeight = 42
                    };
                    entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    entryRow.Children.Add(Monitor(d.Online));
                    // The star reflects membership of the current favorite key; it is filled and
                    // gold when the key is present.
                    bool isFavorite = preferences.Favorites.Contains(FavoriteKey(d));
                    Button favorite = Ui.Button(isFavorite ? "★" : "☆");
                    favorite.BorderThickness = new Thickness(0);
                    favorite.Background = Brushes.Transparent;
                    favorite.Foreground = isFavorite ? Brushes.DarkGoldenrod : Ui.Muted;
                    favorite.Padding = new Thickness(5);
                    favorite.ToolTip = "Add or remove from favorites";
                    favorite.Focusable = false;
                    // Toggles this computer's key, saves the preferences, and rebuilds so the star
                    // and the favorites filter update. If saving throws, the in-memory change is
                    // kept for this session and a message is shown. Handled stops the click from
                    // also acting on the row.
                    favorite.Click += (object sender, RoutedEventArgs args) => {
                        string key = FavoriteKey(d);
                        if (preferences.Favorites.Contains(key)) preferences.Favorites.Remove(key);
                        else preferences.Favorites.Add(key);
                        try { preferences.Save(); } catch { feedback.Text = "Favorites could not be saved"; }
                        BuildTree();
                        args.Handled = true;
                    };
                    Grid.SetColumn(favorite, 1);
                    entryRow.Children.Add(favorite);
                    StackPanel nameStack = new StackPanel {
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 5, 0)
                    };
                    TextBlock name = Ui.Text(d.name ?? L.T("Computer", "Computer"), 14);
                    name.FlowDirection = L.ContentFlow(d.name);
                    name.TextWrapping = TextWrapping.NoWrap;
                    name.TextTrimming = TextTrimming.CharacterEllipsis;
                    name.Foreground = d.Online ? new SolidColorBrush(Color.FromRgb(28, 70, 115)) : Ui.Muted;
                    nameStack.Children.Add(name);
                    TextBlock connectionState = Ui.Text(d.Online ? "Online" : "Offline", 11);
                    connectionState.Foreground = d.Online ? Brushes.SeaGreen : Ui.Muted;
                    nameStack.Children.Add(connectionState);
                    Grid.SetColumn(nameStack, 2);
                    entryRow.Children.Add(nameStack);
                    // Rows are re-selected by id rather than by object, since a refresh replaces
                    // every Computer instance with new ones from the dashboard.
                    TreeViewItem entry = new TreeViewItem {
                        Header = entryRow,
                        Tag = d,
                        ToolTip = (d.os ?? "") + "\nAgent " + d.agent_version,
                        Padding = new Thickness(0),
                        IsSelected = selectedDevice != null && selectedDevice.id == d.id
                    };
                    ContextMenu actions = new ContextMenu();
                    MenuItem connectMenu = new MenuItem { Header = "Connect", IsEnabled = d.Online };
                    connectMenu.Click += (object sender, RoutedEventArgs args) => Open(d);
                    MenuItem details = new MenuItem { Header = "Computer details · rename and move" };
                    details.Click += async (object sender, RoutedEventArgs args) => await DetailsDialog(d);
                    actions.Items.Add(connectMenu);
                    actions.Items.Add(details);
                    entry.ContextMenu = actions;
                    Button connectComputer = Ui.Button("↗");
                    connectComputer.ToolTip = "Connect";
                    connectComputer.IsEnabled = d.Online;
                    connectComputer.Padding = new Thickness(8, 4, 8, 4);
                    connectComputer.Background = Brushes.Transparent;
                    connectComputer.BorderThickness = new Thickness(0);
                    Grid.SetColumn(connectComputer, 3);
                    entryRow.Children.Add(connectComputer);
                    // Selects the row before opening, so the summary text and Connect button
                    // follow the computer being connected.
                    connectComputer.Click += (object sender, RoutedEventArgs args) => { entry.IsSelected = true; Open(d); args.Handled = true; };
                    Button moreActions = Ui.Button("⋯");
                    moreActions.ToolTip = "Actions and computer details";
                    moreActions.Padding = new Thickness(8, 4, 8, 4);
                    moreActions.Background = Brushes.Transparent;
                    moreActions.BorderThickness = new Thickness(0);
                    Grid.SetColumn(moreActions, 4);
                    entryRow.Children.Add(moreActions);
                    // Opens the row's context menu anchored to this button, after selecting the
                    // row so the menu's actions and the summary refer to the same computer.
                    moreActions.Click += (object sender, RoutedEventArgs args) => { entry.IsSelected = true; actions.PlacementTarget = moreActions; actions.IsOpen = true; args.Handled = true; };
                    parent.Items.Add(entry);
                }
                tree.Items.Add(parent);
            }
            // The disabled placeholder text depends on whether the account has any computers at
            // all, or only has none that pass the current search and filters.
            if (shown.Count == 0) tree.Items.Add(new TreeViewItem {
                Header = Ui.Text(computers.Count == 0 ? "No computers yet\nSelect Add computer, create a deployment code and enter it in the Agent." : "No results\nTry another name or clear the filters.", 14),
                IsEnabled = false,
                Padding = new Thickness(12, 24, 12, 24)
            });
            // The first count covers the filtered list, the second covers every loaded computer.
            // For example, 10 computers with 4 online, filtered down to 3, gives "3 computers
            // shown · 4 online".
            summary.Text = shown.Count + " computers shown · " + computers.Count(d => d.Online) + " online";
            UpdateSelection();
            treeBuilding = false;
            // Layout is updated first so the rebuilt rows have a height before the old offset is
            // applied; otherwise the scroll would be clamped against an empty tree.
            if (scroll != null)
            {
                tree.UpdateLayout();
                scroll.ScrollToVerticalOffset(offset);
            }
            L.Apply(tree);
        }

        /// <summary>
        /// Draws a small monitor icon: a screen, a neck and a base stacked vertically, with the
        /// screen filled blue when online and grey when offline.
        /// </summary>
        private FrameworkElement Monitor(bool online)
        {
            Border screen = new Border
            {
                Width = 29,
                Height = 20,
                CornerRadius = new CornerRadius(2),
                Background = online ? Ui.Blue : new SolidColorBrush(Color.FromRgb(178, 188, 200)),
                BorderBrush = online ? Ui.Blue : Ui.Muted,
                BorderThickness = new Thickness(2),
                Margin = new Thickness(3, 0, 3, 0)
            };
            StackPanel icon = new StackPanel { Width = 38, VerticalAlignment = VerticalAlignment.Center };
            icon.Children.Add(screen);
            icon.Children.Add(new Border { Width = 3, Height = 4, Background = Ui.Muted });
            icon.Children.Add(new Border { Width = 17, Height = 2, Background = Ui.Muted });
            return icon;
        }

        /// <summary>
        /// Reloads the dashboard and rebuilds the list. It copies generation and client first, so a
        /// reply that arrives after sign-out or a new sign-in is ignored. A 401 shuts all sessions
        /// and returns to the sign-in form. Other failures keep the list but mark every computer
        /// offline and show the error.
        /// </summary>
        private async Task Refresh()
        {
            // Returns early while another refresh is running, while signed out, or while the
            // window is closing, so the timer, F5, the menu and the button cannot stack requests.
            if (loading || client == null || closing) return;
            loading = true;
            refresh.IsEnabled = false;
            int current = generation;
            Client api = client;
            try
            {
                Dashboard dashboard = await api.Send<Dashboard>("/api/dashboard");
                if (current != generation || closing) return;
                // A successful reply replaces the whole list, which also undoes any offline
                // marking from an earlier failed refresh.
                computers = (dashboard.devices ?? new Computer[0]).ToList();
                BuildTree();
                feedback.Text = "Updated " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (ApiException ex)
            {
                if (current != generation || closing) return;
                // 401 means the server no longer accepts this sign-in. Open sessions are shut down
                // and ShowLogin clears the account state; its generation bump also invalidates
                // other pending work.
                if (ex.Status == 401)
                {
                    foreach (SessionWindow session in sessions.Values.ToArray()) session.ShutdownAndStop();
                    ShowLogin();
                }
                else
                {
                    feedback.Text = ex.Message;
                    // Other API errors keep the loaded list, but set every known computer's status
                    // to "offline" before rebuilding and show the error text in feedback.
                    foreach (Computer d in computers) d.status = "offline";
                    BuildTree();
                }
            }
            catch (Exception ex)
            {
                // For network and other non-API errors the same offline marking is applied, but
                // only if nothing changed while waiting.
                if (current == generation && !closing)
                {
                    feedback.Text = "Cannot reach the server · try refreshing. " + ex.Message;
                    foreach (Computer d in computers) d.status = "offline";
                    BuildTree();
                }
            }
            finally
            {
                // loading is reset in every path, including the early returns above, otherwise
                // later refreshes would be skipped for good. refresh can still be null here only
                // if the list view was never built.
                loading = false;
                if (refresh != null) refresh.IsEnabled = true;
            }
        }

        /// <summary>
        /// Creates a dialog owned by this window, with the given panel inside a vertical
        /// ScrollViewer. The caller fills the panel and calls ShowDialog.
        /// </summary>
        private Window SettingsWindow(string title, StackPanel panel)
        {
            Window window = new Window
            {
                Owner = this,
                Title = L.Translate(title),
                Width = 540,
                Height = 680,
                MinHeight = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background,
                FlowDirection = L.Flow
            };
            Ui.Apply(window);
            panel.Margin = new Thickness(24);
            window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            L.Apply(window);
            return window;
        }

        /// <summary>
        /// Appends a label and a text box to the panel, using an empty string when value is null,
        /// and returns the box for the caller to read.
        /// </summary>
        private TextBox EditField(StackPanel panel, string label, string value)
        {
            panel.Children.Add(Ui.Text(label, 13));
            TextBox box = new TextBox { Text = value ?? "", Margin = new Thickness(0, 6, 0, 16) };
            panel.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Fetches extra details for one computer, then shows a modal form for its name, group and
        /// notes, together with read-only status and reported metadata. Any exception while loading
        /// or building the form, including a missing "notes" or "connectionMode" key, is shown in a
        /// message box and no dialog opens.
        /// </summary>
        private async Task DetailsDialog(Computer d)
        {
            try {
                Dictionary<string, object> details = await client.Send<Dictionary<string, object>>("/api/device-details", new { id = d.id });
                StackPanel panel = new StackPanel();
                Window w = SettingsWindow("Computer settings · " + d.name, panel);
                TextBlock heading = Ui.Text(d.name, 24);
                heading.Foreground = Ui.Blue;
                panel.Children.Add(heading);
                TextBox name = EditField(panel, "Display name (does not change the Windows device name)", d.name);
                name.MaxLength = 120;
                panel.Children.Add(Ui.Text("Group in the current organization · choose or enter a new group", 13));
                ComboBox group = new ComboBox();
                group.IsEditable = true;
                group.Text = d.group_name ?? "General";
                // The group choices are the distinct group names of loaded computers in the same
                // organization, with a null group shown as "General". The box is editable, so a
                // new name can be typed.
                group.ItemsSource = computers.Where(x => x.organization_id == d.organization_id).Select(x => x.group_name ?? "General").Distinct().OrderBy(x => x).ToArray();
                group.Margin = new Thickness(0, 6, 0, 16);
                panel.Children.Add(group);
                TextBox notes = EditField(panel, "Notes", Convert.ToString(details["notes"]));
                notes.MaxLength = 2000;
                notes.AcceptsReturn = true;
                notes.Height = 70;
                panel.Children.Add(Ui.Text("Status: " + (d.Online ? "Connected" : "Offline") +
                    "\nAgent: " + d.agent_version + "\nLast seen: " + d.last_seen +
                    "\nPolicy: " + (Convert.ToString(details["connectionMode"]) == "unattended" ? "Unattended — requires local enrollment" : "Approval required for every connection"), 13));
                // If metadata is missing or not a dictionary, the cast gives null and every line
                // below shows the not-reported text.
                Dictionary<string, object> metadata = details["metadata"] as Dictionary<string, object>;
                // keys and names are parallel arrays: entry i of names labels entry i of keys, so
                // both must keep the same length and order.
                string[] keys = { "deviceName", "osVersion", "wanIp", "lanIp", "loggedInUser", "idleSeconds", "uptimeSeconds", "unattendedEnabled", "connectionStarted", "connectionEnded", "connectionUser" };
                string[] names = { "Windows device name", "Operating system", "WAN address", "LAN address", "Signed-in user", "Idle time (seconds)", "System uptime (seconds)", "Unattended access enabled locally", "Last connection started", "Reported connection end", "Connecting user" };
                for (int i = 0; i < keys.Length; i++) {
                    object value = null; if (metadata != null) metadata.TryGetValue(keys[i], out value);
                    panel.Children.Add(Ui.Text(names[i] + ": " + (value == null ? "Not reported — an updated Agent is required" : Convert.ToString(value)), 12));
                }
                TextBlock error = Ui.Text("", 12); panel.Children.Add(error);
                Button save = Ui.Button("Save name, group and notes"); panel.Children.Add(save);
                // Sends the edited values. On success it closes the dialog and refreshes the list
                // so the new name or group appears. A failure leaves the dialog open with the
                // error shown and Save enabled again.
                save.Click += async (object sender, RoutedEventArgs args) => {
                    save.IsEnabled = false;
                    try {
                        await client.Send<Reply>("/api/device-update", new { id = d.id, name = name.Text, group = group.Text, notes = notes.Text });
                        w.Close();
                        await Refresh();
                    } catch (Exception ex) { error.Text = ex.Message; }
                    finally { save.IsEnabled = true; }
                };
                // ShowDialog blocks this method until the dialog closes, while the save handler
                // above runs inside it.
                w.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("Computer details","Computer details")); }
        }

        /// <summary>
        /// Lets a technician claim a temporary SOS code for one of their active or trial
        /// organizations. If the claim succeeds, a session window opens for the returned SOS
        /// identity. Generation, client and the closed-window flag are checked before and after the
        /// claim, so a claim that completes after sign-out or after the dialog closes is released
        /// instead of used.
        /// </summary>
        private async Task SosDialog()
        {
            Client api = client;
            int current = generation;
            if (api == null) return;
            try
            {
                DeploymentDashboard dashboard = await api.Send<DeploymentDashboard>("/api/dashboard");
                if (current != generation || client != api) return;
                StackPanel p = new StackPanel();
                Window w = SettingsWindow("Connect SOS — temporary support", p);
                bool cancelled = false;
                // Records that the dialog was closed, so a claim still in flight can tell its
                // result is no longer wanted.
                w.Closed += (object sender, EventArgs args) => cancelled = true;
                p.Children.Add(Ui.Text("Ask the customer to run Connect SOS from connect.example/sos. Enter their 9-digit code. The customer must approve your identity before you can control the computer. Closing SOS ends access.", 14));
                TextBox code = EditField(p, "Temporary SOS code", "");
                code.Name = "sosCode"; code.MaxLength = 9; code.FlowDirection = FlowDirection.LeftToRight;
                p.Children.Add(Ui.Text("Support organization", 13));
                ComboBox orgs = new ComboBox();
                // Only organizations with status "active" or "trial" are offered. SelectedIndex 0
                // picks the first one, or leaves nothing selected when the list is empty, which
                // the check below reports.
                orgs.ItemsSource = (dashboard.organizations ?? new Organization[0]).Where(o => o.status == "active" || o.status == "trial").ToArray();
                orgs.DisplayMemberPath = "name"; orgs.SelectedValuePath = "id"; orgs.SelectedIndex = 0;
                orgs.Margin = new Thickness(0, 8, 0, 12);
                p.Children.Add(orgs);
                TextBlock status = Ui.Text("", 13); p.Children.Add(status);
                Button connect = Ui.Button("Request temporary support"); connect.Name = "sosConnect"; p.Children.Add(connect);
                bool pending = false;
                connect.Click += async (object sender, RoutedEventArgs args) => {
                    if (pending) return;
                    string value = code.Text.Trim();
                    // The trimmed code must be exactly nine ASCII digits. For example, "123456789"
                    // passes, while "123 456 789" (11 characters) and "12345678a" are rejected
                    // before any request is made.
                    if (value.Length != 9 || value.Any(c => c < '0' || c > '9')) { status.Text = "Enter the 9 digits shown on the customer's SOS window."; return; }
                    if (orgs.SelectedValue == null) { status.Text = "Select an active support organization."; return; }
                    // pending makes extra clicks return immediately while a claim is outstanding.
                    pending = true;
                    connect.IsEnabled = code.IsEnabled = orgs.IsEnabled = false;
                    try {
                        if (current != generation || client != api || closing || cancelled) return;
                        var claim = await api.Send<Dictionary<string, object>>("/api/sos/claim", new { code = value, organizationId = Convert.ToString(orgs.SelectedValue) });
                        // If the context changed while the claim was in flight, the claimed device
                        // is released on a best-effort basis and the result is dropped.
                        if (current != generation || client != api || closing || cancelled) {
                            try { await api.Send<Reply>("/api/sos/release", new { id = Convert.ToString(claim["deviceId"]) }); } catch {}
                            return;
                        }
                        string session = Convert.ToString(claim["deviceId"]);
                        // The returned id must start with "sos_"; anything else is treated as an
                        // error and shown in the status line, and no session window opens.
                        if (!session.StartsWith("sos_", StringComparison.Ordinal)) throw new Exception("Invalid SOS identity");
                        w.Close();
                        // The SOS device is not in the computer list, so a Computer is built here
                        // with status "online" and the current UTC time in round-trip format as
                        // its last-seen value.
                        Open(new Computer { id = session, name = Convert.ToString(claim["name"]), status = "online", last_seen = DateTime.UtcNow.ToString("o") });
                    }
                    catch (Exception ex) { status.Text = ex.Message; }
                    finally {
                        // The code is cleared after every attempt, and again after the dialog
                        // closes, so a code is not left in the box.
                        code.Clear();
                        pending = false; connect.IsEnabled = code.IsEnabled = orgs.IsEnabled = true;
                    }
                };
                w.ShowDialog(); code.Clear();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Connect SOS"); }
        }

        /// <summary>
        /// Shows the enrollment dialog that creates a one-time deployment code for an organization
        /// with a free seat and a target group. With attendedSupport set, unattended access cannot
        /// be chosen and the code is always requested in "attended" mode. A successful request
        /// shows the code, its expiry and its mode, and locks the inputs.
        /// </summary>
        private async Task DeploymentDialog(bool attendedSupport = false)
        {
            Client api = client;
            int current = generation;
            if (api == null) return;
            try
            {
                DeploymentDashboard dashboard = await api.Send<DeploymentDashboard>("/api/dashboard");
                if (current != generation || client != api) return;
                StackPanel p = new StackPanel();
                Window w = SettingsWindow("Add computer · deployment code", p);
                p.Children.Add(Ui.Text("Enroll a new computer", 24));
                p.Children.Add(Ui.Text("1. Install the Agent on the computer you want to access.", 13));
                // The package link is built from the Client's address and opened with the shell's
                // default handler; a failure is reported in a message box owned by the dialog.
                Button downloadSteps = Ui.Button("Download the Windows package and installer"); downloadSteps.Click += (object sender, RoutedEventArgs args) => {
                    try { Process.Start(new ProcessStartInfo(api.Address + "/get/bundle") { UseShellExecute = true }); }
                    catch (Exception ex) { MessageBox.Show(w, ex.Message); } }; p.Children.Add(downloadSteps);
                p.Children.Add(Ui.Text("Server address: " + api.Address + "\nUpdating an existing Agent keeps its enrollment and does not require a new code.", 13));
                p.Children.Add(Ui.Text("2. Select an organization with an available seat and a target group.", 13));
                // Only organizations whose CanEnroll is true are offered. When there are none, the
                // status line explains this and Create stays disabled.
                Organization[] enrollable = (dashboard.organizations ?? new Organization[0]).Where(o => o.CanEnroll).ToArray();
                ComboBox orgs = new ComboBox(); orgs.ItemsSource = enrollable; orgs.DisplayMemberPath = "DeploymentLabel"; orgs.SelectedValuePath = "id";
                orgs.Margin = new Thickness(0, 10, 0, 12); p.Children.Add(orgs); orgs.SelectedIndex = 0;
                TextBox group = EditField(p, "Target group", "General"); group.MaxLength = 120;
                CheckBox unattended = new CheckBox { Content = "Unattended access", IsChecked = false, IsEnabled = !attendedSupport, Margin = new Thickness(0, 8, 0, 12) };
                p.Children.Add(unattended);
                p.Children.Add(Ui.Text(attendedSupport
                    ? "SOS: local approval is required for every connection. Install the Agent and enter the one-time code on the target computer. This is not an installation-free support tool."
                    : "Approval is required by default. Unattended access also requires explicit consent on the target computer. Lock-screen and pre-sign-in access require the approved machine-service Agent.", 13));
                TextBox result = new TextBox { IsReadOnly = true, Margin = new Thickness(0, 16, 0, 6), FlowDirection = FlowDirection.LeftToRight };
                p.Children.Add(result);
                TextBlock status = Ui.Text(enrollable.Length == 0 ? "No active organization has an available seat. Contact the administrator." : "", 13); p.Children.Add(status);
                Button copy = Ui.Button("Copy code"); copy.IsEnabled = false; copy.Click += (object sender, RoutedEventArgs args) => {
                    try { Clipboard.SetText(result.Text); status.Text = "Code copied. Enter it in the Agent on the target computer."; }
                    catch { status.Text = "Copy is unavailable. Select the code and copy it manually."; }
                }; p.Children.Add(copy);
                Button create = Ui.Button("Create a one-time code valid for 24 hours"); create.IsEnabled = enrollable.Length > 0; p.Children.Add(create);
                create.Click += async (object sender, RoutedEventArgs args) => {
                    create.IsEnabled = false;
                    try {
                        // The selection is checked again at click time, because the dialog can
                        // stay open while the account changes underneath it.
                        if (current != generation || client != api) throw new Exception("The account changed. Close this window and sign in again.");
                        if (orgs.SelectedValue == null || string.IsNullOrWhiteSpace(group.Text)) throw new Exception("Select an organization and enter a group name.");
                        Organization selected = orgs.SelectedItem as Organization;
                        if (selected == null || !selected.CanEnroll) throw new Exception("Select an organization and enter a group name.");
                        // The mode is "attended" whenever attendedSupport is set or the unattended
                        // box is not ticked, and "unattended" only when the box is ticked in a
                        // normal deployment dialog.
                        var created = await api.Send<Dictionary<string, object>>("/api/deployment-tokens", new { organizationId = selected.id, connectionMode = attendedSupport || unattended.IsChecked != true ? "attended" : "unattended", group = group.Text.Trim() });
                        if (current != generation || client != api) return;
                        result.Text = Convert.ToString(created["code"]);
                        DateTime expires;
                        // If expiresAt parses as a date it is shown in local time in the short "g"
                        // format; otherwise the server's text is shown unchanged.
                        string expiresAtText = DateTime.TryParse(Convert.ToString(created["expiresAt"]), out expires) ?
                            expires.ToLocalTime().ToString("g") : Convert.ToString(created["expiresAt"]);
                        status.Text = "Valid until " + expiresAtText + " · one use only.\nGroup: " + Convert.ToString(created["group"]) + " · " + (Convert.ToString(created["connectionMode"]) == "unattended" ? "Unattended access" : "Approval required for every connection") + "\n3. Enter the code in the Agent, then refresh the computer list.";
                        // After a code is created, the inputs stay locked and Create stays
                        // disabled (only the catch below enables it again), so each dialog
                        // produces at most one code.
                        copy.IsEnabled = true; result.SelectAll(); result.Focus(); orgs.IsEnabled = group.IsEnabled = unattended.IsEnabled = false;
                    } catch (Exception ex) { status.Text = ex.Message; create.IsEnabled = true; }
                };
                w.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("Add computer", "Add computer")); }
        }

        /// <summary>
        /// Shows a modal form for changing the account password. New passwords are checked locally
        /// for length and match before the request is sent. On success all sessions are shut down,
        /// the stored login is cleared, and a message is shown in the list view. The password boxes
        /// are cleared after success and again when the dialog closes.
        /// </summary>
        private async Task ChangePasswordDialog()
        {
            Client api = client;
            int current = generation;
            if (api == null) return;
            StackPanel p = new StackPanel();
            Window w = SettingsWindow("Change account password", p);
            p.Children.Add(Ui.Text("Connect account password", 23));
            p.Children.Add(Ui.Text("This change signs out other devices and ends active remote sessions. It does not change the Windows password.", 13));
            p.Children.Add(Ui.Text("Current password", 13));
            PasswordBox previous = new PasswordBox { Margin = new Thickness(0, 6, 0, 16) };
            p.Children.Add(previous);
            p.Children.Add(Ui.Text("New password · at least 10 characters", 13));
            PasswordBox password = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 6, 0, 16) };
            p.Children.Add(password);
            p.Children.Add(Ui.Text("Confirm new password", 13));
            PasswordBox confirm = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 6, 0, 16) }; p.Children.Add(confirm);
            TextBlock error = Ui.Text("", 13); p.Children.Add(error);
            Button save = Ui.Button("Update password"); p.Children.Add(save);
            save.Click += async (object sender, RoutedEventArgs args) => {
                save.IsEnabled = false;
                try {
                    // Refuses to send if the user has signed out or signed in again since the
                    // dialog opened.
                    if (current != generation || client != api) throw new Exception("The account changed. Close this window.");
                    // At least 10 characters and both new entries identical; for example, a
                    // 9-character password or a mismatched confirmation is rejected here without
                    // contacting the server.
                    if (password.Password.Length < 10) throw new Exception("Enter a new password with at least 10 characters.");
                    if (password.Password != confirm.Password) throw new Exception("The new passwords do not match.");
                    await api.Send<Reply>("/api/change-password", new { currentPassword = previous.Password, newPassword = password.Password });
                    previous.Clear(); password.Clear(); confirm.Clear();
                    // Open sessions are shut down to match the stated effect of the change.
                    foreach (SessionWindow session in sessions.Values.ToArray()) session.ShutdownAndStop();
                    string message = "Password updated. Use the new password the next time you sign in.";
                    // The saved login holds the old password, so it is removed; if that fails, the
                    // message asks the user to remove it from the Account menu.
                    try { preferences.ClearLogin(); }
                    catch { message += "\nThe old credentials could not be removed from disk. Remove them from the Account menu."; }
                    w.Close();
                    // feedback is written only if no sign-in or sign-out happened meanwhile, so
                    // the message does not appear on another account's list.
                    if (current == generation) feedback.Text = message;
                }
                catch (Exception ex) { error.Text = ex.Message; save.IsEnabled = true; }
            };
            w.ShowDialog(); previous.Clear(); password.Clear(); confirm.Clear();
            await Task.FromResult(0);
        }

        /// <summary>
        /// Does nothing when no computer row is selected.
        /// </summary>
        private void ConnectSelected() { Computer d = Selected(); if (d != null) Open(d); }

        /// <summary>
        /// Opens or re-focuses the remote desktop for a computer. Offline computers only produce a
        /// feedback message. One window is kept per computer id: an existing window is shown,
        /// restored, activated and reconnected if its session ended, while a new one is registered
        /// in sessions and removed again when it closes.
        /// </summary>
        private async void Open(Computer d)
        {
            if (!d.Online) { feedback.Text = "The computer is currently offline"; return; }
            if (sessions.TryGetValue(d.id, out SessionWindow existing))
            {
                // Re-entering Connect must give real focus back to the
                // already launched remote desktop rather than requiring the
                // taskbar entry. A disconnected marker is made reconnectable
                // after the activation so one double-click reliably does both.
                existing.Show();
                existing.WindowState = WindowState.Normal;
                existing.Activate();
                await existing.ReconnectIfEnded();
            }
            else
            {
                // Any update prompt is closed before a session starts, since update checks and
                // installs refuse to run while sessions are open.
                if (updateNotice != null) updateNotice.Close();
                SessionWindow session = new SessionWindow(client, d);
                sessions.Add(d.id, session);
                // The dictionary entry is removed only when the window actually closes, so until
                // then later Opens find and reuse it.
                session.Closed += (object sender, EventArgs args) => sessions.Remove(d.id);
                session.Show();
            }
        }

        /// <summary>
        /// Signs out locally first and tells the server afterwards. The timer stops, sessions are
        /// shut down, and the sign-in form is shown before the logout request is sent.
        /// </summary>
        private async Task Logout()
        {
            timer.Stop();
            foreach (SessionWindow session in sessions.Values.ToArray()) session.ShutdownAndStop();
            // The client is copied before ShowLogin sets the field to null, so the logout request
            // can still be sent with it.
            Client api = client;
            generation++;
            ShowLogin();
            // The server call is best-effort: the UI has already returned to the sign-in form, so
            // an error here is ignored.
            try { await api.Send<Reply>("/api/logout", new { }); }
            catch { }
        }

        /// <summary>
        /// Common look for drop-down menu entries: fixed padding and width limits, left-to-right
        /// text, and content stretched across the item.
        /// </summary>
        private MenuItem StyledMenuItem(string title)
        {
            return new MenuItem
            {
                Header = title,
                Foreground = Ui.Ink,
                Background = Brushes.White,
                Padding = new Thickness(14, 8, 14, 8),
                MinWidth = 230,
                MaxWidth = 320,
                MinHeight = 32,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
        }

        /// <summary>
        /// Builds a top-level menu header. The header is a TextBlock rather than a string, so a
        /// leading underscore would not be treated as an access-key marker and is stripped instead
        /// of being shown.
        /// </summary>
        private MenuItem TopMenu(string title)
        {
            TextBlock label = new TextBlock
            {
                Text = title.TrimStart('_'),
                Foreground = Ui.Ink,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            return new MenuItem
            {
                Header = label,
                Foreground = Ui.Ink,
                Background = Brushes.Transparent,
                Padding = new Thickness(12, 7, 12, 7),
                MinWidth = 58,
                MinHeight = 36,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Creates a styled menu item with the title passed through L.Translate, which runs the
        /// given action on click.
        /// </summary>
        private MenuItem ActionItem(string title, Action action)
        {
            MenuItem item = StyledMenuItem(L.Translate(title));
            item.Click += (object sender, RoutedEventArgs args) => action();
            return item;
        }

        /// <summary>
        /// Builds the menu bar for the signed-in view: File, View, SOS, Account, Window and Help.
        /// Several items reuse the same methods as the buttons, tree rows and account menu, so
        /// every route runs the same code.
        /// </summary>
        private Menu BuildMainMenu()
        {
            Menu bar = new Menu
            {
                Background = Brushes.White,
                Foreground = Ui.Ink,
                Padding = new Thickness(8, 0, 8, 0),
                Height = 38,
                MinHeight = 38,
                FlowDirection = FlowDirection.LeftToRight,
                IsMainMenu = true,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            MenuItem file = TopMenu("_File");
            file.Items.Add(ActionItem("Connect to selected computer", ConnectSelected));
            file.Items.Add(ActionItem("Add computer", async () => await DeploymentDialog()));
            file.Items.Add(new Separator());
            file.Items.Add(ActionItem("Sign out", async () => await Logout()));
            file.Items.Add(ActionItem("Exit Connect", Close));
            bar.Items.Add(file);

            MenuItem view = TopMenu("_View");
            view.Items.Add(ActionItem("Refresh · F5", async () => await Refresh()));
            view.Items.Add(ActionItem("Search · Ctrl+F", () => { search.Focus(); search.SelectAll(); }));
            // These checkable items mirror the header check boxes. A click copies the item's state
            // to the box, whose Checked or Unchecked handler then rebuilds the tree.
            MenuItem online = new MenuItem { Header = L.Translate("Online only"), IsCheckable = true };
            online.Click += (object sender, RoutedEventArgs args) => onlineOnly.IsChecked = online.IsChecked;
            MenuItem favorite = new MenuItem { Header = L.Translate("Favorites only"), IsCheckable = true };
            favorite.Click += (object sender, RoutedEventArgs args) => favoritesOnly.IsChecked = favorite.IsChecked;
            view.Items.Add(online);
            view.Items.Add(favorite);
            // When the menu opens, the items are synced from the boxes, because the boxes can also
            // be changed directly.
            view.SubmenuOpened += (object sender, RoutedEventArgs args) => {
                online.IsChecked = onlineOnly.IsChecked == true;
                favorite.IsChecked = favoritesOnly.IsChecked == true;
            };
            // Unlike the account-menu version, these act on every top-level tree item, including
            // the placeholder row when nothing matches.
            view.Items.Add(ActionItem("Expand all groups", () => {
                foreach (TreeViewItem folder in tree.Items.OfType<TreeViewItem>()) folder.IsExpanded = true;
            }));
            view.Items.Add(ActionItem("Collapse all groups", () => {
                foreach (TreeViewItem folder in tree.Items.OfType<TreeViewItem>()) folder.IsExpanded = false;
            }));
            bar.Items.Add(view);

            MenuItem sos = TopMenu("_SOS");
            sos.Items.Add(ActionItem("Connect using a temporary SOS code", async () => await SosDialog()));
            sos.Items.Add(ActionItem("Customer SOS download page", () => {
                try { Process.Start(new ProcessStartInfo("https://connect.example/sos") { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            }));
            sos.Items.Add(new Separator());
            sos.Items.Add(ActionItem("Permanent Agent deployment (approval required)",
                async () => await DeploymentDialog(true)));
            bar.Items.Add(sos);

            MenuItem account = TopMenu("_Account");
            account.Items.Add(ActionItem("Open account in the portal", OpenPortal));
            account.Items.Add(ActionItem("Change account password", async () => await ChangePasswordDialog()));
            account.Items.Add(ActionItem("Remove saved credentials", () => { try { preferences.ClearLogin(); feedback.Text = "Saved credentials removed"; } catch { MessageBox.Show(this, "Saved credentials could not be removed."); } }));
            account.Items.Add(ActionItem("Sign out", async () => await Logout()));
            bar.Items.Add(account);

            MenuItem windows = TopMenu("_Window");
            // A MenuItem without children works as a plain command and does not open a submenu, so
            // this placeholder lets the Window menu open and raise SubmenuOpened, which then
            // rebuilds the list.
            windows.Items.Add(StyledMenuItem("Minimize Connect"));
            windows.SubmenuOpened += (object sender, RoutedEventArgs args) => {
                // The list is rebuilt each time the menu opens, so it reflects the sessions open
                // at that moment.
                windows.Items.Clear();
                windows.Items.Add(ActionItem("Minimize window", () => WindowState = WindowState.Minimized));
                // Sessions that report IsEnded are left out, even though their windows may still
                // be in the dictionary.
                var openSessions = sessions.Values.Where(x => x != null && !x.IsEnded).ToArray();
                windows.Items.Add(new Separator { Margin = new Thickness(8, 4, 8, 4) });
                if (openSessions.Length == 0)
                {
                    MenuItem empty = StyledMenuItem("No remote sessions are open");
                    empty.IsEnabled = false;
                    windows.Items.Add(empty);
                    return;
                }
                foreach (SessionWindow target in openSessions)
                {
                    // A window with a blank title is listed as "Remote session".
                    string title = string.IsNullOrWhiteSpace(target.Title) ? "Remote session" : target.Title;
                    windows.Items.Add(ActionItem(title, () => {
                        target.Show();
                        target.WindowState = WindowState.Normal;
                        target.Activate();
                    }));
                }
            };
            bar.Items.Add(windows);

            MenuItem help = TopMenu("_Help");
            help.Items.Add(ActionItem("Keyboard shortcuts", () => MessageBox.Show(this, L.Translate("F5 — Refresh computers\nCtrl+F — Search\nEnter / double-click — Connect\nF11 — Full screen\nCtrl+Alt+Shift+Q — Disconnect\n\nDisplay switching, quality, chat and clipboard require an up-to-date Agent."), "Help")));
            help.Items.Add(ActionItem("Check for updates", async () => await CheckForUpdates(true)));
            help.Items.Add(ActionItem("About Connect", ShowAbout));
            bar.Items.Add(help);
            return bar;
        }

        /// <summary>
        /// Shows the modal About dialog.
        /// </summary>
        private void ShowAbout()
        {
            AboutDialog();
        }

        /// <summary>
        /// Opens the server address from the current Client in the default browser; needs a
        /// signed-in client and shows any launch failure in a message box.
        /// </summary>
        private void OpenPortal()
        {
            try { Process.Start(new ProcessStartInfo(client.Address) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("Open portal", "Open portal")); }
        }

        /// <summary>
        /// Shows a modal About box with the build's about text. Builds with
        /// BuildInfo.MicrosoftStore set show a note about store updates instead of the update
        /// button.
        /// </summary>
        private void AboutDialog()
        {
            Window dialog = new Window
            {
                Title = "About Connect",
                Owner = this,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                FontFamily = FontFamily,
                FontSize = 14,
                Background = Ui.Brush("#EFF6FC")
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = BuildInfo.AboutText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20)
            });

            if (BuildInfo.MicrosoftStore)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Updates are installed through Microsoft Store.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }
            else
            {
                Button checkForUpdates = Ui.Button("Check for updates");
                checkForUpdates.Click += async (object sender, RoutedEventArgs args) =>
                {
                    // The About dialog is closed before the check, so the update prompt or message
                    // box is not opened behind a modal window.
                    dialog.Close();
                    await CheckForUpdates(true);
                };
                panel.Children.Add(checkForUpdates);
            }

            Button close = Ui.Button("Close");
            close.Click += (object sender, RoutedEventArgs args) => dialog.Close();
            panel.Children.Add(close);
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Checks for a newer release and, if one exists, shows a non-modal prompt that can
        /// download and run the installer and then shut the app down. It does nothing for store
        /// builds, while a check is already running, while closing, or while any session window is
        /// open. Automatic checks stay quiet when up to date or on failure, and only prompt when
        /// the updater says to; manual checks always report their outcome.
        /// </summary>
        private async Task CheckForUpdates(bool manual)
        {
            if (BuildInfo.MicrosoftStore || checkingUpdates || closing) return;
            // Updating would end remote sessions, so open sessions block the check; only a manual
            // check explains why.
            if (sessions.Count > 0)
            {
                if (manual) MessageBox.Show(this, "Disconnect active sessions before updating.", "Connect updates");
                return;
            }
            checkingUpdates = true;
            try
            {
                ReleaseInfo release = await updates.CheckAsync();
                // A session may have opened or the window may have started closing during the
                // network wait, so both conditions are checked again.
                if (closing || sessions.Count > 0) return;
                if (!ReleasePolicy.Newer(release.version, BuildInfo.Version))
                {
                    if (manual) MessageBox.Show(this, "You are up to date.\nInstalled: " + BuildInfo.Version, "Connect updates");
                    return;
                }
                // Automatic checks show a prompt only when ShouldNotify allows it for this
                // version. Manual checks always prompt, and both record the notification.
                if (!manual && !updates.ShouldNotify(release.version)) return;
                updates.Notified(release.version);

                // Only one prompt exists at a time; an older one is closed before the field is
                // replaced.
                if (updateNotice != null) updateNotice.Close();
                updateNotice = new Window
                {
                    Title = "Connect update available",
                    Width = 430,
                    SizeToContent = SizeToContent.Height,
                    ShowActivated = true,
                    Owner = this,
                    FontFamily = FontFamily,
                    FontSize = 14,
                    Background = Ui.Brush("#EFF6FC"),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                StackPanel panel = new StackPanel { Margin = new Thickness(24) };
                TextBlock message = new TextBlock
                {
                    Text = "Connect for Windows " + release.version + " is available.\nInstalled: " + BuildInfo.Version + "\n\nChoose Update now to download, verify and install it. Saved account settings are kept, and Connect opens again when installation finishes.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16)
                };
                panel.Children.Add(message);

                Button install = Ui.Button("Update now");
                Button later = Ui.Button("Later");
                // Downloads and then runs the installer. Sessions are checked once more after the
                // download, because one may have started while it ran. Both buttons stay disabled
                // until the outcome is known, and a failure re-enables them with the error shown.
                install.Click += async (object sender, RoutedEventArgs args) =>
                {
                    install.IsEnabled = later.IsEnabled = false;
                    message.Text = "Downloading and verifying Connect " + release.version + "…";
                    try
                    {
                        string package = await updates.DownloadAsync(release);
                        if (closing) return;
                        if (sessions.Count > 0) throw new InvalidOperationException("Disconnect active sessions before updating.");
                        message.Text = "Starting installation…";
                        updates.RunInstaller(package, "--quiet", false);
                        // closing is set before Shutdown, so the catch below and any pending
                        // awaits leave the UI alone while the app exits.
                        closing = true;
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        if (!closing)
                        {
                            message.Text = "The update could not be installed.\n\n" + ex.Message;
                            install.IsEnabled = later.IsEnabled = true;
                        }
                    }
                };
                panel.Children.Add(install);
                // Later only closes the prompt; whether and when it reappears is left to the
                // updater's ShouldNotify on later automatic checks.
                later.Click += (object sender, RoutedEventArgs args) => updateNotice.Close();
                panel.Children.Add(later);
                updateNotice.Content = panel;
                // Show rather than ShowDialog keeps the main window usable while the prompt is
                // open.
                updateNotice.Show();
            }
            catch
            {
                // Failures of automatic checks are silent; only a manual check shows a message,
                // and not while closing.
                if (manual && !closing)
                    MessageBox.Show(this, "Could not check for updates. Check your internet connection or visit connect.example/downloads.", "Connect updates");
            }
            finally { checkingUpdates = false; }
        }
    }
}
