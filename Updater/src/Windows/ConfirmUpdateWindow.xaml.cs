using System.Windows;
using Updater.Properties;
using Windows = Updater.Windows;
using CommonUtil;
using System.Windows.Controls;
using System.Runtime.Versioning;

namespace Updater.Windows
{
    /// <summary>
    /// ConfirmUpdateWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class ConfirmUpdateWindow : Window
    {
        string _appId;
        string _newVersion;
        public bool Status { get; set; }


        public ConfirmUpdateWindow(string appId, string appName, string oldVersion, string newVersion)
        {
            _appId = string.Empty;
            _newVersion = string.Empty;

            InitializeComponent();

            _appId = appId;
            _newVersion = newVersion;


            Status = false;

            // 画面の右下に移動
            base.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            base.Top = SystemParameters.WorkArea.Height - this.Height;
            base.Left = SystemParameters.WorkArea.Width - this.Width;

            if( oldVersion != null && newVersion != null )
            {
                version.Text = oldVersion + " → " + newVersion;
            }

            message.Text = Updater.Properties.Resources.CaptionPleaseClickUpdate.Build(appName);
        }

        #region EventListener

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Next(object sender, RoutedEventArgs e)
        {
            Status = true;

            this.Close();
        }

        private void Skip(object sender, RoutedEventArgs e)
        {
            Skip(_appId, _newVersion);

            this.Close();
        }

        #endregion EventListener

        /// <summary>
        /// 指定されたバージョンをスキップする
        /// </summary>
        /// <param name="appId">アプリケーションID</param>
        /// <param name="version">バージョン</param>
        public static void Skip(string appId, string version)
        {
            var name = RegistryUtil.SkipVersionRegName(appId);
            RegistryUtil.WriteRegistry(NorneTia.PribedexRegistry.RegkeySkipVersion, name, version);
        }
    }
}
