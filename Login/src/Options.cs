using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Automation;


using System;
using System.Security.Cryptography;
using System.Dynamic;
using Newtonsoft.Json;
using NorneTia.Model.Command;

using NorneTia;
using CommonUtil;
using CommandLine;

namespace Login
{
    /// <summary>
    /// Seven options are required, and parsing reports an error when any of them is missing. The
    /// rest are optional and leave strings null and bool flags false when omitted.
    /// </summary>
    public class Options
    {
        [Option('a', "authType", Required = true, HelpText = "認証タイプ")]
        public string AuthType { get; set; }

        [Option('t', "title", Required = true, HelpText = "タイトル")]
        public string Title { get; set; }

        [Option('s', "serverUrl", Required = true, HelpText = "サーバーURL")]
        public string ServerUrl  { get; set; }

        [Option('d', "displayUrl", Required = true, HelpText = "認証サイトのURL")]
        public string DisplayUrl  { get; set; }

        /// <summary>
        /// deviceKey and several later options have only long names, so they can be given only in
        /// the form --deviceKey.
        /// </summary>
        [Option("deviceKey", Required = true, HelpText = "デバイスキー")]
        public string DeviceKey  { get; set; }

        [Option('k', "key", Required = true, HelpText = "一時キー")]
        public string TemporaryKey  { get; set; } = string.Empty;

        [Option('f', "firebaseApiKey", Required = true, HelpText = "Firebase api key")]
        public string FirebaseApiKey  { get; set; }

        [Option("applicationId", Required = false, HelpText = "アプリケーションID")]
        public string ApplicationId  { get; set; }

        [Option("developerKey", Required = false, HelpText = "開発者キー")]
        public string DeveloperKey  { get; set; }

        /// <summary>
        /// As a bool option this acts as a switch: passing --autoLogoutOnExit sets it to true, and
        /// omitting it leaves false.
        /// </summary>
        [Option("autoLogoutOnExit", Required = false, HelpText = "自動ログアウトフラグ")]
        public bool AutoLogoutOnExit  { get; set; }

        [Option("processName", Required = false, HelpText = "プロセス名")]
        public string ProcessName  { get; set; }

        [Option("trialFilePath", Required = false, HelpText = "プロセス名")]
        public string TrialFilePath  { get; set; }

        [Option("oldStyle", Required = false, HelpText = "旧式の認証スタイル")]
        public bool OldStyle  { get; set; }

        [Option("copyright", Required = false, HelpText = "コピーライト")]
        public string Copyright { get; set; }
    }
}
