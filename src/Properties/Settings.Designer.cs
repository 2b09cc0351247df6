namespace Resto.Front.Api.ZenbeNo.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pin {
            get {
                return ((string)(this["pin"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("wss://payments-socket.example")]
        public string websocket_server {
            get {
                return ((string)(this["websocket_server"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public int paymentHoldTimeout {
            get {
                return ((int)(this["paymentHoldTimeout"]));
            }
            set {
                this["paymentHoldTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string precheque_url {
            get {
                return ((string)(this["precheque_url"]));
            }
            set {
                this["precheque_url"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool print_precheque {
            get {
                return ((bool)(this["print_precheque"]));
            }
            set {
                this["print_precheque"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int timeout {
            get {
                return ((int)(this["timeout"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool connect_to_socket {
            get {
                return ((bool)(this["connect_to_socket"]));
            }
            set {
                this["connect_to_socket"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://cloud-settings.example")]
        public string cloudSettings_Url {
            get {
                return ((string)(this["cloudSettings_Url"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool menu_upload_enabled {
            get {
                return ((bool)(this["menu_upload_enabled"]));
            }
            set {
                this["menu_upload_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("*2:00")]
        public string menu_upload_schedule {
            get {
                return ((string)(this["menu_upload_schedule"]));
            }
            set {
                this["menu_upload_schedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("120")]
        public int start_upload_random_delay_min {
            get {
                return ((int)(this["start_upload_random_delay_min"]));
            }
            set {
                this["start_upload_random_delay_min"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int menu_upload_retries {
            get {
                return ((int)(this["menu_upload_retries"]));
            }
            set {
                this["menu_upload_retries"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int menu_upload_retry_delay_sec {
            get {
                return ((int)(this["menu_upload_retry_delay_sec"]));
            }
            set {
                this["menu_upload_retry_delay_sec"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10485760")]
        public int menu_max_file_size_bytes {
            get {
                return ((int)(this["menu_max_file_size_bytes"]));
            }
            set {
                this["menu_max_file_size_bytes"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int menu_upload_debounce_ms {
            get {
                return ((int)(this["menu_upload_debounce_ms"]));
            }
            set {
                this["menu_upload_debounce_ms"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int menu_upload_retry_backoff_multiplier {
            get {
                return ((int)(this["menu_upload_retry_backoff_multiplier"]));
            }
            set {
                this["menu_upload_retry_backoff_multiplier"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3600")]
        public int menu_upload_max_retry_delay_sec {
            get {
                return ((int)(this["menu_upload_max_retry_delay_sec"]));
            }
            set {
                this["menu_upload_max_retry_delay_sec"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool stopList_push_enabled {
            get {
                return ((bool)(this["stopList_push_enabled"]));
            }
            set {
                this["stopList_push_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int stopList_push_debounce_ms {
            get {
                return ((int)(this["stopList_push_debounce_ms"]));
            }
            set {
                this["stopList_push_debounce_ms"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int stopList_push_retries {
            get {
                return ((int)(this["stopList_push_retries"]));
            }
            set {
                this["stopList_push_retries"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int stopList_push_retry_delay_sec {
            get {
                return ((int)(this["stopList_push_retry_delay_sec"]));
            }
            set {
                this["stopList_push_retry_delay_sec"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int stopList_push_retry_backoff_multiplier {
            get {
                return ((int)(this["stopList_push_retry_backoff_multiplier"]));
            }
            set {
                this["stopList_push_retry_backoff_multiplier"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3600")]
        public int stopList_push_max_retry_delay_sec {
            get {
                return ((int)(this["stopList_push_max_retry_delay_sec"]));
            }
            set {
                this["stopList_push_max_retry_delay_sec"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("normal")]
        public string qr_size {
            get {
                return ((string)(this["qr_size"]));
            }
            set {
                this["qr_size"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool qr_split_footer {
            get {
                return ((bool)(this["qr_split_footer"]));
            }
            set {
                this["qr_split_footer"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string saved_websocket_server {
            get {
                return ((string)(this["saved_websocket_server"]));
            }
            set {
                this["saved_websocket_server"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("«Obdatec Мейрамханалар» сервисі қосылмаған\r\n\r\n\t\t\t\t\tСервис «Obdatec Рестораны» не под" +
            "ключен")]
        public string text {
            get {
                return ((string)(this["text"]));
            }
            set {
                this["text"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool print_items_after_prepay_request {
            get {
                return ((bool)(this["print_items_after_prepay_request"]));
            }
            set {
                this["print_items_after_prepay_request"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Не внесена предоплата Obdatec")]
        public string prepay_delivery_cancel_clause_name {
            get {
                return ((string)(this["prepay_delivery_cancel_clause_name"]));
            }
            set {
                this["prepay_delivery_cancel_clause_name"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool can_assign_created_order_to_another_waiter {
            get {
                return ((bool)(this["can_assign_created_order_to_another_waiter"]));
            }
            set {
                this["can_assign_created_order_to_another_waiter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Официант")]
        public string waiter_roles_names {
            get {
                return ((string)(this["waiter_roles_names"]));
            }
            set {
                this["waiter_roles_names"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.telegram.org")]
        public string telegram_api_url {
            get {
                return ((string)(this["telegram_api_url"]));
            }
            set {
                this["telegram_api_url"] = value;
            }
        }
    }
}
