namespace SupportLib {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed class SupportLibConf : global::System.Configuration.ApplicationSettingsBase {
        
        private static SupportLibConf defaultInstance = ((SupportLibConf)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new SupportLibConf())));
        
        public static SupportLibConf GetDefault() {
            return defaultInstance;
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://userarea.example/lk/help.aspx")]
        public string HelpUrl {
            get {
                return ((string)(this["HelpUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("CN")]
        public string Locale {
            get {
                return ((string)(this["Locale"]));
            }
        }
    }
}
