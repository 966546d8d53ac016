using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using NorneTia;

namespace Console
{
    /// <summary>
    /// 返却ライセンス情報: このコンピューターから返却したライセンスの履歴 (新しい順)
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class ReturnedLicenseHistoryWindow : Window
    {
        public ReturnedLicenseHistoryWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.CaptionReturnedLicenseHistory;
            lblList.Text = Properties.Resources.CaptionReturnedLicenseHistoryList;
            colLicense.Header = Properties.Resources.CaptionLicense;
            colDate.Header = Properties.Resources.CaptionReturnedLicenseHistoryDate;
            lstHistory.ItemsSource = ReturnedLicenseHistoryFile.ReadFiles()
                .OrderByDescending(h => h.CreatedAt)
                .Select(h => new { h.LicenseName, ReturnedAt = h.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) })
                .ToList();
        }
    }
}
