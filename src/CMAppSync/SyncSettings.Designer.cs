namespace CMAppSync {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    public sealed class SyncSettings : global::System.Configuration.ApplicationSettingsBase {
        public SyncSettings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }

        private static SyncSettings defaultInstance = ((SyncSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new SyncSettings())));
        
        public static SyncSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string ProgramUpdateURL {
            get {
                return ((string)(this["ProgramUpdateURL"]));
            }
            set {
                this["ProgramUpdateURL"] = value;
            }
        }
	}
}
