using CommandLine;

namespace Updater
{
    public class Options
    {
        [Option('c', "confirmation", Required = false, HelpText = "アップデート確認フラグ")]
        public bool Confirmation { get; set; }

        // Runtime
        [Option('r', "runtimeUpdate", Required = false, HelpText = "Pribedex Runtimeのアップデートフラグ")]
        public bool RuntimeUpdate { get; set; }

        [Option("runtimeId", Required = false, HelpText = "Pribedex RuntimeId")]
        public string? RuntimeId { get; set; }

        [Option("runtimeName", Required = false, HelpText = "Pribedex Runtime名")]
        public string? RuntimeName { get; set; }

        [Option("runtimeOldVersion", Required = false, HelpText = "Pribedex Runtimeの現行バージョン")]
        public string? RuntimeOldVersion { get; set; }

        [Option("runtimeNewVersion", Required = false, HelpText = "Pribedex Runtimeの最新バージョン")]
        public string? RuntimeNewVersion { get; set; }

        [Option("runtimeDownloadPath", Required = false, HelpText = "Pribedex Runtimeのダウンロードパス")]
        public string? RuntimeDownloadPath { get; set; }

        [Option("runtimeSetupFilePath", Required = false, HelpText = "Pribedex Runtimeのセットアップファイルパス")]
        public string? RuntimeSetupFilePath { get; set; }


        // Application
        [Option('a', "applicationUpdate", Required = false, HelpText = "Pribedex Applicationのアップデートフラグ")]
        public bool ApplicationUpdate { get; set; }

        [Option("applicationId", Required = false, HelpText = "Pribedex ApplicationId")]
        public string? ApplicationId { get; set; }

        [Option("applicationName", Required = false, HelpText = "Pribedex Application名")]
        public string? ApplicationName { get; set; }

        [Option("applicationOldVersion", Required = false, HelpText = "Pribedex Applicationの現行バージョン")]
        public string? ApplicationOldVersion { get; set; }

        [Option("applicationNewVersion", Required = false, HelpText = "Pribedex Applicationの最新バージョン")]
        public string? ApplicationNewVersion { get; set; }

        [Option("applicationDownloadPath", Required = false, HelpText = "Pribedex Applicationのダウンロードパス")]
        public string? ApplicationDownloadPath { get; set; }

        [Option("applicationSetupFilePath", Required = false, HelpText = "Pribedex Applicationのセットアップファイルパス")]
        public string? ApplicationSetupFilePath { get; set; }
    }
}
