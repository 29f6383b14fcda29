/*
 * Runs the plug-in through TestHost the way the game does, loading Main, going on duty and
 * handling callouts, and checks the ini it writes and reads. The first Load writes defaults and a
 * later Load reads and logs them; toggles decide which callouts register when duty starts, and the
 * two general switches silence notifications and scanner lines while subtitles keep printing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace _1803StandardCallouts.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Agency sections the first run is expected to write into the ini next to the toggle
        /// sections.
        /// </summary>
        private static readonly string[] Agencies = { "SAHP", "SVPD", "BCSO", "BCRP", "LSPD", "LSIA", "LSSD" };

        [Fact]
        public void FirstRunWritesTheIniWithEveryKeyAndLaterRunsReadAndLogIt()
        {
            using (var host = new TestHost())
            {
                host.Load();

                InitializationFile ini = host.Ini;
                foreach (var setting in typeof(Settings).GetProperties())
                {
                    // Properties whose names start with EnableCallout, plus EnableScannerAudio,
                    // belong under GeneralSettings and the rest under CalloutToggles, so
                    // EnableCalloutNotifications is looked up in GeneralSettings.
                    string section = setting.Name.StartsWith("EnableCallout") || setting.Name == "EnableScannerAudio" ? "GeneralSettings" : "CalloutToggles";
                    Assert.Equal("True", ini.ReadString(section, setting.Name, null));
                    Assert.True((bool)setting.GetValue(null));
                }
                Assert.Equal("policeb", ini.ReadString("SAHP", "Vehicles", null));
                Assert.All(Agencies, agency => Assert.True(ini.DoesSectionExist(agency)));
                // With no ini yet the first run only writes it, so the settings summary appears
                // only from the second Load.
                Assert.DoesNotContain("Settings Loaded", host.Output);

                host.Load();
                Assert.Contains("=== Settings Loaded ===", host.Output);
                Assert.Contains("Shoplifting: True", host.Output);
            }
        }

        [Fact]
        public void GoingOnDutyRegistersEveryEnabledCalloutInOrderAndOffDutyDoesNothing()
        {
            using (var host = new TestHost())
            {
                // Load goes on duty, which with every toggle true registers all sixteen callouts
                // in exactly this order.
                Main main = host.Load();
                Assert.Equal(new[]
                {
                    typeof(ClownPursuit), typeof(TrafficStopBackupSVPD), typeof(TrafficStopBackupSAHP), typeof(TrafficStopBackupBCSO),
                    typeof(TrafficStopBackupBCRP), typeof(PedestrianStruck), typeof(LargeAnimalStruck), typeof(SuspiciousVehicle),
                    typeof(TrafficStopBackupLSPD), typeof(TrafficStopBackupLSIA), typeof(TrafficStopBackupLSSD), typeof(WelfareCheck),
                    typeof(SuspiciousPerson), typeof(RecklessDriver), typeof(BurglaryAlarm), typeof(Shoplifting),
                }, Functions.RegisteredCallouts);

                // Clearing first shows that going off duty adds nothing back.
                Functions.RegisteredCallouts.Clear();
                Functions.SetPlayerOnDuty(false);
                Assert.Empty(Functions.RegisteredCallouts);

                main.Finally();
                Assert.Contains("Plugin terminated", host.Output);
            }
        }

        [Fact]
        public void ExistingIniTogglesAreReadAndMissingOrBadEntriesGiveTrue()
        {
            using (var host = new TestHost())
            {
                host.Load();
                InitializationFile ini = host.Ini;
                ini.Write("CalloutToggles", "EnableClownPursuit", false);
                ini.Write("CalloutToggles", "EnableShoplifting", "maybe");
                // Removes the [GeneralSettings] header and everything up to the next section,
                // leaving its keys missing.
                File.WriteAllText(host.IniPath, Regex.Replace(File.ReadAllText(host.IniPath), @"\[GeneralSettings\][^\[]*", ""));

                // The False toggle drops ClownPursuit from registration and logs it, while "maybe"
                // does not parse and falls back to True.
                host.Load();
                Assert.False(Settings.EnableClownPursuit);
                Assert.DoesNotContain(typeof(ClownPursuit), Functions.RegisteredCallouts);
                Assert.Contains("ClownPursuit: False", host.Output);
                Assert.True(Settings.EnableShoplifting);
                Assert.Contains(typeof(Shoplifting), Functions.RegisteredCallouts);
                // The missing section is written back with the key read first.
                Assert.Equal("True", ini.ReadString("GeneralSettings", "EnableCalloutNotifications", null));

                // A file that cannot be read gives true for every toggle.
                File.WriteAllText(host.IniPath, "[CalloutToggles]\nEnableClownPursuit = False\nnot an entry\n");
                // The False line before the bad entry is not applied either, so ClownPursuit
                // registers again.
                host.Load();
                Assert.True(Settings.EnableClownPursuit);
                Assert.Contains(typeof(ClownPursuit), Functions.RegisteredCallouts);
            }
        }

        [Fact]
        public void NotificationsAndScannerAudioOffShowNoneButSubtitlesStay()
        {
            using (var host = new TestHost())
            {
                host.Load();
                host.Ini.Write("GeneralSettings", "EnableCalloutNotifications", false);
                host.Ini.Write("GeneralSettings", "EnableScannerAudio", false);
                host.Load();

                // ClownPursuit ends in one Process tick once its private suspectDriver is
                // arrested, reached by reflection up the type chain.
                var clowns = host.Accept<ClownPursuit>();
                host.ArriveAt(clowns);
                Functions.ArrestPed(TestHost.Field<Ped>(clowns, "suspectDriver"));
                clowns.Process();
                Assert.True(clowns.HasEnded);

                // Swaps the SAHP class's private static Rnd for one whose Next(min, max) returns
                // 2; Dispose puts the old one back.
                host.Pick(typeof(TrafficStopBackupSAHP), 2);
                var stop = host.Accept<TrafficStopBackupLSPD>();
                host.ArriveAt(stop);
                // The vehicle record may print after ArriveAt returns, so the test polls every 50
                // ms for up to 5 seconds.
                Assert.True(TestHost.WaitFor(() => host.Output.Contains("Vehicle record")));
                stop.End();

                // Both switches off still leave subtitles, but no notification or scanner line
                // appears from either callout.
                Assert.Contains("[Subtitle] Respond to the", host.Output);
                Assert.DoesNotContain("[Notification]", host.Output);
                Assert.DoesNotContain("[Scanner]", host.Output);
            }
        }
    }
}
