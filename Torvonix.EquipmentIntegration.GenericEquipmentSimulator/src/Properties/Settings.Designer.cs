namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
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
        [global::System.Configuration.DefaultSettingValueAttribute("525,350")]
        public global::System.Windows.Size MainWindow_Size
        {
            get
            {
                return ((global::System.Windows.Size)(this["MainWindow_Size"]));
            }
            set
            {
                this["MainWindow_Size"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10,10")]
        public global::System.Windows.Point MainWindow_Location
        {
            get
            {
                return ((global::System.Windows.Point)(this["MainWindow_Location"]));
            }
            set
            {
                this["MainWindow_Location"] = value;
            }
        }
    }
}
