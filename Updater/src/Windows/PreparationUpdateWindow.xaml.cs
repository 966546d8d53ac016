using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Updater.Windows
{
    /// <summary>
    /// PreparationUpdateWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PreparationUpdateWindow : Window
    {
        string _downloadPath;
        string _installersPath;
        string _zipFilePath;

        /// <summary>True once the installers are downloaded and extracted.</summary>
        public bool IsPrepared { get; private set; }

        public PreparationUpdateWindow(string downloadPath, string installersPath)
        {
            InitializeComponent();

            // 画面の右下に移動
            base.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            base.Top = SystemParameters.WorkArea.Height - this.Height;
            base.Left = SystemParameters.WorkArea.Width - this.Width;

            progressBar.Value = 0;
            progressBar.Maximum = 100;

            _downloadPath = downloadPath;
            _installersPath = installersPath;
        }

        private async void DownloadFile(object sender, EventArgs e)
        {
            label.Content = Properties.Resources.MessageFileBeingDownloaded;
            progressBar.Value = 0;

            // zipファイルのパス
            var temp = Guid.NewGuid().ToString() + ".zip";
            while (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), temp)))
            {
                temp = Guid.NewGuid().ToString() + ".zip";
            }
            _zipFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), temp);

            try
            {
                using (var client = new HttpClient() { Timeout = TimeSpan.FromMinutes(30) })
                using (var result = await client.GetAsync(_downloadPath, HttpCompletionOption.ResponseHeadersRead))
                {
                    result.EnsureSuccessStatusCode();

                    using (var fs = new System.IO.FileStream(_zipFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        const int defaultCopyBufferSize = 8192;
                        long totalBytes = result.Content.Headers.ContentLength ?? -1L;
                        var canReportProgress = totalBytes != -1;
                        var totalRead = 0L;
                        var buffer = new byte[defaultCopyBufferSize];
                        var isMoreToRead = true;
                        using (var contentStream = await result.Content.ReadAsStreamAsync())
                        {
                            do
                            {
                                var read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length));
                                if (read == 0)
                                {
                                    isMoreToRead = false;
                                    TriggerProgressChanged(totalRead, totalBytes);
                                    continue;
                                }

                                await fs.WriteAsync(buffer.AsMemory(0, read));

                                totalRead += read;
                                if (canReportProgress)
                                {
                                    TriggerProgressChanged(totalRead, totalBytes);
                                }
                            }
                            while (isMoreToRead);
                        }
                    }

                    // Zipを展開する。
                    try
                    {
                        System.IO.Compression.ZipFile.ExtractToDirectory(_zipFilePath, _installersPath);
                        IsPrepared = true;
                    }
                    catch (Exception ex)
                    {
                        NorneTia.SystemLog.WriteError(ex);
                    }

                    progressBar.Value = 100;
                    progressBar.IsIndeterminate = false;
                }
            }
            catch (Exception ex)
            {
                // A failed download is logged; IsPrepared stays false.
                NorneTia.SystemLog.WriteError(ex);
            }
            finally
            {
                // zipファイルを削除する。
                System.IO.File.Delete(_zipFilePath);
            }

            this.Close();
        }

        void TriggerProgressChanged(long totalRead, long totalBytes)
        {
            if (totalBytes == -1)
            {
                progressBar.IsIndeterminate = true;
            }
            else
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = totalRead * 100 / totalBytes;
            }
        }
    }
}
