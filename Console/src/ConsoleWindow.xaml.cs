using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melvania;
using NorneTia;
using NorneTia.Model.Command;
using NorneTia.Model.Entity;
using CommonUtil;
using Console.Properties;
using DataFormats = System.Windows.DataFormats;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace Console
{
    /// <summary>
    /// ConsoleWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class ConsoleWindow
    {
        /// <summary>
        /// Latest session list from CommandClient.GetSessions; GetSessions replaces it on each
        /// successful call and uses it as the source for diffing UserRows.
        /// </summary>
        private List<Session> _sessions = new List<Session>();
        /// <summary>
        /// Bound once as UserView.ItemsSource and then edited in place, so the tree keeps its
        /// expansion and selection across polls.
        /// </summary>
        private ObservableCollection<UserRow> UserRows { get; set; } = new ObservableCollection<UserRow>();
        /// <summary>
        /// This instance is replaced in InitTaskTray. The tray menu is attached to the replacement,
        /// so InitTaskTray must run before InitTaskTrayContextMenu.
        /// </summary>
        private Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon();

        /// <summary>
        /// True until the first time the tray icon, the tray menu or the show-signal file brings
        /// the window up; each of those calls Hide() once and clears it.
        /// </summary>
        private bool _firstFlg = true;

        /// <summary>
        /// Win32 query used by DeleteSessionLicense to decide whether an online deauthorization can
        /// be tried; the connection flags are discarded.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

        public ConsoleWindow()
        {
            InitializeComponent();

            // Minimize, close and Escape are all turned into hiding, so the window lives on in the
            // tray.
            StateChanged += OnStateChanged;
            Closing += OnClosing;
            PreviewKeyDown += OnPreviewKeyDown;

            // InitTaskTray must come before InitTaskTrayContextMenu, which hangs its menu on the
            // _notifyIcon created here.
            InitTaskTray();
            InitTaskTrayContextMenu();
            InitUsersViewContextMenu();
            InitLicensesViewContextMenu();
        }


        /// <summary>
        /// Can be called from any thread: on the UI thread it acts directly, otherwise
        /// Dispatcher.Invoke runs the same steps there synchronously. The tray icon is cleared
        /// before Application.Current.Shutdown is called.
        /// </summary>
        public void Destroy()
        {
            try
            {
               if (Dispatcher.CheckAccess())
                {
                    _notifyIcon.Icon = null;
                    Application.Current.Shutdown();
                    return;
                }

               Dispatcher.Invoke(delegate
                {
                    _notifyIcon.Icon = null;
                    Application.Current.Shutdown();
                });
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// Resets the window to Normal before hiding it, so the next show does not come back
        /// minimized.
        /// </summary>
        private void HideWindow(Window wnd)
        {
            try
            {
                wnd.WindowState = WindowState.Normal;
                wnd.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Turns a minimize into a hide. WindowState is reset to Normal first so that showing the
        /// window later brings it back at its normal size.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (WindowState != WindowState.Minimized)
                {
                    return;
                }

                WindowState = WindowState.Normal;
                Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// Toggles a window: visible becomes hidden; hidden becomes visible, un-minimized and
        /// activated.
        /// </summary>
        private void SwitchVisibility(Window wnd)
        {
            try
            {
                if (wnd.Visibility == Visibility.Visible)
                {
                    wnd.Visibility = Visibility.Hidden;
                    return;
                }

                wnd.Visibility = Visibility.Visible;
                if (wnd.WindowState == WindowState.Minimized)
                {
                    wnd.WindowState = WindowState.Normal;
                }

                wnd.Activate();
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// Same as the showing branch of SwitchVisibility, but never hides, so the tray menu entry
        /// always brings the window forward.
        /// </summary>
        private void ShowDialog(Window wnd)
        {
            try
            {
                wnd.Visibility = Visibility.Visible;
                if (wnd.WindowState == WindowState.Minimized)
                {
                    wnd.WindowState = WindowState.Normal;
                }

                wnd.Activate();
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Cancelling the close keeps the window and its polling alive; closing only hides it.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                e.Cancel = true;
                Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }



        /// <summary>
        /// Hides the window on first load, fills the user view, subscribes to selection changes and
        /// starts the polling loop. The subscription happens after ShowUsersView, so the first
        /// automatic selection is handled inside ShowUsersView itself.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                HideWindow(this);
                ShowUsersView();
                UserView.SelectedItemChanged += UserView_SelectedItemChanged;

                // タイマまがい用
                Task.Run(() =>
                {
                    // This loop never ends and runs for the life of the process on a thread-pool
                    // thread. It is the only thing that drives PollSignalFiles and PollUsersView.
                    while (true)
                    {
                        // Invoke blocks the pool thread until both polls finish on the UI thread,
                        // so polls never overlap and each cycle lasts at least the 500 ms sleep
                        // plus the poll time.
                        Dispatcher.Invoke(() =>
                        {
                            PollSignalFiles();
                            PollUsersView();
                        });
                        System.Threading.Thread.Sleep(500);
                    }
                });
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }



        /// <summary>
        /// Points the license view at the selected user's LicenseRows; a non-UserRow selection
        /// leaves the license view unchanged.
        /// </summary>
        private void UserView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                if (!(UserView.SelectedItem is UserRow userRow))
                {
                    return;
                }

                ShowLicensesView(userRow);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Refreshes the user rows and then syncs the license view with the selection. It returns
        /// early when GetSessions reports no change or fails, so an unchanged poll touches nothing.
        /// </summary>
        private void ShowUsersView()
        {
            try
            {
                if (!GetSessions())
                {
                    return;
                }



                // ItemsSource is set only once; after that, changes reach the view through
                // UserRows itself.
                if (UserView.ItemsSource == null)
                {
                    UserView.ItemsSource = UserRows;
                }

                var selectedUserRow = UserView.SelectedItem as UserRow;
                // With nothing selected, the first row is selected and its licenses are shown;
                // with no rows at all, the license view is cleared below.
                if (selectedUserRow == null)
                {
                    if (UserView.Items.Count > 0)
                    {
                        selectedUserRow = (UserRow)UserView.Items[0];
                        selectedUserRow.IsSelected = true;
                        ShowLicensesView(selectedUserRow);
                    }
                }

                if (selectedUserRow != null)
                {
                    ShowLicensesView(selectedUserRow);
                    return;
                }

                ShowLicensesView();
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Binds to the row's own collection, so later Update* edits to that UserRow appear without
        /// rebinding.
        /// </summary>
        private void ShowLicensesView(UserRow userRow)
        {
            try
            {
                LicenseView.ItemsSource = userRow.LicenseRows;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Used when there are no user rows to show licenses for.
        /// </summary>
        private void ShowLicensesView()
        {
            try
            {
                LicenseView.ItemsSource = null;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }



        /// <summary>
        /// Replaces the field initializer's NotifyIcon with a visible one carrying the icon
        /// resource and the double-click handler; InitTaskTrayContextMenu relies on this instance.
        /// </summary>
        private void InitTaskTray()
        {
            try
            {
                _notifyIcon = new Forms.NotifyIcon
                {
                    Text = @"Pribedex Runtime 3",
                    Icon = Properties.Resources.pribedex,
                    Visible = true,
                };
                _notifyIcon.DoubleClick += NotifyIconOnDoubleClick;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// The first activation from the tray calls Hide() once before toggling, the same
        /// first-time step used by ContextMenuStripOpening and PollSignalFiles.
        /// </summary>
        private void NotifyIconOnDoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (_firstFlg)
                {
                    Hide();
                    _firstFlg = false;
                }
                SwitchVisibility(this);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// Shows a tray balloon naming the application that matches the developer key and
        /// application id. It returns silently if the session lookup fails or no application in
        /// that license matches both ids.
        /// </summary>
        private void BalloonSuccess(string devKey, string appId)
        {
            try
            {
                if (_notifyIcon == null)
                {
                    return;
                }

                var res = CommandClient.GetSessionByDeveloperKeyAndApplicationId(devKey, appId);
                if (res.Status != CommandStatus.Succeed)
                {
                    return;
                }

                // LicenseIndex from the response selects which license of the returned session
                // holds the application.
                var license = res.Session.Licenses[res.LicenseIndex];
                PribedexApplication app = null;

                // The loop does not break, so if several applications match both ids, the last one
                // supplies the name.
                foreach (var application in license.Applications)
                {
                    if (application.ApplicationId.Equals(appId)
                        && application.DeveloperKey.Equals(devKey))
                    {
                        app = application;
                    }
                }

                if (app == null)
                {
                    return;
                }

                _notifyIcon.BalloonTipTitle = Properties.Resources.MessageBoxTitle;
                _notifyIcon.BalloonTipText = (Properties.Resources.MessageSuccessfullyAuthenticated).Build(app.ApplicationName);
                _notifyIcon.BalloonTipIcon = Forms.ToolTipIcon.Info;
                // Const.Interval10 is passed as the balloon timeout.
                _notifyIcon.ShowBalloonTip(Const.Interval10);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// バージョン情報を表示する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowVersion(object sender, EventArgs e)
        {
            try
            {
                // Shows the executing assembly's version number from its AssemblyName.
                MessageBox.Show($"Pribedex Runtime Ver.{Assembly.GetExecutingAssembly().GetName().Version}",
                                Properties.Resources.MessageBoxTitle, 
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// オプションのメニュー項目
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuOption_OnClick(object sender, RoutedEventArgs e)
        {
             new OptionWindow { Owner = this}.ShowDialog();
        }

        /// <summary>
        /// 接続設定のメニュー項目
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuProxy_OnClick(object sender, RoutedEventArgs e)
        {
            new ProxyWindow { Owner = this}.ShowDialog();
        }

        /// <summary>
        /// 返却ライセンス情報のメニュー項目
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowReturnedLicenseHistory(object sender, RoutedEventArgs e)
        {
            new ReturnedLicenseHistoryWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        #region TaskTray

        /// <summary>
        /// Builds the tray menu: show window, a separator made from the "-" text, and restart
        /// service. It must run after InitTaskTray, because it attaches to that _notifyIcon.
        /// </summary>
        private void InitTaskTrayContextMenu()
        {
            try
            {
                var cms = new Forms.ContextMenuStrip();

                var tsmi1 = new Forms.ToolStripMenuItem
                {
                    Text = Properties.Resources.CaptionShowDialog,
                };
                tsmi1.Click += ShowDialogOnClick;

                var tsmi2 = new Forms.ToolStripMenuItem
                {
                    Text = Properties.Resources.CaptionRestartService,
                };
                tsmi2.Click += RestartServiceOnClick;

                _notifyIcon.ContextMenuStrip = cms;
                _notifyIcon.ContextMenuStrip.Opening += ContextMenuStripOpening;
                cms.Items.Add(tsmi1);
                cms.Items.Add(@"-");
                cms.Items.Add(tsmi2);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Opening the tray menu counts as the first activation, so the one-time Hide() runs here
        /// as well.
        /// </summary>
        private void ContextMenuStripOpening(object sender, EventArgs e)
        {
            try
            {
                if (_firstFlg)
                {
                    Hide();
                    _firstFlg = false;
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        private void ShowDialogOnClick(object sender, EventArgs e)
        {
            try
            {
                ShowDialog(this);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Restarts the runtime through ProcessUtil.RestartRuntime, but only if the
        /// ModuleName.Service file exists. A missing file and a failed restart each show their own
        /// message; an exception shows its raw message and is logged.
        /// </summary>
        private void RestartServiceOnClick(object sender, EventArgs e)
        {
            try
            {
                if (!File.Exists(ModuleName.Service))
                {
                    MessageBox.Show(Properties.Resources.MessageServiceNotExist,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                if (!CommonUtil.ProcessUtil.RestartRuntime())
                {
                    MessageBox.Show(Properties.Resources.MessageServiceRestartFailed,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                SystemLog.WriteError(ex);
            }
        }

        #endregion

        #region UsersView
        /// <summary>
        /// Context menu for the user tree: details and logout, both acting on UserView.SelectedItem
        /// when clicked.
        /// </summary>
        private void InitUsersViewContextMenu()
        {
            try
            {
                var cms = new ContextMenu();

                var mi1 = new MenuItem
                {
                    Header = Properties.Resources.CaptionUserDetails
                };
                mi1.Click += ShowAuthNInfo;
                cms.Items.Add(mi1);

                var mi2 = new MenuItem
                {
                    Header = Properties.Resources.CaptionLogout
                };
                mi2.Click += DeleteSession;
                cms.Items.Add(mi2);

                UserView.ContextMenu = cms;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// Looks up the selected row's session again by SessionId rather than trusting the row, so
        /// the dialog shows current server data. Sessions not of type Auth are shown as anonymous
        /// with "-" for email, team and server.
        /// </summary>
        private void ShowAuthNInfo(object sender, EventArgs e)
        {
            try
            { 
                if (!(UserView.SelectedItem is UserRow userRow))
                {
                    MessageBox.Show(Properties.Resources.MessagePleaseSelectUser,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var res = CommandClient.GetSessionBySessionId(userRow.SessionId);
                if (res.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageFailedGetUserInformation,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                if (res.Session.Type.CompareNoCase(SessionType.Auth))
                {
                    MessageBox.Show((Properties.Resources.MessageUserInformation).Build(
                        res.Session.User.UserName, 
                        res.Session.User.Email,
                        res.Session.User.LicenseTeamName,
                        res.Session.ServerUrl),
                        Properties.Resources.MessageBoxTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show((Properties.Resources.MessageUserInformation).Build(
                        Properties.Resources.MessageAnonymousUser, "-", "-", "-"),
                        Properties.Resources.MessageBoxTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }


        /// <summary>
        /// Logs out the selected user. After confirmation, each authorized license of an Auth
        /// session is deauthorized; the first failure shows the server message and stops before the
        /// session is deleted. Non-Auth sessions skip deauthorization and go straight to
        /// DeleteSession.
        /// </summary>
        private void DeleteSession(object sender, EventArgs e)
        {
            try
            {
                if (!(UserView.SelectedItem is UserRow userRow))
                {
                    MessageBox.Show(Properties.Resources.MessagePleaseSelectUser,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var res = CommandClient.GetSessionBySessionId(userRow.SessionId);
                if (res.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageFailedGetUserInformation,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                if (MessageBox.Show(Properties.Resources.MessageConfirmationLogout,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OKCancel,
                                    MessageBoxImage.Information) != MessageBoxResult.OK)
                {
                    return;
                }

                foreach (var license in res.Session.Licenses)
                {
                    // The session type is the same on every pass, so for a non-Auth session every
                    // license is skipped.
                    if (!res.Session.Type.CompareNoCase(SessionType.Auth)
                        || !license.IsAuthorized)
                    {
                        continue;
                    }

                    var deauthorizationResponse = CommandClient.Deauthorization(license.LicenseToken);
                    // An online deauthorization answers Succeed.
                    if (deauthorizationResponse.Status == CommandStatus.Succeed)
                    {
                        continue;
                    }

                    MessageBox.Show(deauthorizationResponse.Message,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                    return;
                }

                // The row itself is not removed here; the next poll drops it once GetSessions no
                // longer returns the session.
                var deleteSessionResponse = CommandClient.DeleteSession(res.Session.SessionId);
                if (deleteSessionResponse.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(deleteSessionResponse.Message,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are shown to the user as well as logged, unlike most handlers in
                // this window, which only log.
                MessageBox.Show(ex.Message,
                                Properties.Resources.MessageBoxTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                SystemLog.WriteError(ex);
            }
        }
        #endregion

        #region LicensesView


        /// <summary>
        /// Builds three license menu items whose order matters: OpenLicensesViewContextMenu
        /// addresses them as Items[0], [1] and [2]. Item 2 starts disabled and without a click
        /// handler; its handler is chosen each time the menu opens.
        /// </summary>
        private void InitLicensesViewContextMenu()
        {
            try
            {
                var cms = new ContextMenu();

                var mi1 = new MenuItem
                {
                    Header = Properties.Resources.CaptionLicenseDetails,
                };
                mi1.Click += ShowAuthZInfo;
                cms.Items.Add(mi1);

                var mi2 = new MenuItem
                {
                    Header = Properties.Resources.CaptionReturnLicense,
                };
                mi2.Click += DeleteSessionLicense;
                cms.Items.Add(mi2);

                var mi3 = new MenuItem
                {
                    Header = Properties.Resources.CaptionBorrowLicense,
                    IsEnabled = false
                };
                cms.Items.Add(mi3);


                LicenseView.ContextMenu = cms;
                LicenseView.ContextMenuOpening += OpenLicensesViewContextMenu;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Sets the license menu up for the current selection just before it opens. No selection
        /// disables all three items; a LicenseRow or ApplicationRow enables details and return; any
        /// other selected object leaves the menu as it was.
        /// </summary>
        private void OpenLicensesViewContextMenu(object sender, EventArgs e)
        {
            try
            {
                var obj = LicenseView.SelectedItem;

                if (LicenseView.ContextMenu == null)
                {
                    return;
                }

                if (obj == null)
                {
                    foreach (var item in LicenseView.ContextMenu.Items)
                    {
                        ((MenuItem)item).IsEnabled = false;
                    }

                    return;
                }

                bool isAuthorized;
                string licenseTokenType;

                if (obj is LicenseRow licenseRow)
                {
                    isAuthorized = licenseRow.IsAuthorized;
                    licenseTokenType = licenseRow.LicenseTokenType;
                }
                else if (obj is ApplicationRow appRow)
                {
                    isAuthorized = appRow.IsAuthorized;
                    licenseTokenType = appRow.LicenseTokenType;
                }
                else
                {
                    return;
                }

                ((MenuItem)LicenseView.ContextMenu.Items[0]).IsEnabled = true;

                var header = Properties.Resources.CaptionReturnLicense;
                ((MenuItem)LicenseView.ContextMenu.Items[1]).Header = header;
                ((MenuItem)LicenseView.ContextMenu.Items[1]).IsEnabled = true;

                // Both handlers are removed before one is added, so repeated openings never stack
                // duplicate handlers on item 2.
                var mi = (MenuItem)LicenseView.ContextMenu.Items[2];
                mi.Click -= BorrowLicense;
                mi.Click -= ReturnLicense;

                // A Network token offers "start borrow" (BorrowLicense). A Borrow token offers
                // "end borrow" (ReturnLicense). Either is enabled only while the license is
                // authorized. For other token types item 2 keeps no handler.
                if (licenseTokenType.CompareNoCase(TokenType.Network))
                {
                    mi.Header = Properties.Resources.CaptionStartBorrowLicense;
                    mi.Click += BorrowLicense;

                    if (isAuthorized)
                    {
                        mi.IsEnabled = true;
                        return;
                    }

                    mi.IsEnabled = false;
                    return;
                }
                
                if (licenseTokenType.CompareNoCase(TokenType.Borrow))
                {
                    mi.Header = Properties.Resources.CaptionEndBorrowLicense;
                    mi.Click += ReturnLicense;

                    if (isAuthorized)
                    {
                        mi.IsEnabled = true;
                        return;
                    }

                    mi.IsEnabled = false;
                }

            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

        }

        /// <summary>
        /// Reads SessionId and ApplicationSetId from either row type, because the license tree
        /// mixes license rows and their application child rows. It then fetches that license from
        /// the server and shows its name and the session's server URL.
        /// </summary>
        private void ShowAuthZInfo(object sender, EventArgs e)
        {
            try
            {
                string sessionId; 
                string appSetId;


                if (LicenseView.SelectedItem is LicenseRow selectedItem)
                {
                    sessionId = selectedItem.SessionId;
                    appSetId = selectedItem.ApplicationSetId;
                }
                else if (LicenseView.SelectedItem is ApplicationRow row)
                {
                    sessionId = row.SessionId;
                    appSetId = row.ApplicationSetId;
                }
                else
                {
                    sessionId = null;
                    appSetId = null;
                }

                // Null or empty ids, including a selection of any other type, show the
                // select-a-license prompt.
                if (sessionId == null || appSetId == null || sessionId.IsEmpty() || appSetId.IsEmpty())
                {
                    MessageBox.Show(Properties.Resources.MessagePleaseSelectLicense,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var res = CommandClient.GetSessionBySessionIdAndApplicationSetId(sessionId, appSetId);
                if (res.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageFailedGetLicenseInformation,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var session = res.Session;
                // The response gives the session plus LicenseIndex, the position of the requested
                // license within Session.Licenses.
                var license = res.Session.Licenses[res.LicenseIndex];
                var msg = (Properties.Resources.MessageLicenseInformation).Build(license.LicenseName, session.ServerUrl);

                MessageBox.Show(msg, 
                                Properties.Resources.MessageBoxTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Starts a borrow for the selected license. It resolves the license, refreshes its
        /// session, requires an "admin" or "borrow" BuyerRole, asks for an expiry in
        /// StandaloneWindow, checks it against the license end, and sends the borrow request with
        /// the expiry in UTC.
        /// </summary>
        private void BorrowLicense(object sender, RoutedEventArgs e)
        {
            try
            {
                string sessionId;
                string appSetId;


                if (LicenseView.SelectedItem is LicenseRow selectedItem)
                {
                    sessionId = selectedItem.SessionId;
                    appSetId = selectedItem.ApplicationSetId;
                }
                else if (LicenseView.SelectedItem is ApplicationRow appRow1)
                {
                    sessionId = appRow1.SessionId;
                    appSetId = appRow1.ApplicationSetId;
                }
                else
                {
                    sessionId = null;
                    appSetId = null;
                }

                if (sessionId == null || appSetId == null || sessionId.IsEmpty() || appSetId.IsEmpty())
                {
                    MessageBox.Show(Properties.Resources.MessagePleaseSelectLicense,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var res = CommandClient.GetSessionBySessionIdAndApplicationSetId(sessionId, appSetId);
                if (res.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageFailedGetLicenseInformation,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }


                // The role check uses the refreshed session, so a role change on the server is
                // seen before borrowing.
                var refreshRes = CommandClient.RefreshSession(res.Session.SessionId);
                var refreshedSession = refreshRes.Session;
                if (!refreshedSession.User.BuyerRole.CompareNoCase("admin") && 
                    !refreshedSession.User.BuyerRole.CompareNoCase("borrow"))
                {
                    MessageBox.Show(Properties.Resources.MessageBorrowingPermissionRequired,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                // The index from the first lookup is applied to the refreshed session's license
                // list.
                var license = refreshedSession.Licenses[res.LicenseIndex];

                var dlg = new StandaloneWindow
                {
                    Owner = this
                };

                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                // Compared as local calendar dates: an expiry on the same local day as
                // LicenseEndAt passes; one on the following day is rejected.
                if (dlg.ExpireDate.Date > license.LicenseEndAt.ToLocalTime().Date)
                {
                    MessageBox.Show(Properties.Resources.MessageBorrowPeriodExceedsLicense,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var licenseToken = license.LicenseToken;
                var endAt = dlg.ExpireDate;
                CommandClient.BorrowLicense(licenseToken, endAt.ToUniversalTime());
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Ends a borrow: resolves the selected license the same way as BorrowLicense and passes
        /// its token to CommandClient.ReturnLicense, without a confirmation prompt.
        /// </summary>
        private void ReturnLicense(object sender, RoutedEventArgs e)
        {
            try
            {
                string sessionId;
                string appSetId;


                if (LicenseView.SelectedItem is LicenseRow selectedItem)
                {
                    sessionId = selectedItem.SessionId;
                    appSetId = selectedItem.ApplicationSetId;
                }
                else if (LicenseView.SelectedItem is ApplicationRow appRow1)
                {
                    sessionId = appRow1.SessionId;
                    appSetId = appRow1.ApplicationSetId;
                }
                else
                {
                    sessionId = null;
                    appSetId = null;
                }

                if (sessionId == null || appSetId == null || sessionId.IsEmpty() || appSetId.IsEmpty())
                {
                    MessageBox.Show(Properties.Resources.MessagePleaseSelectLicense,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var res = CommandClient.GetSessionBySessionIdAndApplicationSetId(sessionId, appSetId);
                if (res.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageFailedGetLicenseInformation,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var session = res.Session;
                var license = session.Licenses[res.LicenseIndex];
                CommandClient.ReturnLicense(license.LicenseToken);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Returns the selected license after confirmation. Trial tokens and SuperKey sessions go
        /// straight to DeleteSessionLicense. Other licenses are first deauthorized online when a
        /// connection and a server ping both succeed. Offline, Network tokens are refused, and
        /// other tokens export a deactivation file for the user to save before the license is
        /// deleted from the session.
        /// </summary>
        private void DeleteSessionLicense(object sender, EventArgs e)
        {
            try
            {
                string sessionId;
                string appSetId;


                if (LicenseView.SelectedItem is LicenseRow selectedItem)
                {
                    sessionId = selectedItem.SessionId;
                    appSetId = selectedItem.ApplicationSetId;
                }
                else if (LicenseView.SelectedItem is ApplicationRow appRow1)
                {
                    sessionId = appRow1.SessionId;
                    appSetId = appRow1.ApplicationSetId;
                }
                else
                {
                    sessionId = null;
                    appSetId = null;
                }

                if (sessionId == null || appSetId == null || sessionId.IsEmpty() || appSetId.IsEmpty())
                {
                    MessageBox.Show(Properties.Resources.MessagePleaseSelectLicense,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var res = CommandClient.GetSessionBySessionIdAndApplicationSetId(sessionId, appSetId);
                if (res.Status != CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageFailedGetLicenseInformation,
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var session = res.Session;
                var license = res.Session.Licenses[res.LicenseIndex];
                var msg = (Properties.Resources.MessageConfirmationReturnLicense).Build(license.LicenseName);

                if (MessageBox.Show(msg, 
                                    Properties.Resources.MessageBoxTitle,
                                    MessageBoxButton.OKCancel, 
                                    MessageBoxImage.Information) != MessageBoxResult.OK)
                {
                    return;
                }

                if (!license.LicenseTokenType.CompareNoCase(TokenType.Trial) &&
                    !session.Type.CompareNoCase(SessionType.SuperKey))
                {
                    // ライセンスを返却する前にデアクティベーションを行う.
                    var isConnected = InternetGetConnectedState(out _, 0);
                    // Both the Windows connectivity flag and a Ping to the session's own server
                    // must succeed; failing either takes the offline branch.
                    if (isConnected && 
                        CommandClient.Ping(session.ServerUrl).Status == CommandStatus.Succeed)
                    {
                        var deauthorizationResponse = CommandClient.Deauthorization(license.LicenseToken);
                        if (deauthorizationResponse.Status != CommandStatus.Succeed)
                        {
                            MessageBox.Show(Properties.Resources.MessageLicenseReturnFailed,
                                            Properties.Resources.MessageBoxTitle,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // Offline return is refused for Network tokens: the warning is shown and
                        // the license is kept.
                        if (license.LicenseTokenType.CompareNoCase(TokenType.Network))
                        {
                            MessageBox.Show(Properties.Resources.MessageUnableToCommunicate,
                                            Properties.Resources.MessageBoxTitle,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                            return;
                        }

                        // Offline path: the service produces deactivation content that the user
                        // saves to a file.
                        var exportDeactivationFileResponse = CommandClient.ExportDeactivationFile(license.LicenseToken);
                        if (exportDeactivationFileResponse.Status != CommandStatus.Succeed)
                        {


                            MessageBox.Show(Properties.Resources.MessageExportFailed,
                                            Properties.Resources.MessageBoxTitle,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                            return;
                        }
                        
                        {
                            // The default file extension is "au0"; Borrow tokens use "au2" and
                            // Standalone tokens "au4".
                            var extension = "au0";
                            if (license.LicenseTokenType.CompareNoCase(TokenType.Borrow))
                            {
                                extension = "au2";
                            }
                            else if (license.LicenseTokenType.CompareNoCase(TokenType.Standalone))
                            {
                                extension = "au4";
                            }

                            var dlg = new Forms.SaveFileDialog
                            {
                                Title = Properties.Resources.MessageBoxTitle,
                                FileName = @"authfile." + extension,
                                AddExtension = false,
                                Filter = @"Auth Files|*.au2;*.au4;"
                            };

                            // Whatever the user picks in the dialog, execution continues to
                            // DeleteSessionLicense below, so the license is deleted from the
                            // session whether or not the file was saved.
                            if (dlg.ShowDialog() == Forms.DialogResult.OK)
                            {
                                var filePath = dlg.FileName;
                                // FileMode.Create overwrites an existing file at the chosen path.
                                using (var fs = new FileStream(filePath, FileMode.Create))
                                using (var sw = new StreamWriter(fs))
                                {
                                    sw.Write(exportDeactivationFileResponse.Content);
                                }

                                MessageBox.Show((Properties.Resources.MessageExportedAuthenticationFile).Build(filePath),
                                                Properties.Resources.MessageBoxTitle,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Information);
                            }
                        }

                    }


                }

                // Reached on every path that did not return early, including trial and SuperKey
                // licenses that skipped deauthorization.
                CommandClient.DeleteSessionLicense(session.SessionId, license.LicenseToken);
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }
        #endregion








        /// <summary>
        /// Polling half of the console's file-based signalling. Another process asks for the
        /// console by creating Const.ConsoleDialogShow. Each successful authentication leaves a
        /// file in Const.PribedexBalloonDir. This method turns both into UI actions and removes the
        /// files it has acted on.
        /// </summary>
        private void PollSignalFiles()
        {
            try
            {
                // The show signal brings the window forward even if it is already visible and
                // un-minimizes it.
                if (FileUtil.ExistsFile(Const.ConsoleDialogShow))
                {
                    if (_firstFlg)
                    {
                        Hide();
                        _firstFlg = false;
                    }


                    Visibility = Visibility.Visible;
                    if (WindowState == WindowState.Minimized)
                    {
                        WindowState = WindowState.Normal;
                    }

                    Activate();
                    // Setting Topmost on and straight off raises the window above others without
                    // leaving it pinned on top.
                    Topmost = true;
                    Topmost = false;

                    // Deletion is tried up to 5 times with a Const.Interval3 pause between tries.
                    // If all tries fail, the file stays and the window is shown again on the next
                    // poll.
                    for (var i = 0; i < 5; i++)
                    {
                        if (FileUtil.DeleteFile(Const.ConsoleDialogShow))
                        {
                            break;
                        }

                        System.Threading.Thread.Sleep(Const.Interval3);
                    }
                }

                // Balloon
                var directory = Const.PribedexBalloonDir;
                // Only names starting with the balloon prefix are matched; the false argument is
                // passed to FindFile with the directory and pattern.
                var pattern = Const.PribedexBalloonFileNamePrefix + "*";

                foreach (var path in FileUtil.FindFile(directory, pattern, false))
                {
                    // The file is read before it is deleted. Element 0 is passed as the developer
                    // key and element 1 as the application id.
                    var appInfo = NorneTia.Balloon.GetAppInfo(path);
                    // The balloon is shown only after the file is deleted, so a file that cannot
                    // be deleted stays for the next poll and shows no balloon yet.
                    if (FileUtil.DeleteFile(Path.Combine(directory, path)))
                    {
                        BalloonSuccess(appInfo[0], appInfo[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// タイマで呼ばれるポーリング処理
        /// 表示時のみ、定期的にユーザー情報を更新する
        /// </summary>
        private void PollUsersView()
        {
            try
            {
                // Refreshing is skipped while the window is hidden, so hidden time costs no
                // CommandClient.GetSessions calls.
                if (Visibility != Visibility.Visible)
                {
                    return;
                }

                ShowUsersView();
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Diffs UserRows against a fresh session list in three passes: remove, add, update. It
        /// returns true if any row was removed, added or changed, and false when nothing changed,
        /// the call failed or an exception was thrown. Example: rows for users U1 and U2 with
        /// sessions for U2 and U3 means U1 is removed, U3 is inserted at the top, U2 is updated,
        /// and the result is true.
        /// </summary>
        private bool GetSessions()
        {
            var res = false;
            try
            {
                var sessionsResponse = CommandClient.GetSessions();
                if (sessionsResponse.Status != CommandStatus.Succeed)
                {
                    return res;
                }

                _sessions = sessionsResponse.Sessions;

                // Rows to remove are collected first, because removing from UserRows while
                // enumerating it would throw.
                var removeRowList = new List<UserRow>();
                foreach (var user in UserRows)
                {
                    // Removal matches on user id alone, so a row survives while any session has
                    // that user id, whatever its server.
                    if (_sessions.Find(ss => ss.User != null && ss.User.UserId.Equals( user.UserId)) == null)
                    {
                        removeRowList.Add(user);
                    }
                }

                foreach (var row in removeRowList)
                {
                    res = true;
                    UserRows.Remove(row);
                }

                foreach (var session in _sessions)
                {
                    // Addition matches user id and server URL together; an unmatched session gets
                    // a new row at index 0, so new users appear at the top.
                    var rows = UserRows.Where(row =>
                        session.User != null && row.UserId.Equals(session.User.UserId) &&
                        row.ServerUrl.Equals(session.ServerUrl));
                    if (rows.Count() == 0)
                    {
                        res = true;
                        UserRows.Insert(0, CreateUserRow(session));
                    }
                }

                foreach (var user in UserRows)
                {
                    var session = _sessions.Find(ss =>
                        ss.User != null && ss.User.UserId.Equals(user.UserId) && ss.ServerUrl.Equals(user.ServerUrl));
                    if (session != null)
                    {
                        // The update call is written first, so it runs for every row even after
                        // res is already true.
                        res = UpdateUserRow(user, session) || res;
                    }
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
                res = false;
            }

            return res;
        }


        /// <summary>
        /// Auth sessions copy the user's id, name and email; other session types get an empty id
        /// and email and the anonymous caption. Licenses are inserted at index 0, so their order is
        /// reversed: licenses A, B, C become rows C, B, A.
        /// </summary>
        private UserRow CreateUserRow(Session session)
        {
            UserRow userRow;

            if (session.Type.CompareNoCase(SessionType.Auth))
            {
                userRow = new UserRow
                {
                    SessionId = session.SessionId,
                    UserId = session.User.UserId,
                    UserName = session.User.UserName,
                    Email = session.User.Email,
                    ServerUrl = session.ServerUrl
                };
            }
            else
            {
                userRow = new UserRow
                {
                    SessionId = session.SessionId,
                    UserId = string.Empty,
                    UserName = Properties.Resources.AnonymousUsers,
                    Email = string.Empty,
                    ServerUrl = session.ServerUrl
                };
            }

            foreach (var license in session.Licenses)
            {
                userRow.LicenseRows.Insert(0, CreateLicenseRow(session, license));
            }

            return userRow;
        }

        /// <summary>
        /// For Auth sessions, the identity fields are all rewritten if any of them differs; for
        /// other types, only the license rows are synced. License rows are matched by
        /// ApplicationSetId and synced with the same remove, add and update passes as GetSessions.
        /// Returns true if anything changed.
        /// </summary>
        private bool UpdateUserRow(UserRow userRow, Session session)
        {
            var res = false;

            if (session.Type.CompareNoCase(SessionType.Auth))
            {
                res = !userRow.SessionId.Equals(session.SessionId);
                res = res || !userRow.ServerUrl.Equals(session.ServerUrl);
                res = res || !userRow.UserId.Equals(session.User.UserId);
                res = res || !userRow.UserName.Equals(session.User.UserName);
                res = res || !userRow.Email.Equals(session.User.Email);
                if (res)
                {
                    userRow.SessionId = session.SessionId;
                    userRow.UserId = session.User.UserId;
                    userRow.UserName = session.User.UserName;
                    userRow.Email = session.User.Email;
                    userRow.ServerUrl = session.ServerUrl;
                }
            }

            var removeLicenseRowList = new List<LicenseRow>();
            foreach (var licenseRow in userRow.LicenseRows)
            {
                // A row is removed when no license in the session has its ApplicationSetId.
                var l = session.Licenses.Find(l => l.ApplicationSetId.Equals(licenseRow.ApplicationSetId));
                if (l == null)
                {
                    removeLicenseRowList.Add(licenseRow);
                }
            }

            foreach (var row in removeLicenseRowList)
            {
                res = true;
                userRow.LicenseRows.Remove(row);
            }

            foreach (var license in session.Licenses)
            {
                var rows = userRow.LicenseRows.Where(row => row.ApplicationSetId.Equals(license.ApplicationSetId));
                if (rows.Count() == 0)
                {
                    res = true;
                    userRow.LicenseRows.Insert(0, CreateLicenseRow(session, license));
                }
            }

            foreach (var licenseRow in userRow.LicenseRows)
            {
                var license = session.Licenses.Find(l => l.ApplicationSetId.Equals(licenseRow.ApplicationSetId));
                if (license != null)
                {
                    // Evaluated before res, so every matching license row is updated.
                    res = UpdateLicenseRow(licenseRow, session, license) || res;
                }
            }

            return res;
        }

        /// <summary>
        /// Builds the display row for one license. The type caption and expiry depend on the token
        /// type: Borrow shows BorrowEndAt, Network, Standalone and Trial show LicenseEndAt, and an
        /// unrecognised type leaves both empty. Times are shown in local time with the fixed
        /// pattern and invariant culture, so the format does not follow the user's locale.
        /// </summary>
        private LicenseRow CreateLicenseRow(Session session, PribedexLicense license)
        {
            string licenseType = string.Empty;
            string expiration = string.Empty;

            if (license.LicenseTokenType.CompareNoCase(TokenType.Network))
            {
                licenseType = license.IsTrial ? Properties.Resources.LicenseTokenTypeNetworkTrial : Properties.Resources.LicenseTokenTypeNetwork;
                expiration = license.LicenseEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Borrow))
            {
                licenseType = license.IsTrial ? Properties.Resources.LicenseTokenTypeBorrowTrial : Properties.Resources.LicenseTokenTypeBorrow;
                expiration = license.BorrowEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Standalone))
            {
                licenseType = license.IsTrial ? Properties.Resources.LicenseTokenTypeStandaloneTrial : Properties.Resources.LicenseTokenTypeStandalone;
                expiration = license.LicenseEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Trial))
            {
                licenseType = Properties.Resources.LicenseTokenTypeTrial;
                expiration = license.LicenseEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            var licenseRow = new LicenseRow
            {
                SessionId = session.SessionId,
                LicenseId = license.LicenseId,
                ApplicationSetId = license.ApplicationSetId,
                LicenseName = license.LicenseName,
                Authorized = license.IsAuthorized ? @"〇" : @"×",
                IsAuthorized = license.IsAuthorized,
                LicenseTokenType = license.LicenseTokenType,
                LicenseType = licenseType,
                Expiration = expiration,
            };

            // Application rows keep the license's application order, since they are appended
            // rather than inserted at the front.
            foreach (var application in license.Applications)
            {
                licenseRow.ApplicationRows.Add(CreateApplicationRow(session, license, application));
            }

            return licenseRow;
        }

        /// <summary>
        /// Computes the type caption, expiry text and authorized mark the same way as
        /// CreateLicenseRow. It compares the row with the license and rewrites every field when any
        /// compared field differs, then syncs application rows by ApplicationId with remove, add
        /// and update passes. Returns true if anything changed.
        /// </summary>
        private bool UpdateLicenseRow(LicenseRow licenseRow, Session session, PribedexLicense license)
        {
            string licenseType = string.Empty;
            string expiration = string.Empty;

            if (license.LicenseTokenType.CompareNoCase(TokenType.Network))
            {
                licenseType = license.IsTrial ? Properties.Resources.LicenseTokenTypeNetworkTrial : Properties.Resources.LicenseTokenTypeNetwork;
                expiration = license.LicenseEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Borrow))
            {
                licenseType = license.IsTrial ? Properties.Resources.LicenseTokenTypeBorrowTrial : Properties.Resources.LicenseTokenTypeBorrow;
                expiration = license.BorrowEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Standalone))
            {
                licenseType = license.IsTrial ? Properties.Resources.LicenseTokenTypeStandaloneTrial : Properties.Resources.LicenseTokenTypeStandalone;
                expiration = license.LicenseEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Trial))
            {
                licenseType = Properties.Resources.LicenseTokenTypeTrial;
                expiration = license.LicenseEndAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            var authorized = license.IsAuthorized ? @"〇" : @"×";

            // SessionId, LicenseId, ApplicationSetId, LicenseName, LicenseType, Authorized and
            // IsAuthorized are compared; the write block below also copies LicenseTokenType and
            // Expiration.
            var res = !licenseRow.SessionId.Equals(session.SessionId);
            res = res || !licenseRow.LicenseId.Equals(license.LicenseId);
            res = res || !licenseRow.ApplicationSetId.Equals(license.ApplicationSetId);
            res = res || !licenseRow.LicenseName.Equals(license.LicenseName);
            res = res || !licenseRow.LicenseType.Equals(licenseType);
            res = res || !licenseRow.Authorized.Equals(authorized);
            res = res || !licenseRow.IsAuthorized.Equals(license.IsAuthorized);
            if (res)
            {
                licenseRow.SessionId = session.SessionId;
                licenseRow.LicenseId = license.LicenseId;
                licenseRow.ApplicationSetId = license.ApplicationSetId;
                licenseRow.LicenseName = license.LicenseName;
                licenseRow.Authorized = authorized;
                licenseRow.IsAuthorized = license.IsAuthorized;
                licenseRow.LicenseType = licenseType;
                licenseRow.LicenseTokenType = license.LicenseTokenType;
                licenseRow.Expiration = expiration;
            }

            var removeApplicationRowList = new List<ApplicationRow>();
            foreach (var applicationRow in licenseRow.ApplicationRows)
            {
                var application = license.Applications.Find(a => a.ApplicationId.Equals(applicationRow.ApplicationId));
                if (application == null)
                {
                    removeApplicationRowList.Add(applicationRow);
                }
            }

            foreach (var row in removeApplicationRowList)
            {
                res = true;
                licenseRow.ApplicationRows.Remove(row);
            }

            foreach (var application in license.Applications)
            {
                var rows = licenseRow.ApplicationRows.Where(r => r.ApplicationId.Equals(application.ApplicationId));
                if (rows.Count() == 0)
                {
                    res = true;
                    // New application rows are appended, matching the order used in
                    // CreateLicenseRow.
                    licenseRow.ApplicationRows.Add(CreateApplicationRow(session, license, application));
                }
            }

            foreach (var applicationRow in licenseRow.ApplicationRows)
            {
                var application = license.Applications.Find(a => a.ApplicationId.Equals(applicationRow.ApplicationId));
                if (application != null)
                {
                    // The update call comes first, so it runs for every application row whatever
                    // res already holds.
                    res = UpdateApplicationRow(applicationRow, session, license, application) || res;
                }
            }

            return res;
        }

        /// <summary>
        /// The display name is the application name, a space, then its Grade; IsUsing is shown as a
        /// circle or a cross.
        /// </summary>
        private ApplicationRow CreateApplicationRow(Session session, PribedexLicense license, PribedexApplication application)
        {
            string applicationName = application.ApplicationName + @" " + application.Grade;

            var appRow = new ApplicationRow
            {
                SessionId = session.SessionId,
                ApplicationSetId = license.ApplicationSetId,
                IsAuthorized = license.IsAuthorized,
                LicenseTokenType = license.LicenseTokenType,
                ApplicationId = application.ApplicationId,
                ApplicationName = applicationName,
                IsUsing = application.IsUsing ? @"〇" : @"×"
            };

            return appRow;
        }

        /// <summary>
        /// Compares session id, application set id, application id, display name and usage mark. If
        /// any differ, every field is rewritten, including IsAuthorized and LicenseTokenType from
        /// the license. Returns whether a rewrite happened.
        /// </summary>
        private bool UpdateApplicationRow(ApplicationRow applicationRow, Session session, PribedexLicense license, PribedexApplication application)
        {
            string applicationName = application.ApplicationName + @" " + application.Grade;
            var isUsing = application.IsUsing ? @"〇" : @"×";

            var res = !applicationRow.SessionId.Equals(session.SessionId)
                    || !applicationRow.ApplicationSetId.Equals(license.ApplicationSetId)
                    || !applicationRow.ApplicationId.Equals(application.ApplicationId)
                    || !applicationRow.ApplicationName.Equals(applicationName)
                    || !applicationRow.IsUsing.Equals(isUsing);

            if (res)
            {
                applicationRow.SessionId = session.SessionId;
                applicationRow.ApplicationSetId = license.ApplicationSetId;
                applicationRow.IsAuthorized = license.IsAuthorized;
                applicationRow.LicenseTokenType = license.LicenseTokenType;
                applicationRow.ApplicationId = application.ApplicationId;
                applicationRow.ApplicationName = applicationName;
                applicationRow.IsUsing = isUsing;
            }

            return res;
        }
    }
}
