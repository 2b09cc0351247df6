using System;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class SettingsSaver
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsSaver));

        /// <summary>
        /// Saves the plug-in settings; a failure is logged, not thrown.
        /// </summary>
        public static void SafeSaveSettings()
        {
            try
            {
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on save settings", ex);
            }
        }
    }
}
