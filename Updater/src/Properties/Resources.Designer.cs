namespace Updater.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Updater.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース クラスを使用して、すべての resource lookup で明示的な CurrentUICulture プロパティを上書きします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string CaptionNowDoNot {
            get {
                return ResourceManager.GetString("CaptionNowDoNot", resourceCulture);
            }
        }
        
        public static string CaptionPerformUpdate {
            get {
                return ResourceManager.GetString("CaptionPerformUpdate", resourceCulture);
            }
        }
        
        public static string CaptionPleaseClickUpdate {
            get {
                return ResourceManager.GetString("CaptionPleaseClickUpdate", resourceCulture);
            }
        }
        
        public static string CaptionSkipThisVersion {
            get {
                return ResourceManager.GetString("CaptionSkipThisVersion", resourceCulture);
            }
        }
        
        public static string CaptionUpdateNotification {
            get {
                return ResourceManager.GetString("CaptionUpdateNotification", resourceCulture);
            }
        }
        
        public static string MessageFileBeingDownloaded {
            get {
                return ResourceManager.GetString("MessageFileBeingDownloaded", resourceCulture);
            }
        }
        
        public static string MessagePreparingInstallation {
            get {
                return ResourceManager.GetString("MessagePreparingInstallation", resourceCulture);
            }
        }
    }
}
