/*
 * Lists the license return history read from ReturnedLicenseHistoryFile and exports the
 * deactivation file again for a chosen entry. The displayed rows are projected in the same order
 * as _histories, so the list's SelectedIndex indexes straight into it. That entry's license token
 * goes to CommandClient.ExportDeactivationFile, and the returned content is written to a file the
 * user picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using CommonUtil;
using NorneTia;
using NorneTia.Model.Command;
using NorneTia.Model.File;
using Forms = System.Windows.Forms;

namespace Console
{
    /// <summary>
    /// 返却ライセンス情報: このコンピューターから返却したライセンスの履歴 (新しい順)。選んだ履歴の抹消依頼ファイルを再発行する
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class ReturnedLicenseHistoryWindow : Window
    {
        /// <summary>
        /// Read once when the window is created, so entries added later appear only in a newly
        /// opened window.
        /// </summary>
        private readonly List<ReturnedLicenseHistory> _histories = ReturnedLicenseHistoryFile.ReadFiles();

        public ReturnedLicenseHistoryWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.CaptionReturnedLicenseHistory;
            lblList.Text = Properties.Resources.CaptionReturnedLicenseHistoryList;
            colLicense.Header = Properties.Resources.CaptionLicense;
            colDate.Header = Properties.Resources.CaptionReturnedLicenseHistoryDate;
            btnReissue.Content = Properties.Resources.CaptionReissue;
            // Return times are converted to local time and printed with an invariant pattern, so
            // the column looks the same under every UI culture.
            lstHistory.ItemsSource = _histories
                .Select(h => new { h.LicenseName, ReturnedAt = h.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) })
                .ToList();
        }

        private void BtnReissue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clicking with nothing selected does nothing.
                if (lstHistory.SelectedIndex < 0)
                {
                    return;
                }

                var response = CommandClient.ExportDeactivationFile(_histories[lstHistory.SelectedIndex].LicenseToken);
                if (response.Status != CommandStatus.Succeed)
                {
                    System.Windows.MessageBox.Show(Properties.Resources.MessageExportFailed, Properties.Resources.MessageBoxTitle,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var dlg = new Forms.SaveFileDialog
                {
                    Title = Properties.Resources.MessageBoxTitle,
                    FileName = @"authfile",
                    Filter = Properties.Resources.ExportedAuthenticationFilter
                };
                // Cancelling the dialog writes nothing and shows no message.
                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                {
                    // FileMode.Create replaces an existing file of the same name, and the
                    // StreamWriter writes the content as UTF-8.
                    using (var fs = new FileStream(dlg.FileName, FileMode.Create))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.Write(response.Content);
                    }

                    System.Windows.MessageBox.Show(Properties.Resources.MessageExportedAuthenticationFile.Build(dlg.FileName), Properties.Resources.MessageBoxTitle,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures while exporting or writing the file are only logged, with no message to
                // the user.
                SystemLog.WriteError(ex);
            }
        }
    }
}
