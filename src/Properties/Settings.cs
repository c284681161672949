/*
 * Holds the program's user-scoped settings behind one shared, synchronized instance: firmware
 * sample frequency, minimum reference-to-dark ratio, absorbance reporting and the stored per-pixel
 * Ref/Open ratio. Only Ratio_RefOp has a setter. The others can still be changed through the
 * string indexer, as the tests do.
 */
namespace Multipixel_PbS_Reader.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int FW_SampleFrequency {
            get {
                return ((int)(this["FW_SampleFrequency"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.5")]
        public float Ref_to_Dark_minRatio {
            get {
                return ((float)(this["Ref_to_Dark_minRatio"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Spectroscopy_absorbance {
            get {
                return ((bool)(this["Spectroscopy_absorbance"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Ratio_RefOp {
            get {
                return ((string)(this["Ratio_RefOp"]));
            }
            set {
                this["Ratio_RefOp"] = value;
            }
        }
    }
}
