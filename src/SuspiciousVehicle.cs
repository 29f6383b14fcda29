/*
 * Runs one LSPDFR callout in which the player checks a car stopped on a highway shoulder. Before
 * the callout is shown, it picks a spawn point and heading. On acceptance it rolls one of four
 * scenarios and spawns the car, plus a driver for scenarios 2 to 4. Process is then called
 * repeatedly and, based on how far the player is from the spawn point, triggers the phone call,
 * the medical call or the flight. End and OnCalloutNotAccepted release the blips, pursuit and
 * entities, and boolean flags keep each one-off action from running twice.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace _1803StandardCallouts
{
    /// <summary>
    /// The attribute registers the callout's display name and how often it is offered with LSPDFR.
    /// </summary>
    [CalloutInfo("Suspicious Vehicle", CalloutProbability.High)]
    public class SuspiciousVehicle : Callout
    {
        /// <summary>
        /// SetupVehicle picks one of these models uniformly at random.
        /// </summary>
        private readonly string[] VEHICLE_MODELS = {
            "BUFFALO", "FELON", "SENTINEL", "DOMINATOR", "RAPIDGT", "COQUETTE",
            "ASTEROPE", "WASHINGTON", "TAILGATER", "F620", "PREMIER", "INTRUDER",
            "PRIMO", "STANIER", "STRATUM", "FUGITIVE", "SURGE"
        };

        /// <summary>
        /// Only scenarios 2 to 4 draw a driver from this list; scenario 1 leaves the car empty.
        /// </summary>
        private readonly string[] PED_MODELS = {
            "A_M_Y_Business_01", "A_M_Y_Business_02", "A_M_Y_Business_03",
            "A_F_Y_Business_01", "A_F_Y_Business_02", "A_F_Y_Business_03",
            "A_M_M_Business_01", "A_M_M_Hillbilly_01", "A_M_M_Hillbilly_02"
        };

        /// <summary>
        /// Static so that all instances share one generator rather than each seeding a new one from
        /// the clock.
        /// </summary>
        private static readonly Random Rnd = new Random();
        private Vector3 _spawnPoint;
        private float _spawnHeading;
        private Vehicle _suspiciousVehicle;
        private Ped _driver;
        private Blip _vehicleBlip;
        private Blip _sceneBlip;
        /// <summary>
        /// Holds 1 to 4, set once on acceptance, and selects both the setup method and which block
        /// of Process runs.
        /// </summary>
        private int _scenario;
        /// <summary>
        /// Set by End so that a second End returns early and the delayed EMS message is skipped.
        /// </summary>
        private bool _calloutEnded = false;
        private bool _driverFled = false;
        private bool _interactionStarted = false;
        private bool _phoneCallFinished = false;
        private bool _medicalCalled = false;
        private DateTime _interactionStartTime;
        /// <summary>
        /// Assigned as soon as CreatePursuit returns, even if later pursuit steps throw; End ends
        /// it whenever it is non-null.
        /// </summary>
        private LHandle _pursuit = null;

        public override bool OnBeforeCalloutDisplayed()
        {
            // The location is chosen between 300 and 1000 units from the player. The heading is
            // in degrees.
            var spawnData = LocationChooser.GetRandomLocation(300.0f, 1000.0f);
            _spawnPoint = spawnData.position;
            _spawnHeading = spawnData.heading;

            CalloutPosition = _spawnPoint;
            CalloutMessage = "Suspicious Vehicle";
            CalloutAdvisory = "Check on vehicle stopped on highway shoulder";

            // Shows a 60-unit area blip before acceptance, and stops the callout from being
            // offered while the player is within 150 units of the spot.
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 60.0f);
            AddMinimumDistanceCheck(150.0f, _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            if (Settings.EnableCalloutNotifications)
                Game.DisplayNotification("~b~Dispatch:~w~ Vehicle reported stopped on highway shoulder. Investigate.");

            // The upper bound of Next is exclusive, so this yields 1, 2, 3 or 4 with equal odds.
            _scenario = Rnd.Next(1, 5);
            // Entities spawn only on acceptance, so a declined callout normally has nothing to
            // clean up.
            SetupVehicle();

            _sceneBlip = new Blip(_spawnPoint, 40.0f);
            _sceneBlip.Color = Color.Yellow;
            _sceneBlip.EnableRoute(Color.Yellow);
            _sceneBlip.Name = "Suspicious Vehicle";

            return base.OnCalloutAccepted();
        }

        public override void Process()
        {
            if (_calloutEnded) return;

            Ped playerPed = Game.LocalPlayer.Character;
            // If the player is gone or dead, the callout ends instead of running scenario logic.
            if (!playerPed.Exists() || playerPed.IsDead)
            {
                End();
                return;
            }

            float distance = playerPed.Position.DistanceTo(_spawnPoint);

            // Handle scenario-specific logic
            if (_scenario == 2 && _driver != null && _driver.Exists() && !_phoneCallFinished)
            {
                if (distance < 20f)
                {
                    if (!_interactionStarted)
                    {
                        _interactionStarted = true;
                        _interactionStartTime = DateTime.Now;
                        Game.DisplayHelp("Approaching driver on phone...");
                    }
                }

                if (_interactionStarted)
                {
                    var timeActive = (DateTime.Now - _interactionStartTime).TotalSeconds;
                    // The message fires only if a Process call lands between 5 and 6 seconds after
                    // the start; setting _phoneCallFinished then disables this whole block. The
                    // second line follows 2 seconds later on its own fiber so that Process is not
                    // blocked.
                    if (timeActive >= 5 && timeActive < 6)
                    {
                        _phoneCallFinished = true;
                        Game.DisplaySubtitle("Driver: ~b~Just a minute officer... *finishes call*");
                        GameFiber.StartNew(() =>
                        {
                            GameFiber.Sleep(2000);
                            Game.DisplaySubtitle("Driver: ~b~Sorry about that. Had to take an important call.");
                        });
                    }
                }
            }

            if (_scenario == 3 && _driver != null && _driver.Exists())
            {
                // Runs once, within 15 units. Health drops from the 25 set at spawn to 20, and a
                // fiber waits 5 seconds before the EMS update unless the callout has ended by
                // then.
                if (distance < 15f && !_medicalCalled)
                {
                    _medicalCalled = true;
                    if (Settings.EnableCalloutNotifications)
                        Game.DisplayNotification("~r~Medical Emergency:~w~ Driver appears unconscious. Requesting EMS.");
                    _driver.Health = 20;
                    GameFiber.StartNew(() =>
                    {
                        GameFiber.Sleep(5000);
                        if (!_calloutEnded)
                        {
                            if (Settings.EnableCalloutNotifications)
                                Game.DisplayNotification("~b~Dispatch:~w~ EMS en route to your location. ETA 2 minutes.");
                        }
                    });
                }
            }

            if (_scenario == 4 && _driver != null && _driver.Exists() && !_driverFled)
            {
                // Coming within 30 units of the spawn point makes the scenario-4 driver flee.
                if (distance < 30f)
                {
                    MakeDriverFlee();
                }

                if (_driverFled && _vehicleBlip != null && _vehicleBlip.Exists() && _suspiciousVehicle.Exists())
                {
                    _vehicleBlip.Position = _suspiciousVehicle.Position;
                }
            }

            if (_sceneBlip != null && _sceneBlip.Exists())
            {
                // Within 25 units the GPS route is switched off, while the yellow area blip stays
                // on the map.
                if (distance < 25f)
                {
                    _sceneBlip.DisableRoute();
                }
            }

            base.Process();
        }

        /// <summary>
        /// Places the car 5 units from the spawn point along (cos h, sin h), where h is the heading
        /// in radians. For example, heading 0 gives (1, 0, 0), a shift of 5 units along +X, and
        /// heading 90 gives (0, 1, 0), a shift along +Y. Any exception is swallowed, which can
        /// leave the car, driver or blip fields null; later code checks them before use.
        /// </summary>
        private void SetupVehicle()
        {
            try
            {
                string vehicleModel = VEHICLE_MODELS[Rnd.Next(VEHICLE_MODELS.Length)];
                float headingRad = MathHelper.ConvertDegreesToRadians(_spawnHeading);
                Vector3 rightVector = new Vector3((float)Math.Cos(headingRad), (float)Math.Sin(headingRad), 0);
                Vector3 vehiclePosition = _spawnPoint + rightVector * 5f;

                _suspiciousVehicle = new Vehicle(vehicleModel, vehiclePosition, _spawnHeading);
                _suspiciousVehicle.IsPersistent = true;
                _suspiciousVehicle.IsEngineOn = false;

                // If the car failed to spawn, there is no scenario setup, driver or vehicle blip,
                // and only the scene blip remains.
                if (!_suspiciousVehicle.Exists()) return;

                switch (_scenario)
                {
                    case 1: SetupScenario1(); break;
                    case 2: SetupScenario2(); break;
                    case 3: SetupScenario3(); break;
                    case 4: SetupScenario4(); break;
                }

                // The blip is attached after the scenario setup, so a failed driver spawn still
                // leaves the car marked.
                _vehicleBlip = _suspiciousVehicle.AttachBlip();
                _vehicleBlip.Color = Color.Orange;
                _vehicleBlip.Name = "Suspicious Vehicle";
                _vehicleBlip.Scale = 0.8f;
            }
            catch
            {
            }
        }

        private void SetupScenario1()
        {
            try
            {
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ Vehicle appears abandoned on shoulder.");
                // The luggage note appears on about half of scenario-1 calls.
                if (Rnd.NextDouble() > 0.5)
                {
                    Game.DisplayHelp("~y~Note:~w~ Luggage found near vehicle. Vehicle appears abandoned.");
                }
                Game.DisplayHelp("Investigate abandoned vehicle. Check for registration and signs of trouble.");
            }
            catch
            {
            }
        }

        private void SetupScenario2()
        {
            try
            {
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ Driver appears to be on cell phone in vehicle.");

                // The ped spawns 1 unit along the car's local -X axis and is then warped into seat
                // -1, the driver's seat, so the spawn offset only matters if the warp does not
                // happen.
                Vector3 driverPosition = _suspiciousVehicle.GetOffsetPosition(new Vector3(-1.0f, 0, 0));
                _driver = new Ped(PED_MODELS[Rnd.Next(PED_MODELS.Length)], driverPosition, _spawnHeading + 90f);
                _driver.IsPersistent = true;
                // The scenario 2 and 3 drivers are invincible, and BlockPermanentEvents keeps them
                // from reacting on their own to events around them.
                _driver.IsInvincible = true;
                _driver.BlockPermanentEvents = true;

                if (_driver.Exists())
                {
                    _driver.WarpIntoVehicle(_suspiciousVehicle, -1);
                    _driver.Tasks.Clear();
                    // A duration of -1 keeps the driver standing still with no time limit, until
                    // Tasks.Clear is called in MakeDriverFlee.
                    _driver.Tasks.StandStill(-1);
                    try { _suspiciousVehicle.IsInteriorLightOn = true; } catch { }
                }

                Game.DisplayHelp("Driver appears to be on phone. Approach and investigate.");
            }
            catch
            {
            }
        }

        private void SetupScenario3()
        {
            try
            {
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ Driver appears unresponsive in vehicle.");

                Vector3 driverPosition = _suspiciousVehicle.GetOffsetPosition(new Vector3(-1.0f, 0, 0));
                _driver = new Ped(PED_MODELS[Rnd.Next(PED_MODELS.Length)], driverPosition, _spawnHeading + 90f);
                _driver.IsPersistent = true;
                _driver.IsInvincible = true;
                _driver.BlockPermanentEvents = true;

                if (_driver.Exists())
                {
                    _driver.WarpIntoVehicle(_suspiciousVehicle, -1);
                    // This low starting health is lowered again to 20 when the player arrives
                    // within 15 units.
                    _driver.Health = 25;
                    _driver.Tasks.Clear();
                    _driver.Tasks.StandStill(-1);
                    // Turns the driver 30 degrees off the car's heading.
                    _driver.Heading = _suspiciousVehicle.Heading - 30f;
                }

                Game.DisplayHelp("Driver appears unresponsive. Check for medical emergency.");
            }
            catch
            {
            }
        }

        private void SetupScenario4()
        {
            try
            {
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ Occupant in vehicle appears nervous. Use caution.");

                Vector3 driverPosition = _suspiciousVehicle.GetOffsetPosition(new Vector3(-1.0f, 0, 0));
                _driver = new Ped(PED_MODELS[Rnd.Next(PED_MODELS.Length)], driverPosition, _spawnHeading + 90f);
                _driver.IsPersistent = true;
                // Unlike scenarios 2 and 3, this driver can be hurt, since they may be chased.
                _driver.IsInvincible = false;
                _driver.BlockPermanentEvents = true;

                if (_driver.Exists())
                {
                    _driver.WarpIntoVehicle(_suspiciousVehicle, -1);
                    _suspiciousVehicle.IsEngineOn = false;
                    _driver.Tasks.Clear();
                    _driver.Tasks.StandStill(-1);
                }

                Game.DisplayHelp("Approach with caution. Occupant appears suspicious.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag is set before any work, so repeated calls return at once. An LSPDFR pursuit
        /// with local backup is tried first; if any step throws, including in the outer block, the
        /// driver is instead sent on a scripted drive. The scene blip is deleted because the chase
        /// moves away from the scene.
        /// </summary>
        private void MakeDriverFlee()
        {
            try
            {
                if (_driverFled) return;
                _driverFled = true;

                if (_driver != null && _driver.Exists() && _suspiciousVehicle != null && _suspiciousVehicle.Exists())
                {
                    if (Settings.EnableCalloutNotifications)
                        Game.DisplayNotification("~r~Vehicle fleeing!~w~ In pursuit.");
                    _suspiciousVehicle.IsEngineOn = true;
                    _driver.Tasks.Clear();

                    bool pursuitCreated = false;

                    // Create LSPD pursuit
                    try
                    {
                        _pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(_pursuit, _driver);
                        Functions.SetPursuitIsActiveForPlayer(_pursuit, true);

                        // Request backup units
                        Functions.RequestBackup(_suspiciousVehicle.Position, LSPD_First_Response.EBackupResponseType.Pursuit, LSPD_First_Response.EBackupUnitType.LocalUnit);

                        if (Settings.EnableCalloutNotifications)
                        {
                            Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                                "~b~Dispatch", "", "~r~Pursuit in Progress");
                            Game.DisplayNotification("All units respond to pursuit.");
                        }

                        pursuitCreated = true;
                    }
                    catch (Exception ex)
                    {
                        Game.LogTrivial("Failed to create LSPDFR pursuit: " + ex.Message);
                    }

                    // If pursuit creation failed, fall back to manual flee
                    if (!pursuitCreated)
                    {
                        FleeWithoutPursuit();
                    }

                    // Clean up scene blip
                    if (_sceneBlip != null && _sceneBlip.Exists())
                    {
                        _sceneBlip.DisableRoute();
                        _sceneBlip.Delete();
                        _sceneBlip = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("Error in MakeDriverFlee: " + ex.Message);
                FleeWithoutPursuit();
            }
        }

        /// <summary>
        /// Sends the driver 1000 units along (sin h, -cos h) from the car's current position. For
        /// example, heading 0 gives (0, -1, 0), so the destination is 1000 units along -Y, and
        /// heading 90 gives (1, 0, 0). The flags let the car go around obstacles, drive against
        /// traffic and cross medians.
        /// </summary>
        private void FleeWithoutPursuit()
        {
            try
            {
                if (_driver != null && _driver.Exists() && _suspiciousVehicle != null && _suspiciousVehicle.Exists())
                {
                    float headingRad = MathHelper.ConvertDegreesToRadians(_spawnHeading);
                    Vector3 fleeDirection = new Vector3((float)Math.Sin(headingRad), -(float)Math.Cos(headingRad), 0);
                    Vector3 fleeDestination = _suspiciousVehicle.Position + fleeDirection * 1000.0f;

                    // Speed 30 is in the game's units per second.
                    _driver.Tasks.DriveToPosition(fleeDestination, 30.0f, VehicleDrivingFlags.YieldToCrossingPedestrians | VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.AllowWrongWay | VehicleDrivingFlags.AllowMedianCrossing);

                    if (_vehicleBlip != null && _vehicleBlip.Exists())
                    {
                        // The blip turns red and is marked unfriendly, showing it is now a fleeing
                        // target rather than a scene to check.
                        _vehicleBlip.Color = Color.Red;
                        _vehicleBlip.Name = "Fleeing Vehicle";
                        _vehicleBlip.IsFriendly = false;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The early return on a repeated call also skips base.End, so the base is ended only once.
        /// On the first call base.End runs outside the try, so it still runs if cleanup throws.
        /// </summary>
        public override void End()
        {
            try
            {
                if (_calloutEnded) return;
                _calloutEnded = true;

                // End any active pursuit
                if (_pursuit != null)
                {
                    try
                    {
                        Functions.ForceEndPursuit(_pursuit);
                    }
                    catch { }
                }

                if (_vehicleBlip != null && _vehicleBlip.Exists())
                {
                    _vehicleBlip.Delete();
                }

                if (_sceneBlip != null && _sceneBlip.Exists())
                {
                    _sceneBlip.Delete();
                }

                // Clean up entities based on scenario
                if (_scenario != 4 || _pursuit == null)
                {
                    // Don't dismiss police pursuit entities
                    if (_driver != null && _driver.Exists())
                    {
                        _driver.Dismiss();
                    }

                    if (_suspiciousVehicle != null && _suspiciousVehicle.Exists())
                    {
                        _suspiciousVehicle.Dismiss();
                    }
                }

                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~b~Dispatch:~w~ Suspicious vehicle call cleared.");
            }
            catch
            {
            }
            base.End();
        }

        /// <summary>
        /// SetupVehicle has not run for a declined callout, so these fields are usually null, and
        /// the checks make the cleanup a no-op.
        /// </summary>
        public override void OnCalloutNotAccepted()
        {
            try
            {
                if (_suspiciousVehicle != null && _suspiciousVehicle.Exists())
                {
                    _suspiciousVehicle.Dismiss();
                }

                if (_driver != null && _driver.Exists())
                {
                    _driver.Dismiss();
                }
            }
            catch
            {
            }
            base.OnCalloutNotAccepted();
        }
    }
}
