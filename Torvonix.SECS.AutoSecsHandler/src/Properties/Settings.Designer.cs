namespace Torvonix.SECS.AutoSecsHandler.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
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
        [global::System.Configuration.DefaultSettingValueAttribute("50, 50")]
        public global::System.Drawing.Point AutoMode_WindowLocation
        {
            get
            {
                return ((global::System.Drawing.Point)(this["AutoMode_WindowLocation"]));
            }
            set
            {
                this["AutoMode_WindowLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("720, 440")]
        public global::System.Drawing.Size AutoMode_WindowSize
        {
            get
            {
                return ((global::System.Drawing.Size)(this["AutoMode_WindowSize"]));
            }
            set
            {
                this["AutoMode_WindowSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("216, 366")]
        public global::System.Drawing.Size AutoMode_NavigationPanelSize
        {
            get
            {
                return ((global::System.Drawing.Size)(this["AutoMode_NavigationPanelSize"]));
            }
            set
            {
                this["AutoMode_NavigationPanelSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point XmlEditor_Location
        {
            get
            {
                return ((global::System.Drawing.Point)(this["XmlEditor_Location"]));
            }
            set
            {
                this["XmlEditor_Location"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Size XmlEditor_Size
        {
            get
            {
                return ((global::System.Drawing.Size)(this["XmlEditor_Size"]));
            }
            set
            {
                this["XmlEditor_Size"] = value;
            }
        }
    }
}
