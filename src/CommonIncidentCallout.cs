/*
 * Provides the shared lifecycle for the generic incident callouts. A location comes from the
 * overridable SelectLocation, and an area blip and distance check are set before the offer.
 * Acceptance draws a routed scene blip and then calls the subclass's SetupIncident. Each Process
 * tick ends the call if the player is missing or dead, drops the route near the scene and then
 * hands control to OnIncidentProcess. The spawn and blip helpers record what they create in
 * private lists. End walks those lists once, guarded by CalloutEnded, to delete blips and dismiss
 * peds and vehicles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace _1803StandardCallouts
{
    // Base class for the common LSPD-style generic incident callouts.
    public abstract class CommonIncidentCallout : Callout
    {
        /// <summary>
        /// A single generator, shared by every instance and subclass, drives the model and location
        /// picks.
        /// </summary>
        protected static readonly Random Rnd = new Random();
        /// <summary>
        /// Only entities that actually spawned are recorded here, and End iterates these lists to
        /// release them.
        /// </summary>
        private readonly List<Ped> _peds = new List<Ped>();
        private readonly List<Vehicle> _vehicles = new List<Vehicle>();
        private readonly List<Blip> _blips = new List<Blip>();

        protected Vector3 SpawnPoint;
        protected float SpawnHeading;
        /// <summary>
        /// Set at the start of End. Once it is true, Process does nothing and later End calls
        /// return early.
        /// </summary>
        protected bool CalloutEnded;
        protected Blip SceneBlip;
        protected LHandle Pursuit;

        protected readonly string[] CivilianPeds = {
            "A_M_Y_Business_01", "A_M_Y_Business_02", "A_M_M_Business_01",
            "A_F_Y_Business_01", "A_F_Y_Business_02", "A_M_Y_Skater_01",
            "A_M_Y_StWhi_01", "A_F_Y_Tourist_01", "A_M_M_Tourist_01",
            "A_M_Y_Downtown_01", "A_F_Y_Hipster_01", "A_M_M_Skidrow_01"
        };

        protected readonly string[] CivilianVehicles = {
            "BUFFALO", "FELON", "SENTINEL", "DOMINATOR", "ASTEROPE",
            "WASHINGTON", "TAILGATER", "PREMIER", "INTRUDER", "PRIMO",
            "STANIER", "FUGITIVE", "SURGE"
        };

        protected abstract string Message { get; }
        protected abstract string Advisory { get; }
        protected abstract string SceneName { get; }

        protected virtual Color RouteColor => Color.Yellow;
        protected virtual float SceneRadius => 45f;

        public override bool OnBeforeCalloutDisplayed()
        {
            var location = SelectLocation();
            SpawnPoint = location.Position;
            SpawnHeading = location.Heading;

            ShowCalloutAreaBlipBeforeAccepting(SpawnPoint, SceneRadius);

            CalloutPosition = SpawnPoint;
            CalloutMessage = Message;
            CalloutAdvisory = Advisory;
            // The call is not offered while the player is within 125 units of the scene.
            AddMinimumDistanceCheck(125f, SpawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            if (Settings.EnableCalloutNotifications)
                Game.DisplayNotification("~b~Dispatch:~w~ " + Advisory);

            // This radius blip matches SceneRadius. It is created before SetupIncident, which
            // spawns the incident's entities around SpawnPoint.
            SceneBlip = new Blip(SpawnPoint, SceneRadius)
            {
                Color = RouteColor,
                Name = SceneName
            };

            SceneBlip.EnableRoute(RouteColor);
            SetupIncident();
            return base.OnCalloutAccepted();
        }

        public override void Process()
        {
            if (CalloutEnded) return;

            Ped player = Game.LocalPlayer.Character;
            if (!player.Exists() || player.IsDead)
            {
                End();
                return;
            }

            // Within 25 units the GPS route is turned off. This repeats each tick while the player
            // stays close, but the blip itself remains.
            if (SceneBlip != null && SceneBlip.Exists() && player.Position.DistanceTo(SpawnPoint) < 25f)
                SceneBlip.DisableRoute();

            // Subclass logic runs before the base Process call on each tick.
            OnIncidentProcess(player);
            base.Process();
        }

        protected abstract void SetupIncident();

        protected virtual (Vector3 Position, float Heading) SelectLocation()
        {
            return LocationChooser.GetRandomLocation(250f, 1800f);
        }

        /// <summary>
        /// Keeps the entries between 200 and 2500 units from the player and picks one at random. If
        /// none qualify, any entry is used, so the array must not be empty. Example: entries at
        /// 150, 900 and 3000 units leave only the 900 entry, which is returned.
        /// </summary>
        protected (Vector3 Position, float Heading) ChooseLocation((Vector3 Position, float Heading)[] locations)
        {
            var player = Game.LocalPlayer.Character.Position;
            var candidates = new List<(Vector3 Position, float Heading)>();
            foreach (var location in locations)
            {
                float d = location.Position.DistanceTo(player);
                if (d >= 200f && d <= 2500f)
                    candidates.Add(location);
            }

            if (candidates.Count > 0)
            {
                return candidates[Rnd.Next(candidates.Count)];
            }

            return locations[Rnd.Next(locations.Length)];
        }

        protected virtual void OnIncidentProcess(Ped player)
        {
        }

        protected Ped SpawnPed(Vector3 position, float heading, bool invincible = true)
        {
            // The model is picked at random. The ped is returned even if it failed to spawn, so
            // callers check Exists before using it.
            Ped ped = new Ped(CivilianPeds[Rnd.Next(CivilianPeds.Length)], position, heading)
            {
                IsPersistent = true,
                IsInvincible = invincible,
                BlockPermanentEvents = true
            };

            if (ped.Exists())
            {
                ped.Tasks.Clear();
                // Tasks are cleared before the indefinite stand-still, so the ped holds its spawn
                // point.
                ped.Tasks.StandStill(-1);
                _peds.Add(ped);
            }

            return ped;
        }

        protected Vehicle SpawnVehicle(Vector3 position, float heading, bool engineOn = false)
        {
            Vehicle vehicle = new Vehicle(CivilianVehicles[Rnd.Next(CivilianVehicles.Length)], position, heading)
            {
                IsPersistent = true,
                IsEngineOn = engineOn
            };

            if (vehicle.Exists())
                _vehicles.Add(vehicle);

            return vehicle;
        }

        /// <summary>
        /// Returns null for null or unspawned entities, so callers can pass a failed spawn straight
        /// through.
        /// </summary>
        protected Blip AddEntityBlip(Entity entity, Color color, string name, float scale = 0.75f)
        {
            if (entity == null || !entity.Exists()) return null;
            Blip blip = entity.AttachBlip();
            blip.Color = color;
            blip.Name = name;
            blip.Scale = scale;
            _blips.Add(blip);
            return blip;
        }

        /// <summary>
        /// Converts right/forward offsets along SpawnHeading into world space. Headings turn
        /// counter-clockwise. Heading 0: Offset(2, 4) = SpawnPoint + (2, 4, 0); heading 90: right
        /// is (0, 1, 0) and forward is (-1, 0, 0), so Offset(2, 4) = SpawnPoint + (-4, 2, 0).
        /// </summary>
        protected Vector3 Offset(float right, float forward)
        {
            double radians = SpawnHeading * Math.PI / 180.0;
            Vector3 rightVector = new Vector3((float)Math.Cos(radians), (float)Math.Sin(radians), 0f);
            Vector3 forwardVector = new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0f);
            return SpawnPoint + rightVector * right + forwardVector * forward;
        }

        /// <summary>
        /// Creates a pursuit holding only the driver, requests one local unit at the vehicle's
        /// position and optionally posts a notification titled with the given text. If any step
        /// throws, the error is logged and the driver is sent toward a point 900 units ahead of
        /// SpawnPoint along SpawnHeading, at speed 30.
        /// </summary>
        protected void StartVehiclePursuit(Ped driver, Vehicle vehicle, string title)
        {
            try
            {
                Pursuit = Functions.CreatePursuit();
                Functions.AddPedToPursuit(Pursuit, driver);
                Functions.SetPursuitIsActiveForPlayer(Pursuit, true);
                Functions.RequestBackup(vehicle.Position, EBackupResponseType.Pursuit, EBackupUnitType.LocalUnit);
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept", "~b~Dispatch", "", title);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[briralor Standard Callouts] Failed to create pursuit: " + ex.Message);
                driver.Tasks.DriveToPosition(Offset(0f, 900f), 30f, VehicleDrivingFlags.YieldToCrossingPedestrians | VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.AllowWrongWay | VehicleDrivingFlags.AllowMedianCrossing);
            }
        }

        public override void End()
        {
            try
            {
                // The flag is set before any cleanup, so a repeated or re-entrant call returns at
                // once. That early return also skips base.End.
                if (CalloutEnded) return;
                CalloutEnded = true;
                if (Pursuit != null)
                {
                    // This inner catch keeps a pursuit failure from skipping the blip and entity
                    // cleanup below.
                    try { Functions.ForceEndPursuit(Pursuit); } catch { }
                }
                if (SceneBlip != null && SceneBlip.Exists()) SceneBlip.Delete();
                foreach (Blip blip in _blips)
                {
                    if (blip != null && blip.Exists()) blip.Delete();
                }
                foreach (Ped ped in _peds)
                {
                    // Peds and vehicles are dismissed rather than deleted.
                    if (ped != null && ped.Exists()) ped.Dismiss();
                }
                foreach (Vehicle vehicle in _vehicles)
                {
                    if (vehicle != null && vehicle.Exists()) vehicle.Dismiss();
                }
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~b~Dispatch:~w~ " + SceneName + " call cleared.");
            }
            catch { }
            // The outer catch swallows cleanup errors, so base.End is still reached on the first
            // call.
            base.End();
        }

        public override void OnCalloutNotAccepted()
        {
            // A declined call runs the full End path, including the "call cleared" notification
            // when notifications are enabled.
            End();
            base.OnCalloutNotAccepted();
        }
    }
}
