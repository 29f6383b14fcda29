/*
 * Plugin entry point that loads the INI-backed Settings once during initialization and then waits
 * for LSPDFR's on-duty event before registering any callouts. Initialize only subscribes
 * OnDutyChanged, and registration happens inside that handler each time the duty state becomes
 * true, using the Settings flags as they stand at that moment. A callout type is registered only
 * when its matching Enable flag is true, so setting a flag to false in the INI keeps that callout
 * out of the pool. Finally only writes a log line.
 */
using LSPD_First_Response.Mod.API;
using Rage;

namespace _1803StandardCallouts
{
    /// <summary>
    /// Main plugin class for the briralor Standard Callouts.
    /// </summary>
    public class Main : Plugin
    {
        /// <summary>
        /// Settings.LoadSettings runs before the handler is attached, so the flags are read from
        /// disk before any on-duty event can use them. If loading throws, LoadSettings catches the
        /// error and Initialize still subscribes the handler.
        /// </summary>
        public override void Initialize()
        {
            Game.LogTrivial("[briralor Standard Callouts] Initializing...");
            
            // Load settings from INI file
            Settings.LoadSettings();

            // Register callouts that are enabled
            Functions.OnOnDutyStateChanged += OnDutyChanged;
        }

        private void OnDutyChanged(bool onDuty)
        {
            // Going off duty (false) does nothing here. Going on duty again runs the whole
            // registration sequence again.
            if (onDuty)
            {
                // Register callouts based on user settings
                if (Settings.EnableClownPursuit)
                    Functions.RegisterCallout(typeof(ClownPursuit));
                    
                if (Settings.EnableTrafficStopBackupSVPD)
                    Functions.RegisterCallout(typeof(TrafficStopBackupSVPD));
                    
                if (Settings.EnableTrafficStopBackupSAHP)
                    Functions.RegisterCallout(typeof(TrafficStopBackupSAHP));
                    
                if (Settings.EnableTrafficStopBackupBCSO)
                    Functions.RegisterCallout(typeof(TrafficStopBackupBCSO));
                    
                if (Settings.EnableTrafficStopBackupBCRP)
                    Functions.RegisterCallout(typeof(TrafficStopBackupBCRP));
                    
                if (Settings.EnablePedestrianStruck)
                    Functions.RegisterCallout(typeof(PedestrianStruck));
                    
                if (Settings.EnableLargeAnimalStruck)
                    Functions.RegisterCallout(typeof(LargeAnimalStruck));
                    
                if (Settings.EnableSuspiciousVehicle)
                    Functions.RegisterCallout(typeof(SuspiciousVehicle));
                    
                if (Settings.EnableTrafficStopBackupLSPD)
                    Functions.RegisterCallout(typeof(TrafficStopBackupLSPD));
                    
                if (Settings.EnableTrafficStopBackupLSIA)
                    Functions.RegisterCallout(typeof(TrafficStopBackupLSIA));
                    
                if (Settings.EnableTrafficStopBackupLSSD)
                    Functions.RegisterCallout(typeof(TrafficStopBackupLSSD));
                    
                if (Settings.EnableWelfareCheck)
                    Functions.RegisterCallout(typeof(WelfareCheck));
                    
                if (Settings.EnableSuspiciousPerson)
                    Functions.RegisterCallout(typeof(SuspiciousPerson));
                    
                if (Settings.EnableRecklessDriver)
                    Functions.RegisterCallout(typeof(RecklessDriver));
                    
                if (Settings.EnableBurglaryAlarm)
                    Functions.RegisterCallout(typeof(BurglaryAlarm));
                    
                if (Settings.EnableShoplifting)
                    Functions.RegisterCallout(typeof(Shoplifting));
                    
                // This line is logged even when every flag is false and nothing was registered.
                Game.LogTrivial("[briralor Standard Callouts] All enabled callouts registered.");
            }
        }

        public override void Finally()
        {
            Game.LogTrivial("[briralor Standard Callouts] Plugin terminated.");
        }
    }
}
