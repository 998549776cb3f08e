/*
 * Exposes application-scoped settings, each read by name through the ApplicationSettingsBase
 * indexer and cast to its type. They cover image and annotation storage (table, column and key), a
 * connection string, a backend choice, a redaction flag, and options for generated documents:
 * font, page size, separators and font size. Each attribute default applies when configuration
 * gives no value. Application scope leaves every property read-only. Several names match the
 * session keys that tsspan reads, such as ts_backend and ts_annotation_table.
 */
namespace tiffserver.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// The instance is created once and wrapped by Synchronized, so Default hands all callers
        /// the same thread-safe object. The two handlers are empty and are not attached in this
        /// class.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings()))); public Settings() { } private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) { } private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) { } public static Settings Default { get { return defaultInstance; } }
        /// <summary>
        /// Kept as a string whose default is "false", so callers compare text rather than test a
        /// bool.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public string ts_secure_redaction {
            get {
                return ((string)(this["ts_secure_redaction"]));
            }
        }
        
        /// <summary>
        /// The image settings mirror the annotation ones. Both default to table
        /// tiffserver_docs_table and key doc_id, so by default images and annotations share the
        /// same rows.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("doc_contents")]
        public string ts_image_column {
            get {
                return ((string)(this["ts_image_column"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("tiffserver_docs_table")]
        public string ts_image_table {
            get {
                return ((string)(this["ts_image_table"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("doc_id")]
        public string ts_image_table_key {
            get {
                return ((string)(this["ts_image_table_key"]));
            }
        }
        
        /// <summary>
        /// Returned exactly as stored, and nothing here opens or checks it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Server=127.0.0.1;User Id=YOUR_USER;Password=YOUR_PASSWORD;Initial Catalog=tiffserver_docs;")]
        public string ts_cstring {
            get {
                return ((string)(this["ts_cstring"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("doc_annotations")]
        public string ts_annotation_column {
            get {
                return ((string)(this["ts_annotation_column"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("tiffserver_docs_table")]
        public string ts_annotation_table {
            get {
                return ((string)(this["ts_annotation_table"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("doc_id")]
        public string ts_annotation_table_key {
            get {
                return ((string)(this["ts_annotation_table_key"]));
            }
        }
        
        /// <summary>
        /// The default ".NET" is one of the strings tsspan's Page_Load compares its session
        /// ts_backend against to choose the file methods.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".NET")]
        public string ts_backend {
            get {
                return ((string)(this["ts_backend"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("TIMES_ROMAN")]
        public string ts_gen_font {
            get {
                return ((string)(this["ts_gen_font"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("A4")]
        public string ts_gen_pagesize {
            get {
                return ((string)(this["ts_gen_pagesize"]));
            }
        }
        
        /// <summary>
        /// Plain text markers returned as stored, with "_P_" and "_E_" as their defaults.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("_P_")]
        public string ts_gen_pagesep {
            get {
                return ((string)(this["ts_gen_pagesep"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("_E_")]
        public string ts_gen_fileend {
            get {
                return ((string)(this["ts_gen_fileend"]));
            }
        }
        
        /// <summary>
        /// The settings base converts the serialized text to float ("10" becomes 10f), so this cast
        /// only unboxes it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public float ts_gen_fontsize {
            get {
                return ((float)(this["ts_gen_fontsize"]));
            }
        }
    }
}
