/*
 * Loads settings once at construction and saves them on request through the storage service,
 * raising the static SettingsChanged after each. Because the event is static, every subscriber
 * hears changes from any instance, and only handlers attached before construction receive the load
 * notification. Settings stays the same object for the instance's lifetime, so callers change its
 * members and then call SaveSettings.
 */
using DALNELIO.COM.Universal.Models;
using System;

namespace DALNELIO.COM.Universal.Services
{
    public class SettingsService
    {
        public static event EventHandler SettingsChanged;

        private readonly DataStorageService dataStorageService;

        public SettingsService(DataStorageService dataStorageService)
        {
            this.dataStorageService = dataStorageService;
            this.Settings = dataStorageService.LoadSettings();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public Settings Settings { get; }

        public void SaveSettings()
        {
            this.dataStorageService.SaveSettings(this.Settings);
            // Raised even when the save failed, since the storage service swallows write errors.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
