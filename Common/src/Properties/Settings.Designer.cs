using System.Runtime.CompilerServices;
using global::System.CodeDom.Compiler;
using global::System.Configuration;
using global::System.Diagnostics;

namespace Common.Properties
{
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    public sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [DebuggerNonUserCode]
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string username
        {
            get
            {
                return (string)this["username"];
            }
            set
            {
                this["username"] = value;
            }
        }

        [DebuggerNonUserCode]
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string password
        {
            get
            {
                return (string)this["password"];
            }
            set
            {
                this["password"] = value;
            }
        }

        [DebuggerNonUserCode]
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string server_ip
        {
            get
            {
                return (string)this["server_ip"];
            }
            set
            {
                this["server_ip"] = value;
            }
        }

        [DebuggerNonUserCode]
        [UserScopedSetting]
        [DefaultSettingValue("6670")]
        public int server_port
        {
            get
            {
                return (int)this["server_port"];
            }
            set
            {
                this["server_port"] = value;
            }
        }

        [DefaultSettingValue("he-IL")]
        [DebuggerNonUserCode]
        [UserScopedSetting]
        public string language
        {
            get
            {
                return (string)this["language"];
            }
            set
            {
                this["language"] = value;
            }
        }

        [DebuggerNonUserCode]
        [DefaultSettingValue("IPRS-Recordings-Player.exe")]
        [UserScopedSetting]
        public string exec_name
        {
            get
            {
                return (string)this["exec_name"];
            }
            set
            {
                this["exec_name"] = value;
            }
        }

        [DebuggerNonUserCode]
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool first_load
        {
            get
            {
                return (bool)this["first_load"];
            }
            set
            {
                this["first_load"] = value;
            }
        }

        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        [UserScopedSetting]
        public string audio_path
        {
            get
            {
                return (string)this["audio_path"];
            }
            set
            {
                this["audio_path"] = value;
            }
        }
    }
}
