/*
 * Handlers for the setting-changing and settings-saving events; as shown, they change or cancel
 * nothing when called.
 */
namespace SmartNodeOps.Properties {
    
    internal sealed partial class Settings {
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
