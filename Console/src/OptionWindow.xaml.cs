/*
 * Lets the user pick Japanese or English and writes the choice to the user settings file through
 * CultureUtil. Labels come from resources, and a message tells the user that a restart is needed
 * before the saved language applies.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using CommonUtil;
using NorneTia;

namespace Console
{
    /// <summary>
    /// オプション: 表示言語 (ja / en) をユーザー設定ファイルに保存する。次の起動から反映される
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class OptionWindow : Window
    {
        public OptionWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.CaptionOption;
            lblLanguage.Text = Properties.Resources.CaptionSelectLanguage;
            rdoJapanese.Content = Properties.Resources.CaptionJapanese;
            rdoEnglish.Content = Properties.Resources.CaptionEnglish;
            btnSave.Content = Properties.Resources.CaptionSetting;
            var language = CultureUtil.GetLanguageConfig();
            // Any stored value other than "en", including an empty or unknown one, leaves Japanese
            // selected, so exactly one button is always checked.
            rdoEnglish.IsChecked = language == "en";
            rdoJapanese.IsChecked = language != "en";
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CultureUtil.CreateIniFile();
                CultureUtil.SetLanguageConfig(rdoEnglish.IsChecked == true ? "en" : "ja");
                System.Windows.MessageBox.Show(Properties.Resources.MessageReboot, Properties.Resources.MessageBoxTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Any failure is only logged: no message is shown and the window stays open.
                SystemLog.WriteError(ex);
            }
        }
    }
}
