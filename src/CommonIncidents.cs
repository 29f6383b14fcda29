/*
 * Defines five concrete incidents on the shared base, each supplying its texts, route colour and a
 * SetupIncident that spawns entities at offsets from the chosen spawn point. Four of them spawn
 * standing peds and show one subtitle the first time the player comes within a set distance of
 * SpawnPoint, using a one-shot flag. The reckless-driver call instead spawns a running car far
 * ahead and starts a pursuit as soon as the call is accepted. The burglary and shoplifting calls
 * replace the random location with fixed lists filtered by ChooseLocation.
 */
using System.Drawing;
using Rage;
using LSPD_First_Response.Mod.Callouts;

namespace _1803StandardCallouts
{
    [CalloutInfo("Welfare Check", CalloutProbability.Medium)]
    public class WelfareCheck : CommonIncidentCallout
    {
        /// <summary>
        /// One-shot flag so the arrival line appears only once per call.
        /// </summary>
        private bool _arrivalHandled;
        protected override string Message { get { return "Welfare Check"; } }
        protected override string Advisory { get { return "Caller requested a welfare check. Respond and make contact."; } }
        protected override string SceneName { get { return "Welfare Check"; } }
        protected override Color RouteColor { get { return Color.LightBlue; } }

        protected override void SetupIncident()
        {
            // This ped keeps the default invincibility and faces opposite to SpawnHeading.
            Ped subject = SpawnPed(Offset(2f, 4f), SpawnHeading + 180f);
            AddEntityBlip(subject, Color.LightBlue, "Subject");
            Game.DisplayHelp("Locate the subject and determine whether medical or additional units are needed.");
        }

        protected override void OnIncidentProcess(Ped player)
        {
            // Distance is measured to SpawnPoint, not to the subject, so the line fires 18 units
            // from the scene centre even if the subject has moved.
            if (!_arrivalHandled && player.Position.DistanceTo(SpawnPoint) < 18f)
            {
                _arrivalHandled = true;
                Game.DisplaySubtitle("Subject: ~b~I'm okay, officer. I just haven't answered my phone today.");
            }
        }
    }

    [CalloutInfo("Suspicious Person", CalloutProbability.Medium)]
    public class SuspiciousPerson : CommonIncidentCallout
    {
        private bool _arrivalHandled;
        protected override string Message { get { return "Suspicious Person"; } }
        protected override string Advisory { get { return "Suspicious person reported in the area. Investigate."; } }
        protected override string SceneName { get { return "Suspicious Person"; } }
        protected override Color RouteColor { get { return Color.Orange; } }

        protected override void SetupIncident()
        {
            // Passing false leaves this subject vulnerable. At heading 0 it stands at SpawnPoint +
            // (3, 3, 0), turned 90 degrees from the spawn heading.
            Ped subject = SpawnPed(Offset(3f, 3f), SpawnHeading + 90f, false);
            AddEntityBlip(subject, Color.Orange, "Suspicious Person");
            Game.DisplayHelp("Approach the subject and investigate the complaint.");
        }

        protected override void OnIncidentProcess(Ped player)
        {
            if (!_arrivalHandled && player.Position.DistanceTo(SpawnPoint) < 20f)
            {
                _arrivalHandled = true;
                Game.DisplaySubtitle("Subject: ~b~I'm not doing anything wrong. Why are you stopping me?");
            }
        }
    }

    [CalloutInfo("Reckless Driver", CalloutProbability.Medium)]
    public class RecklessDriver : CommonIncidentCallout
    {
        private Vehicle _vehicle;
        private Blip _vehicleBlip;
        protected override string Message { get { return "Reckless Driver"; } }
        protected override string Advisory { get { return "Multiple callers report a reckless driver. Locate and stop the vehicle."; } }
        protected override string SceneName { get { return "Reckless Driver"; } }
        protected override Color RouteColor { get { return Color.Red; } }

        protected override void SetupIncident()
        {
            // The car spawns 220 units ahead along SpawnHeading with the engine running. At
            // heading 90 forward is (-1, 0, 0), so it lands at SpawnPoint + (-220, 0, 0).
            _vehicle = SpawnVehicle(Offset(0f, 220f), SpawnHeading, true);
            // If the car failed to spawn, no driver, pursuit or blip is created.
            if (_vehicle == null || !_vehicle.Exists()) return;
            // The driver spawns at the car's position and is warped into the driver seat. If the
            // driver fails to spawn, the car still gets a blip but no pursuit starts.
            Ped driver = SpawnPed(_vehicle.Position, SpawnHeading, false);
            if (driver.Exists())
            {
                driver.WarpIntoVehicle(_vehicle, -1);
                // The pursuit starts inside SetupIncident, which runs on acceptance, before the
                // player reaches the scene.
                StartVehiclePursuit(driver, _vehicle, "~r~Reckless Driver");
            }
            _vehicleBlip = AddEntityBlip(_vehicle, Color.Red, "Reckless Driver", 0.85f);
            if (_vehicleBlip != null) _vehicleBlip.IsFriendly = false;
            Game.DisplayHelp("Stop the reckless driver and secure the scene.");
        }

        protected override void OnIncidentProcess(Ped player)
        {
            // Each tick the blip's position is set to the car's current position while both still
            // exist.
            if (_vehicleBlip != null && _vehicleBlip.Exists() && _vehicle != null && _vehicle.Exists())
            {
                _vehicleBlip.Position = _vehicle.Position;
            }
        }
    }

    [CalloutInfo("Burglary Alarm", CalloutProbability.Medium)]
    public class BurglaryAlarm : CommonIncidentCallout
    {
        private bool _arrivalHandled;
        protected override string Message { get { return "Burglary Alarm"; } }
        protected override string Advisory { get { return "Silent burglary alarm triggered. Respond and check the property."; } }
        protected override string SceneName { get { return "Burglary Alarm"; } }
        protected override Color RouteColor { get { return Color.Purple; } }

        /// <summary>
        /// Fixed alarm sites. ChooseLocation prefers the ones 200 to 2500 units from the player.
        /// </summary>
        private static readonly (Vector3 Position, float Heading)[] AlarmLocations =
            {
                (new Vector3(127.94f, -1298.09f, 29.23f), 119f),
                (new Vector3(-560.65f, 286.77f, 82.18f), 266f),
                (new Vector3(371.35f, 328.64f, 103.57f), 255f),
                (new Vector3(-706.08f, -913.65f, 19.22f), 90f),
                (new Vector3(-1221.97f, -908.32f, 12.33f), 35f),
                (new Vector3(1137.83f, -981.75f, 46.42f), 280f),
                (new Vector3(1960.79f, 3741.37f, 32.34f), 300f),
                (new Vector3(1698.23f, 4924.01f, 42.06f), 320f),
                (new Vector3(-315.61f, 6154.02f, 31.49f), 44f),
                (new Vector3(-1095.82f, 2708.52f, 19.11f), 220f)
            };

        /// <summary>
        /// Replaces the base random pick, so SpawnPoint and SpawnHeading come from this list.
        /// </summary>
        protected override (Vector3 Position, float Heading) SelectLocation()
        {
            return ChooseLocation(AlarmLocations);
        }

        protected override void SetupIncident()
        {
            // The caller keeps default invincibility, while the suspect is spawned vulnerable.
            Ped caller = SpawnPed(Offset(-3f, 4f), SpawnHeading + 180f);
            Ped suspect = SpawnPed(Offset(5f, -5f), SpawnHeading + 90f, false);
            // A negative forward offset puts the parked car, engine off, behind the spawn point
            // relative to SpawnHeading, turned 20 degrees.
            Vehicle car = SpawnVehicle(Offset(8f, -8f), SpawnHeading + 20f, false);
            AddEntityBlip(caller, Color.LightBlue, "Caller");
            AddEntityBlip(suspect, Color.Purple, "Possible Suspect");
            // The car gets a smaller grey blip. Any entity that failed to spawn is skipped inside
            // AddEntityBlip.
            AddEntityBlip(car, Color.Gray, "Suspicious Vehicle", 0.7f);
            Game.DisplayHelp("Check the alarm location and speak with any witnesses.");
        }

        protected override void OnIncidentProcess(Ped player)
        {
            // Triggers within 22 units of SpawnPoint, regardless of where the caller is.
            if (!_arrivalHandled && player.Position.DistanceTo(SpawnPoint) < 22f)
            {
                _arrivalHandled = true;
                Game.DisplaySubtitle("Caller: ~b~I heard glass break, then saw someone by the back door.");
            }
        }
    }

    [CalloutInfo("Shoplifting", CalloutProbability.Medium)]
    public class Shoplifting : CommonIncidentCallout
    {
        private bool _arrivalHandled;
        protected override string Message { get { return "Shoplifting"; } }
        protected override string Advisory { get { return "Store employee reports a shoplifting suspect detained nearby."; } }
        protected override string SceneName { get { return "Shoplifting"; } }
        protected override Color RouteColor { get { return Color.Gold; } }

        /// <summary>
        /// Several store sites repeat coordinates from the alarm list, and the same 200 to 2500
        /// unit filter applies.
        /// </summary>
        private static readonly (Vector3 Position, float Heading)[] StoreLocations =
            {
                (new Vector3(25.72f, -1346.78f, 29.50f), 270f),
                (new Vector3(-47.34f, -1758.63f, 29.42f), 50f),
                (new Vector3(374.13f, 326.47f, 103.57f), 170f),
                (new Vector3(-706.08f, -913.65f, 19.22f), 90f),
                (new Vector3(1164.82f, -323.66f, 69.21f), 100f),
                (new Vector3(1137.83f, -981.75f, 46.42f), 280f),
                (new Vector3(-1221.97f, -908.32f, 12.33f), 35f),
                (new Vector3(-1487.46f, -379.02f, 40.16f), 135f),
                (new Vector3(1960.79f, 3741.37f, 32.34f), 300f),
                (new Vector3(1698.23f, 4924.01f, 42.06f), 320f),
                (new Vector3(1729.11f, 6414.06f, 35.04f), 245f)
            };

        protected override (Vector3 Position, float Heading) SelectLocation()
        {
            return ChooseLocation(StoreLocations);
        }

        protected override void SetupIncident()
        {
            // The employee is invincible and the suspect vulnerable, both standing a few units
            // from the spawn point.
            Ped employee = SpawnPed(Offset(-2f, 3f), SpawnHeading + 180f);
            Ped suspect = SpawnPed(Offset(3f, 2f), SpawnHeading + 90f, false);
            AddEntityBlip(employee, Color.LightBlue, "Store Employee");
            AddEntityBlip(suspect, Color.Gold, "Shoplifting Suspect");
            Game.DisplayHelp("Speak with the employee and handle the detained shoplifting suspect.");
        }

        protected override void OnIncidentProcess(Ped player)
        {
            // Fires once within 18 units of SpawnPoint.
            if (!_arrivalHandled && player.Position.DistanceTo(SpawnPoint) < 18f)
            {
                _arrivalHandled = true;
                Game.DisplaySubtitle("Employee: ~b~They put merchandise in their bag and tried to walk out.");
            }
        }
    }
}
