/*
 * Runs an armed pursuit callout. Before the offer it picks a random location, spawns a sports car
 * with a clown driver and a clown passenger, each armed, and registers the callout area.
 * Acceptance puts a purple blip on the driver and a yellow routed waypoint on the spawn point.
 * Process is polled every tick: the first time the player comes within 100 units it starts an
 * LSPDFR pursuit, requests air and local backup and orders both occupants to shoot at the player.
 * It ends the call once the driver is missing, dead or arrested, or the player dies. End and the
 * not-accepted path both go through Cleanup, which releases the peds, vehicle and blips and
 * force-ends the pursuit.
 */
using System;
using Rage;
using Rage.Native;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace _1803StandardCallouts
{
    [CalloutInfo("ClownPursuit", CalloutProbability.High)]
    public class ClownPursuit : Callout
    {
        /// <summary>
        /// Stays null until Process starts the chase; Cleanup force-ends it only when it has been
        /// set.
        /// </summary>
        private LHandle pursuit;
        /// <summary>
        /// Latch that lets the pursuit-start block in Process run once, and that gates both the end
        /// checks and End's result notification.
        /// </summary>
        private bool pursuitStarted = false;

        private Vector3 spawnPoint;
        private float spawnHeading;

        private Blip suspectBlip;
        private Blip waypointBlip;

        private Ped suspectDriver;
        private Ped suspectPassenger;
        private Vehicle suspectVehicle;

        public override bool OnBeforeCalloutDisplayed()
        {
            var spawnData = LocationChooser.GetRandomLocation(300, 2000);
            spawnPoint = spawnData.position;
            spawnHeading = spawnData.heading;

            // A zero position from the chooser is treated as a failed lookup. Nothing has been
            // spawned yet, and returning false stops the callout before it is shown.
            if (spawnPoint == Vector3.Zero)
            {
                Game.LogTrivial("[ClownPursuit] Failed to get spawn point from LocationChooser");
                return false;
            }

            Game.LogTrivial($"[ClownPursuit] Using location at X={spawnPoint.X:F1}, Y={spawnPoint.Y:F1}, Z={spawnPoint.Z:F1}, Heading={spawnHeading:F1}");

            // If the vehicle fails to spawn nothing else exists yet, so the method returns without
            // any cleanup.
            suspectVehicle = new Vehicle("INFERNUS", spawnPoint, spawnHeading);
            if (!suspectVehicle.Exists())
            {
                Game.LogTrivial("[ClownPursuit] Failed to spawn vehicle");
                return false;
            }

            // Primary and secondary colour get the same RGB triple, giving the body one uniform
            // custom colour.
            NativeFunction.CallByName<uint>(
                "SET_VEHICLE_CUSTOM_PRIMARY_COLOUR",
                suspectVehicle,
                128, 0, 128);

            NativeFunction.CallByName<uint>(
                "SET_VEHICLE_CUSTOM_SECONDARY_COLOUR",
                suspectVehicle,
                128, 0, 128);

            // Persistence stops the game from removing the car while the callout owns it; Cleanup
            // later dismisses it.
            suspectVehicle.IsPersistent = true;

            // Both occupants spawn at the vehicle's own point and are then warped in. Each failure
            // path deletes what was already created, so an aborted offer leaves no stray entities.
            suspectDriver = new Ped("S_M_Y_Clown_01", spawnPoint, spawnHeading);
            if (!suspectDriver.Exists())
            {
                Game.LogTrivial("[ClownPursuit] Failed to spawn driver");
                suspectVehicle.Delete();
                return false;
            }

            // Seat -1 is the driver seat; the passenger below uses seat 0.
            suspectDriver.WarpIntoVehicle(suspectVehicle, -1);
            suspectDriver.IsPersistent = true;
            // Blocking permanent events keeps ambient reactions from overriding the scripted
            // driving and shooting tasks given later.
            suspectDriver.BlockPermanentEvents = true;
            suspectDriver.Accuracy = 70;
            suspectDriver.Inventory.GiveNewWeapon("WEAPON_SMG", 500, true);

            suspectPassenger = new Ped("S_M_Y_Clown_01", spawnPoint, spawnHeading);
            if (!suspectPassenger.Exists())
            {
                Game.LogTrivial("[ClownPursuit] Failed to spawn passenger");
                suspectDriver.Delete();
                suspectVehicle.Delete();
                return false;
            }

            suspectPassenger.WarpIntoVehicle(suspectVehicle, 0);
            suspectPassenger.IsPersistent = true;
            suspectPassenger.BlockPermanentEvents = true;
            suspectPassenger.Accuracy = 70;
            suspectPassenger.Inventory.GiveNewWeapon("WEAPON_PISTOL", 500, true);

            // During the offer a 15-unit area blip is shown. The 5-unit minimum distance check
            // keeps the call from being offered while the player stands on the spawn point.
            ShowCalloutAreaBlipBeforeAccepting(spawnPoint, 15f);
            AddMinimumDistanceCheck(5f, spawnPoint);

            CalloutMessage = "ARMED CLOWN PURSUIT IN PROGRESS";
            CalloutPosition = spawnPoint;

            if (Settings.EnableScannerAudio)
                Functions.PlayScannerAudioUsingPosition(
                    "OFFICERS_REPORT CRIME_RESIST_ARREST IN_OR_ON_POSITION",
                    spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // The driver may be gone by the time the call is accepted, so the blip is attached
            // only if it still exists. The passenger never gets a blip.
            if (suspectDriver && suspectDriver.Exists())
            {
                suspectBlip = suspectDriver.AttachBlip();
                suspectBlip.Color = System.Drawing.Color.Purple;
                suspectBlip.Scale = 0.8f;
            }

            // The waypoint sits on the fixed spawn point, not on the car, and draws a GPS route
            // until the pursuit starts.
            waypointBlip = new Blip(spawnPoint)
            {
                IsRouteEnabled = true,
                Scale = 1.2f,
                Color = System.Drawing.Color.Yellow
            };

            Game.DisplaySubtitle("Respond to the ~y~armed clown pursuit~w~.", 7500);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// A declined call goes straight to Cleanup, so the pre-spawned car and occupants are
        /// released.
        /// </summary>
        public override void OnCalloutNotAccepted()
        {
            Cleanup();
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();

            // Start pursuit when player gets close
            if (!pursuitStarted &&
                Game.LocalPlayer.Character.Position.DistanceTo(spawnPoint) <= 100f)
            {
                // The flag is set first so this whole block runs only once, even though Process is
                // called every tick.
                pursuitStarted = true;

                Game.LogTrivial("[ClownPursuit] Starting pursuit...");

                // Only the waypoint is removed when the chase starts; the driver's blip stays.
                if (waypointBlip && waypointBlip.Exists())
                    waypointBlip.Delete();

                // Both occupants join the same pursuit. Backup is requested at the player's
                // position, not the suspects'.
                pursuit = Functions.CreatePursuit();

                Functions.AddPedToPursuit(pursuit, suspectDriver);
                Functions.AddPedToPursuit(pursuit, suspectPassenger);

                Functions.SetPursuitIsActiveForPlayer(pursuit, true);

                Functions.RequestBackup(
                    Game.LocalPlayer.Character.Position,
                    EBackupResponseType.Pursuit,
                    EBackupUnitType.AirUnit);

                Functions.RequestBackup(
                    Game.LocalPlayer.Character.Position,
                    EBackupResponseType.Pursuit,
                    EBackupUnitType.LocalUnit);

                // The driver cruises at speed 80 with flags that allow wrong-way driving and
                // median crossing while steering around vehicles, peds and objects.
                suspectDriver.Tasks.CruiseWithVehicle(
                    suspectVehicle,
                    80f,
                    VehicleDrivingFlags.YieldToCrossingPedestrians |
                    VehicleDrivingFlags.DriveAroundVehicles |
                    VehicleDrivingFlags.DriveAroundPeds |
                    VehicleDrivingFlags.DriveAroundObjects |
                    VehicleDrivingFlags.AllowWrongWay |
                    VehicleDrivingFlags.AllowMedianCrossing);

                // Blocks this callout's fiber for 700 ms after the cruise task, so the drive-by
                // tasks are issued only after it. No other Process work runs during the wait.
                GameFiber.Wait(700);

                // Each shooter is checked again because either may have died or despawned during
                // the wait; the drive-by targets the player character.
                if (suspectDriver.Exists() && !suspectDriver.IsDead)
                {
                    NativeFunction.CallByName<uint>(
                        "TASK_DRIVE_BY",
                        suspectDriver,
                        Game.LocalPlayer.Character,
                        0, 0f, 0f, 0f, 100f, 1, true);
                }

                if (suspectPassenger.Exists() && !suspectPassenger.IsDead)
                {
                    NativeFunction.CallByName<uint>(
                        "TASK_DRIVE_BY",
                        suspectPassenger,
                        Game.LocalPlayer.Character,
                        0, 0f, 0f, 0f, 100f, 1, true);
                }

                Game.DisplaySubtitle("~r~Clowns are shooting! Take cover!", 5000);
            }

            if (pursuitStarted)
            {
                // Only the driver decides the outcome. The passenger is never checked, so the call
                // can end while the passenger is still alive.
                bool driverDone = false;

                // A null, despawned or dead driver all count as done, and this is tested before
                // the arrest query.
                if (suspectDriver == null ||
                    !suspectDriver.Exists() ||
                    suspectDriver.IsDead)
                {
                    Game.LogTrivial("[ClownPursuit] Driver down/arrested");
                    driverDone = true;
                }
                else if (Functions.IsPedArrested(suspectDriver))
                {
                    Game.LogTrivial("[ClownPursuit] Driver arrested");
                    driverDone = true;
                }

                if (driverDone)
                {
                    End();
                }
            }

            // This runs every tick whatever the pursuit state, so a player death before the chase
            // also ends the call.
            if (Game.LocalPlayer.Character.IsDead)
            {
                Game.LogTrivial("[ClownPursuit] Player died");
                End();
            }
        }

        public override void End()
        {
            // A result is shown only after the pursuit began and while the driver is alive. An
            // arrest gives the success message, otherwise the neutral one appears, and a dead
            // driver gets no message.
            if (pursuitStarted)
            {
                if (suspectDriver.Exists() && !suspectDriver.IsDead)
                {
                    if (Functions.IsPedArrested(suspectDriver))
                    {
                        if (Settings.EnableCalloutNotifications)
                            Game.DisplayNotification(
                                "~g~Clown pursuit successfully resolved!");
                    }
                    else
                    {
                        if (Settings.EnableCalloutNotifications)
                            Game.DisplayNotification(
                                "~y~Clown pursuit ended.");
                    }
                }
            }

            Cleanup();
            base.End();
        }

        /// <summary>
        /// Peds and the vehicle are dismissed, handing them back to the game, while blips are
        /// deleted outright.
        /// </summary>
        private void Cleanup()
        {
            // Any exception is logged and swallowed, so End and OnCalloutNotAccepted still reach
            // their base calls.
            try
            {
                if (suspectDriver && suspectDriver.Exists())
                    suspectDriver.Dismiss();

                if (suspectPassenger && suspectPassenger.Exists())
                    suspectPassenger.Dismiss();

                if (suspectVehicle && suspectVehicle.Exists())
                    suspectVehicle.Dismiss();

                if (suspectBlip && suspectBlip.Exists())
                    suspectBlip.Delete();

                if (waypointBlip && waypointBlip.Exists())
                    waypointBlip.Delete();

                if (pursuit != null)
                {
                    Functions.ForceEndPursuit(pursuit);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial(
                    "[ClownPursuit] Error during cleanup: " + ex.Message);
            }
        }
    }
}
