/*
 * Settings for two cloud features: uploading the menu and pushing stop-list changes. Each feature
 * has an enable flag plus nullable tuning values for debounce, retry count, retry delay, backoff
 * multiplier and maximum retry delay. The menu upload also has a schedule string, a random start
 * delay and a maximum file size. Units appear in the names: Ms, Sec, Min and Bytes.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
	public class ObdatecMenuSettings
	{
        // Передача меню из iiko ресторана в облако Obdatec
        public bool menuUploadEnabled { get; set; }
        
        public string menuUploadSchedule { get; set; }
        
        public int? startUploadRandomDelayMin { get; set; }
        
        public int? menuUploadRetries { get; set; }
        
        public int? menuUploadRetryDelaySec { get; set; }
        
        public int? menuMaxFileSizeBytes { get; set; }
        
        public int? menuUploadDebounceMs { get; set; }
        
        public int? menuUploadRetryBackoffMultiplier { get; set; }
        
        public int? menuUploadMaxRetryDelaySec { get; set; }
        
        // Передача информации об ассортименте позиций
        public bool stopListPushEnabled { get; set; }
        
        public int? stopListPushDebounceMs { get; set; }
        
        public int? stopListPushRetries { get; set; }
        
        public int? stopListPushRetryDelaySec { get; set; }
        
        public int? stopListPushRetryBackoffMultiplier { get; set; }
        
        public int? stopListPushMaxRetryDelaySec { get; set; }
    }
}
