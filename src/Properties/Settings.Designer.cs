namespace VSSpeeder.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool StopBuildOnFirstFailure
        {
            get
            {
                return ((bool)(this["StopBuildOnFirstFailure"]));
            }
            set
            {
                this["StopBuildOnFirstFailure"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool StopDesignersFromMonitoringTheBuild
        {
            get
            {
                return ((bool)(this["StopDesignersFromMonitoringTheBuild"]));
            }
            set
            {
                this["StopDesignersFromMonitoringTheBuild"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SimplifyBuildOuput
        {
            get
            {
                return ((bool)(this["SimplifyBuildOuput"]));
            }
            set
            {
                this["SimplifyBuildOuput"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ForceParallelBuilds
        {
            get
            {
                return ((bool)(this["ForceParallelBuilds"]));
            }
            set
            {
                this["ForceParallelBuilds"] = value;
            }
        }
    }
}
