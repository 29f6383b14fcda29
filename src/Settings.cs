/*
 * Holds the plugin's on/off switches as static properties backed by one INI file, and fills them
 * from disk. Every property starts as true and has a private setter, so LoadSettings is the only
 * way they change. When no file exists, LoadSettings writes a fresh one through CreateDefaultINI
 * and leaves the defaults in place. Otherwise it reads each key through ReadBooleanWithFallback,
 * which falls back to the default on a missing section or a read error. Main calls LoadSettings
 * once at initialization, so later edits to the file are not seen until it runs again.
 */
using System;
using Rage;

namespace _1803StandardCallouts
{
    /// <summary>
    /// Settings loader for briralor Standard Callouts.
    /// Loads configuration from an INI file to allow user customization.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The path is relative, so it resolves against the process working directory. This one
        /// instance is shared by every read and write in this class.
        /// </summary>
        private static readonly InitializationFile ini = new InitializationFile("plugins/LSPDFR/briralor Standard Callouts.ini");

        // Callout enable/disable settings
        public static bool EnableClownPursuit { get; private set; } = true;
        /// <summary>
        /// Each initializer of true matches the value CreateDefaultINI writes and the fallback
        /// passed in LoadSettings, so a missing file, a missing key and an unreadable key all give
        /// the same result.
        /// </summary>
        public static bool EnableTrafficStopBackupSVPD { get; private set; } = true;
        public static bool EnableTrafficStopBackupSAHP { get; private set; } = true;
        public static bool EnableTrafficStopBackupBCSO { get; private set; } = true;
        public static bool EnableTrafficStopBackupBCRP { get; private set; } = true;
        public static bool EnablePedestrianStruck { get; private set; } = true;
        public static bool EnableLargeAnimalStruck { get; private set; } = true;
        public static bool EnableSuspiciousVehicle { get; private set; } = true;
        public static bool EnableTrafficStopBackupLSPD { get; private set; } = true;
        public static bool EnableTrafficStopBackupLSIA { get; private set; } = true;
        public static bool EnableTrafficStopBackupLSSD { get; private set; } = true;
        public static bool EnableWelfareCheck { get; private set; } = true;
        public static bool EnableSuspiciousPerson { get; private set; } = true;
        public static bool EnableRecklessDriver { get; private set; } = true;
        public static bool EnableBurglaryAlarm { get; private set; } = true;
        public static bool EnableShoplifting { get; private set; } = true;
        /// <summary>
        /// Not a callout toggle: it lives in the GeneralSettings section and gates the
        /// Game.DisplayNotification calls made by callouts such as PedestrianStruck.
        /// </summary>
        public static bool EnableCalloutNotifications { get; private set; } = true;
        public static bool EnableScannerAudio { get; private set; } = true;

        /// <summary>
        /// Loads settings from the INI file. Creates a default INI file if it doesn't exist.
        /// </summary>
        public static void LoadSettings()
        {
            // An exception escaping the reads below stops the sequence part way. Properties
            // assigned before it keep the value read, the rest keep what they held before, and
            // LogSettings is skipped.
            try
            {
                // Check if INI file exists
                if (!System.IO.File.Exists(ini.FileName))
                {
                    // When the file was just created, this early return also skips LogSettings, so
                    // the settings summary appears in the log only when an existing file was read.
                    CreateDefaultINI();
                    // Settings already have default values, no need to reload
                    return;
                }

                // Read callout toggles
                EnableClownPursuit = ReadBooleanWithFallback("CalloutToggles", "EnableClownPursuit", true);
                // Every toggle uses the CalloutToggles section and a key equal to its property
                // name. Renaming a property without changing the key string here and in
                // CreateDefaultINI would leave users' existing files pointing at the old key.
                EnableTrafficStopBackupSVPD = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupSVPD", true);
                EnableTrafficStopBackupSAHP = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupSAHP", true);
                EnableTrafficStopBackupBCSO = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupBCSO", true);
                EnableTrafficStopBackupBCRP = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupBCRP", true);
                EnablePedestrianStruck = ReadBooleanWithFallback("CalloutToggles", "EnablePedestrianStruck", true);
                EnableLargeAnimalStruck = ReadBooleanWithFallback("CalloutToggles", "EnableLargeAnimalStruck", true);
                EnableSuspiciousVehicle = ReadBooleanWithFallback("CalloutToggles", "EnableSuspiciousVehicle", true);
                EnableTrafficStopBackupLSPD = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupLSPD", true);
                EnableTrafficStopBackupLSIA = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupLSIA", true);
                EnableTrafficStopBackupLSSD = ReadBooleanWithFallback("CalloutToggles", "EnableTrafficStopBackupLSSD", true);
                EnableWelfareCheck = ReadBooleanWithFallback("CalloutToggles", "EnableWelfareCheck", true);
                EnableSuspiciousPerson = ReadBooleanWithFallback("CalloutToggles", "EnableSuspiciousPerson", true);
                EnableRecklessDriver = ReadBooleanWithFallback("CalloutToggles", "EnableRecklessDriver", true);
                EnableBurglaryAlarm = ReadBooleanWithFallback("CalloutToggles", "EnableBurglaryAlarm", true);
                EnableShoplifting = ReadBooleanWithFallback("CalloutToggles", "EnableShoplifting", true);

                // Read general settings
                EnableCalloutNotifications = ReadBooleanWithFallback("GeneralSettings", "EnableCalloutNotifications", true);
                // Both GeneralSettings keys go through the same fallback as the toggles, so a file
                // lacking this section still yields true for notifications and scanner audio.
                EnableScannerAudio = ReadBooleanWithFallback("GeneralSettings", "EnableScannerAudio", true);

                // Log settings to LSPDFR log
                LogSettings();
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged. The exception is swallowed, so
                // plugin initialization continues with the current property values.
                Game.LogTrivial($"[briralor Standard Callouts] Error loading settings: {ex.Message}");
                Game.LogTrivial($"[briralor Standard Callouts] Stack trace: {ex.StackTrace}");
                // Keep default settings if loading fails
            }
        }

        /// <summary>
        /// Helper method to read boolean from INI with fallback to default value
        /// </summary>
        private static bool ReadBooleanWithFallback(string section, string key, bool defaultValue)
        {
            try
            {
                // Only a wholly missing section is written back, and only with the key being read
                // at that moment. When the section exists but lacks this key, ReadBoolean's
                // default is returned and this method leaves the file unchanged.
                if (!ini.DoesSectionExist(section))
                {
                    // Create missing section with default value
                    ini.Write(section, key, defaultValue);
                    return defaultValue;
                }
                return ini.ReadBoolean(section, key, defaultValue);
            }
            catch
            {
                // Any failure, including a write that fails in the missing-section branch, yields
                // the default instead of propagating to LoadSettings.
                return defaultValue;
            }
        }

        /// <summary>
        /// Creates a default INI file with all settings
        /// </summary>
        private static void CreateDefaultINI()
        {
            // The file is created before any key is written. If any step throws, the keys after it
            // are not written and only the message is logged, while the properties stay at their
            // defaults of true.
            try
            {
                // Create the file first
                ini.Create();
                
                // Callout Toggles
                ini.Write("CalloutToggles", "EnableClownPursuit", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupSVPD", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupSAHP", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupBCSO", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupBCRP", true);
                ini.Write("CalloutToggles", "EnablePedestrianStruck", true);
                ini.Write("CalloutToggles", "EnableLargeAnimalStruck", true);
                ini.Write("CalloutToggles", "EnableSuspiciousVehicle", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupLSPD", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupLSIA", true);
                ini.Write("CalloutToggles", "EnableTrafficStopBackupLSSD", true);
                ini.Write("CalloutToggles", "EnableWelfareCheck", true);
                ini.Write("CalloutToggles", "EnableSuspiciousPerson", true);
                ini.Write("CalloutToggles", "EnableRecklessDriver", true);
                ini.Write("CalloutToggles", "EnableBurglaryAlarm", true);
                ini.Write("CalloutToggles", "EnableShoplifting", true);

                // General Settings
                ini.Write("GeneralSettings", "EnableCalloutNotifications", true);
                ini.Write("GeneralSettings", "EnableScannerAudio", true);

                // Vehicle Configurations
                ini.Write("BCRP", "Vehicles", "police,police2");
                // Like the BCRP entry above, each agency section gets one Vehicles key holding a
                // comma-separated list of model names. LoadSettings never reads them, and this
                // method is their only writer, so they reach the file only when it is first
                // created.
                ini.Write("BCSO", "Vehicles", "sheriff,sheriff2");
                ini.Write("SAHP", "Vehicles", "policeb");
                ini.Write("SVPD", "Vehicles", "police,police2");
                ini.Write("LSSD", "Vehicles", "SHERIFF,SHERIFF2");
                ini.Write("LSPD", "Vehicles", "POLICE,POLICE2,POLICE3");
                ini.Write("LSIA", "Vehicles", "POLICE,POLICE2,POLICE3");

                Game.LogTrivial($"[briralor Standard Callouts] Created default INI file at {ini.FileName}");
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[briralor Standard Callouts] Error creating default INI: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs current settings to LSPDFR log
        /// </summary>
        private static void LogSettings()
        {
            // Only the sixteen callout toggles are logged; EnableCalloutNotifications and
            // EnableScannerAudio are not.
            Game.LogTrivial("[briralor Standard Callouts] === Settings Loaded ===");
            Game.LogTrivial($"[briralor Standard Callouts] ClownPursuit: {EnableClownPursuit}");
            Game.LogTrivial($"[briralor Standard Callouts] SVPD Traffic Stop: {EnableTrafficStopBackupSVPD}");
            Game.LogTrivial($"[briralor Standard Callouts] SAHP Traffic Stop: {EnableTrafficStopBackupSAHP}");
            Game.LogTrivial($"[briralor Standard Callouts] BCSO Traffic Stop: {EnableTrafficStopBackupBCSO}");
            Game.LogTrivial($"[briralor Standard Callouts] BCRP Traffic Stop: {EnableTrafficStopBackupBCRP}");
            Game.LogTrivial($"[briralor Standard Callouts] Pedestrian Struck: {EnablePedestrianStruck}");
            Game.LogTrivial($"[briralor Standard Callouts] Large Animal Struck: {EnableLargeAnimalStruck}");
            Game.LogTrivial($"[briralor Standard Callouts] Suspicious Vehicle: {EnableSuspiciousVehicle}");
            Game.LogTrivial($"[briralor Standard Callouts] LSPD Traffic Stop: {EnableTrafficStopBackupLSPD}");
            Game.LogTrivial($"[briralor Standard Callouts] LSIA Traffic Stop: {EnableTrafficStopBackupLSIA}");
            Game.LogTrivial($"[briralor Standard Callouts] LSSD Traffic Stop: {EnableTrafficStopBackupLSSD}");
            Game.LogTrivial($"[briralor Standard Callouts] Welfare Check: {EnableWelfareCheck}");
            Game.LogTrivial($"[briralor Standard Callouts] Suspicious Person: {EnableSuspiciousPerson}");
            Game.LogTrivial($"[briralor Standard Callouts] Reckless Driver: {EnableRecklessDriver}");
            Game.LogTrivial($"[briralor Standard Callouts] Burglary Alarm: {EnableBurglaryAlarm}");
            Game.LogTrivial($"[briralor Standard Callouts] Shoplifting: {EnableShoplifting}");
            Game.LogTrivial("[briralor Standard Callouts] ===========================");
        }
    }
}
