namespace DrasaVo.Properties {
    using DrasaVo.Core.Interfaces;
using WelleRo.Settings.Interfaces;
using DrasaVo.Enums.Servers;
using System.Drawing;
using System.Configuration;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase, IUiSettings, DrasaVo.Core.Interfaces.ISettings {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        

public static Settings Default {
            get {
                return defaultInstance;
            }
        }


        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CallUpgrade {
            get {
                return ((bool)(this["CallUpgrade"]));
            }
            set {
                this["CallUpgrade"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CorrectServiceAutoStartIssues {
            get {
                return ((bool)(this["CorrectServiceAutoStartIssues"]));
            }
            set {
                this["CorrectServiceAutoStartIssues"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100, 50")]
        public global::System.Drawing.Point MainWindowStartupLocation {
            get {
                return ((global::System.Drawing.Point)(this["MainWindowStartupLocation"]));
            }
            set {
                this["MainWindowStartupLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PerformUpgrade {
            get {
                return ((bool)(this["PerformUpgrade"]));
            }
            set {
                this["PerformUpgrade"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-US")]
        public global::System.Globalization.CultureInfo Locale {
            get {
                return ((global::System.Globalization.CultureInfo)(this["Locale"]));
            }
            set {
                this["Locale"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Alphabetical")]
        public DrasaVo.Enums.Servers.ServerSort ServerScreenSort {
            get {
                return ((DrasaVo.Enums.Servers.ServerSort)(this["ServerScreenSort"]));
            }
            set {
                this["ServerScreenSort"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Favorites {
            get {
                return ((string)(this["Favorites"]));
            }
            set {
                this["Favorites"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastLoggedInUsername {
            get {
                return ((string)(this["LastLoggedInUsername"]));
            }
            set {
                this["LastLoggedInUsername"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ISShowWalkerScreen {
            get {
                return ((bool)(this["ISShowWalkerScreen"]));
            }
            set {
                this["ISShowWalkerScreen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TotalBytesReceivedBeforeConnect {
            get {
                return ((string)(this["TotalBytesReceivedBeforeConnect"]));
            }
            set {
                this["TotalBytesReceivedBeforeConnect"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TotalBytesSentBeforeConnect {
            get {
                return ((string)(this["TotalBytesSentBeforeConnect"]));
            }
            set {
                this["TotalBytesSentBeforeConnect"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ISShowLaunchScreen {
            get {
                return ((bool)(this["ISShowLaunchScreen"]));
            }
            set {
                this["ISShowLaunchScreen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSplashScreen {
            get {
                return ((string)(this["LastSplashScreen"]));
            }
            set {
                this["LastSplashScreen"] = value;
            }
        }
    }
}
