using System;
using System.Drawing;
using System.Threading;
using Rage;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using MathHelper = Rage.MathHelper;

namespace _1803StandardCallouts
{
    /*
     * PedestrianStruck - Pedestrian Struck by Vehicle Callout
     * 
     * Dynamic pedestrian struck scene:
     * - Victim lying in/near roadway
     * - Three possible scenarios:
     *   1. Driver on scene (cooperative)
     *   2. Hit and run - driver fled, no suspect description
     *   3. Hit and run - driver fled, witness provides vehicle description
     * 
     * Dispatch for EMS for medical, officers for scene safety and investigation.
     * 
     * Callout: 300-1,000m from player on highway
     */
    [CalloutInfo("Pedestrian Struck", CalloutProbability.Medium)]
    public class PedestrianStruck : Callout
    {
        /// <summary>
        /// Scene anchor. The victim, the vehicle, the witness and the distance checks in Process
        /// are all placed relative to this point.
        /// </summary>
        private Vector3 _spawnPoint;
        private float _spawnHeading;
        private Ped _victim;
        private Ped _driver;
        private Ped _witness;
        private Vehicle _strikingVehicle;
        private Blip _victimBlip;
        private Blip _vehicleBlip;
        private Blip _sceneBlip;
        /// <summary>
        /// Set once by End. Process and the delayed GameFiber delegates check it so they stop
        /// acting after cleanup.
        /// </summary>
        private bool _calloutEnded = false;
        private int _scenario;
        private bool _driverFled = false;
        private bool _emsCalled = false;

        // LSPDFR pursuit for hit-and-run
        private LHandle _pursuit = null;

        private readonly string[] VEHICLE_MODELS = {
            "BUFFALO", "FELON", "SENTINEL", "DOMINATOR",
            "RAPIDGT", "COQUETTE", "ASTEROPE", "WASHINGTON",
            "TAILGATER", "F620", "PREMIER", "INTRUDER", "PRIMO",
            "STANIER", "STRATUM", "FUGITIVE", "SURGE"
        };

        private readonly string[] PED_MODELS = {
            "A_M_Y_Business_01", "A_M_Y_Business_02", "A_M_Y_Business_03",
            "A_F_Y_Business_01", "A_F_Y_Business_02", "A_F_Y_Business_03",
            "A_M_M_Business_01", "A_M_M_Hillbilly_01",
            "A_M_M_Hillbilly_02", "A_F_Y_Runner_01",
            "A_M_Y_Runner_01", "A_F_Y_Hiker_01",
            "A_M_Y_Hiker_01"
        };

        /// <summary>
        /// One shared instance for all callouts. Several Random objects created close together can
        /// get the same time-based seed and produce the same sequence.
        /// </summary>
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// OnBeforeCalloutDisplayed: Setup callout
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            // Get spawn point - 300-1000m from player on highway
            var spawnData = LocationChooser.GetRandomLocation(300, 1000);
            // The heading is in degrees. It sets the direction of every offset used in the
            // scenarios.
            _spawnPoint = spawnData.position;
            _spawnHeading = spawnData.heading;
            
            // Set callout position
            CalloutPosition = _spawnPoint;

            // Set callout information
            CalloutMessage = "Pedestrian Struck by Vehicle";
            CalloutAdvisory = "Respond to pedestrian struck on highway";

            // Show blip to player
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 60.0f);
            // LSPDFR will not offer the callout while the player is within 150 m of the spawn
            // point, so the scene is never created in plain view.
            AddMinimumDistanceCheck(150.0f, _spawnPoint);

            // The base result decides whether the callout is shown, so it must be returned rather
            // than a fixed true.
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// OnCalloutAccepted: Create scene and setup blips
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            // Dispatch notification
            if (Settings.EnableCalloutNotifications)
                Game.DisplayNotification("~b~Dispatch:~w~ Pedestrian struck reported on highway. EMS notified.");

            // Randomly select scenario
            _scenario = Rnd.Next(1, 4); // 1, 2, or 3

            // Create scene
            SetupScene();

            // Create scene blip
            _sceneBlip = new Blip(_spawnPoint, 50.0f);
            // The 50 m area blip marks the whole scene, while the victim and vehicle blips mark
            // the individual entities.
            _sceneBlip.Color = Color.Red;
            _sceneBlip.EnableRoute(Color.Red);
            _sceneBlip.Name = "Pedestrian Struck";

            // Entities and blips are created before the base call, so a failure inside SetupScene
            // still leaves the callout accepted with a partial scene.
            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Process: Monitor player approach and update blips
        /// </summary>
        public override void Process()
        {
            // Process can still be called after End has run. Returning here stops any work on
            // entities that have already been dismissed.
            if (_calloutEnded) return;

            Ped playerPed = Game.LocalPlayer.Character;
            // A missing or dead player ends the callout. End is idempotent, so calling it again on
            // a later tick does no harm.
            if (!playerPed.Exists() || playerPed.IsDead)
            {
                End();
                return;
            }

            // This distance is measured to the original spawn point, not to the victim, which sits
            // 1.5 m away.
            float distanceToScene = playerPed.Position.DistanceTo(_spawnPoint);

            // For scenario 3 (fleeing), keep vehicle blip on the fleeing vehicle
            if (_scenario == 3 && _driverFled && _strikingVehicle != null && _strikingVehicle.Exists())
            {
                // This only applies in scenario 3 after the driver has fled. Each tick the blip is
                // moved to the vehicle's current position.
                if (_vehicleBlip != null && _vehicleBlip.Exists())
                {
                    _vehicleBlip.Position = _strikingVehicle.Position;
                }
            }

            // Call EMS if player nearby
            if (distanceToScene < 30.0f && !_emsCalled)
            {
                // The flag is set before the notification so the EMS message appears only once per
                // callout.
                _emsCalled = true;
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~b~Dispatch:~w~ EMS is en route to your location. ETA 3 minutes.");
            }

            // Disable route to scene when player is close
            if (_sceneBlip != null && _sceneBlip.Exists())
            {
                // Inside 25 m the route is disabled again on every tick. Calling DisableRoute
                // repeatedly is harmless here.
                if (distanceToScene < 25.0f)
                {
                    _sceneBlip.DisableRoute();
                }
            }

            base.Process();
        }

        /// <summary>
        /// Set up the pedestrian struck scene
        /// </summary>
        private void SetupScene()
        {
            // Any exception is swallowed. The callout can then continue with only some entities
            // spawned, for example a victim but no vehicle.
            try
            {
                // Spawn victim
                SpawnVictim();

                // Set up scenario-specific elements
                switch (_scenario)
                {
                    // Case values match Rnd.Next(1, 4), which yields 1, 2 or 3. Any other value
                    // would leave only the victim.
                    case 1:
                        SetupScenario1(); // Driver on scene
                        break;
                    case 2:
                        SetupScenario2(); // Hit and run, no description
                        break;
                    case 3:
                        SetupScenario3(); // Hit and run, with description
                        break;
                }
            }
            catch
            {
                // Silently handle setup errors
            }
        }

        /// <summary>
        /// Spawn the pedestrian victim
        /// </summary>
        private void SpawnVictim()
        {
            try
            {
                // Rnd.Next(n) returns 0 to n-1, so the index is always inside the array.
                string pedModel = PED_MODELS[Rnd.Next(PED_MODELS.Length)];

                // Calculate direction from heading for victim position
                float headingRad = MathHelper.ConvertDegreesToRadians(_spawnHeading);
                // This is a unit vector from the heading. Heading 0 gives (1,0,0) and heading 90
                // gives (0,1,0), so the victim is placed 1.5 m along that vector.
                Vector3 direction = new Vector3(
                    (float)Math.Cos(headingRad),
                    (float)Math.Sin(headingRad),
                    0
                );

                // Victim near lane center
                Vector3 victimPos = _spawnPoint + (direction * 1.5f);
                
                // The victim is rotated 90 degrees from the spawn heading.
                _victim = new Ped(pedModel, victimPos, _spawnHeading + 90.0f);
                _victim.IsPersistent = true;
                // Invincibility keeps the low health value below from killing the victim before
                // the player arrives.
                _victim.IsInvincible = true;
                // This stops the ped from reacting to world events such as gunfire or traffic, so
                // it stays in place.
                _victim.BlockPermanentEvents = true;

                if (_victim.Exists())
                {
                    // Health is set only after the Exists check. Setting properties on a ped that
                    // failed to spawn would throw.
                    _victim.Health = 25;
                    _victim.Tasks.Clear();
                    // A duration of -1 keeps the ped standing until its tasks are cleared or it is
                    // dismissed.
                    _victim.Tasks.StandStill(-1);

                    // Victim blip
                    _victimBlip = _victim.AttachBlip();
                    _victimBlip.Color = Color.Red;
                    _victimBlip.Name = "Injured Pedestrian";
                    _victimBlip.Scale = 0.7f;
                }
            }
            catch
            {
                // Silently handle victim spawn errors
            }
        }

        // ==================== SCENARIOS ====================

        /// <summary>
        /// Scenario 1: Driver on scene (cooperative)
        /// </summary>
        private void SetupScenario1()
        {
            try
            {
                // Dispatch notification
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ Driver remains on scene. Approach with caution.");

                // Scenario 1 relies on SpawnVictim having run first, because the driver is placed
                // relative to _victim.Position.
                string vehicleModel = VEHICLE_MODELS[Rnd.Next(VEHICLE_MODELS.Length)];

                // Spawn striking vehicle on shoulder
                float headingRad = MathHelper.ConvertDegreesToRadians(_spawnHeading);
                Vector3 direction = new Vector3(
                    (float)Math.Cos(headingRad),
                    (float)Math.Sin(headingRad),
                    0
                );

                // The vehicle is placed 5 m along the heading vector plus a fixed -10 on world Y,
                // which does not rotate with the heading. For heading 0 the result is spawn + (5,
                // -10, 0).
                Vector3 vehiclePos = _spawnPoint + (direction * 5.0f) + new Vector3(0, -10, 0);
                _strikingVehicle = new Vehicle(vehicleModel, vehiclePos, _spawnHeading);
                _strikingVehicle.IsPersistent = true;
                _strikingVehicle.IsEngineOn = false;

                // If the vehicle failed to spawn, no driver, damage or vehicle blip is created.
                if (!_strikingVehicle.Exists()) return;

                // Add damage
                AddVehicleDamage(_strikingVehicle);

                // Spawn driver nearby
                Vector3 driverPos = _victim.Position + new Vector3(2.0f, 0, 0);
                string driverModel = PED_MODELS[Rnd.Next(PED_MODELS.Length)];
                // The driver faces opposite to the spawn heading.
                _driver = new Ped(driverModel, driverPos, _spawnHeading + 180.0f);
                _driver.IsPersistent = true;
                _driver.IsInvincible = true;
                _driver.BlockPermanentEvents = true;

                if (_driver.Exists())
                {
                    _driver.Tasks.Clear();
                    _driver.Tasks.StandStill(-1);
                    
                    // The subtitle appears after 2 s on a separate fiber. The callout may have
                    // ended by then, so both the end flag and the driver are checked again.
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Sleep(2000);
                        if (!_calloutEnded && _driver.Exists())
                        {
                            Game.DisplaySubtitle("Driver: ~b~Officer, I didn't see them! They just came out of nowhere!");
                        }
                    });
                }

                // Vehicle blip
                _vehicleBlip = _strikingVehicle.AttachBlip();
                _vehicleBlip.Color = Color.Blue;
                _vehicleBlip.Name = "Striking Vehicle";
                _vehicleBlip.Scale = 0.8f;

                Game.DisplayHelp("Driver on scene attempting to assist victim. Secure the area.");
            }
            catch
            {
                // Silently handle scenario setup errors
            }
        }

        /// <summary>
        /// Scenario 2: Hit and run, no suspect description
        /// </summary>
        private void SetupScenario2()
        {
            try
            {
                // Dispatch notification
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ No vehicle on scene. Victim alone. Investigate for hit and run.");

                // Victim is alone - driver already fled
                Game.DisplayHelp("Hit and run suspected. Victim requires immediate medical attention.");
            }
            catch
            {
                // Silently handle scenario setup errors
            }
        }

        /// <summary>
        /// Scenario 3: Hit and run, witness provides vehicle description
        /// </summary>
        private void SetupScenario3()
        {
            try
            {
                // Dispatch notification
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~y~Dispatch:~w~ Witness provided license plate. Vehicle last seen heading west.");

                // Spawn fleeing striking vehicle
                string vehicleModel = VEHICLE_MODELS[Rnd.Next(VEHICLE_MODELS.Length)];
                
                // Vehicle is already away from the scene
                float headingRad = MathHelper.ConvertDegreesToRadians(_spawnHeading);
                // (sin, -cos) is perpendicular to the (cos, sin) vector used for the victim.
                // Heading 0 gives (0,-1,0), so the vehicle starts 300 m in that direction.
                Vector3 direction = new Vector3(
                    (float)Math.Sin(headingRad),
                    -(float)Math.Cos(headingRad),
                    0
                );

                Vector3 vehiclePos = _spawnPoint + (direction * 300.0f);
                _strikingVehicle = new Vehicle(vehicleModel, vehiclePos, _spawnHeading);
                _strikingVehicle.IsPersistent = true;
                // The engine is left on so the vehicle can drive off at once, whether in a pursuit
                // or in the fallback drive task.
                _strikingVehicle.IsEngineOn = true;

                if (!_strikingVehicle.Exists()) return;

                // Add damage
                AddVehicleDamage(_strikingVehicle);

                // Spawn driver in vehicle
                string driverModel = PED_MODELS[Rnd.Next(PED_MODELS.Length)];
                // The driver is spawned at the vehicle position and then warped in. Seat -1 is the
                // driver's seat.
                _driver = new Ped(driverModel, vehiclePos, _spawnHeading);
                _driver.IsPersistent = true;
                // Unlike the victim, the witness and the scenario 1 driver, this driver can be
                // hurt, so the pursuit can be ended by force.
                _driver.IsInvincible = false;
                _driver.BlockPermanentEvents = true;

                if (_driver.Exists())
                {
                    // The driver must be in the vehicle before the pursuit is created. Otherwise
                    // the fallback drive task would have no vehicle.
                    _driver.WarpIntoVehicle(_strikingVehicle, -1);
                    
                    // Create LSPDFR pursuit for fleeing vehicle
                    CreatePursuitForDriver();
                    // This is set whether the pursuit succeeded or the fallback drive task was
                    // used, so the vehicle blip tracking in Process runs in both cases.
                    _driverFled = true;
                }

                // Spawn witness at scene
                Vector3 witnessPos = _spawnPoint + new Vector3(8.0f, 8.0f, 0);
                string witnessModel = PED_MODELS[Rnd.Next(PED_MODELS.Length)];
                _witness = new Ped(witnessModel, witnessPos, _spawnHeading + 45.0f);
                _witness.IsPersistent = true;
                _witness.IsInvincible = true;
                _witness.BlockPermanentEvents = true;

                // The witness spawns 8 m along world X and world Y from the spawn point,
                // regardless of heading.
                if (_witness.Exists())
                {
                    _witness.Tasks.StandStill(-1);
                    
                    // This fiber polls once per second and shows the subtitle once, when the
                    // player first comes within 25 m of the scene. It stops without speaking if
                    // the callout ends or the witness is gone.
                    GameFiber.StartNew(delegate
                    {
                        // The player ped is captured once when the fiber starts and reused on
                        // every poll.
                        Ped player = Game.LocalPlayer.Character;
                        while (!_calloutEnded && _witness.Exists())
                        {
                            if (player.Position.DistanceTo(_spawnPoint) < 25.0f)
                            {
                                Game.DisplaySubtitle("Witness: ~b~Officer! A silver car hit them and kept going! I got the plate!");
                                break;
                            }
                            GameFiber.Sleep(1000);
                        }
                    });
                }

                // Vehicle blip
                _vehicleBlip = _strikingVehicle.AttachBlip();
                _vehicleBlip.Color = Color.Red;
                _vehicleBlip.Name = "Fleeing Vehicle - Hit and Run";
                _vehicleBlip.Scale = 0.8f;
                // This marks the vehicle blip as hostile, distinct from the blue blip used for the
                // cooperative driver in scenario 1.
                _vehicleBlip.IsFriendly = false;

                Game.DisplayHelp("Witness provided vehicle description. Locate and stop the fleeing vehicle.");
            }
            catch
            {
                // Silently handle scenario setup errors
            }
        }

        // ==================== HELPER METHODS ====================

        /// <summary>
        /// Create LSPDFR pursuit for hit-and-run driver
        /// </summary>
        private void CreatePursuitForDriver()
        {
            // The order matters: create the pursuit, add the suspect, then make it active for the
            // player. Backup requested before the suspect is added would join a pursuit with no
            // suspect.
            try
            {
                // Create LSPDFR pursuit
                _pursuit = Functions.CreatePursuit();
                // If any call in this block throws, the catch below sends the driver away instead.
                // _pursuit may then hold a handle even though setup failed part way.
                Functions.AddPedToPursuit(_pursuit, _driver);
                Functions.SetPursuitIsActiveForPlayer(_pursuit, true);

                // Request backup for the pursuit
                Functions.RequestBackup(_strikingVehicle.Position, EBackupResponseType.Pursuit, EBackupUnitType.LocalUnit);

                // Dispatch notification
                if (Settings.EnableCalloutNotifications)
                {
                    Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept", 
                        "~b~Dispatch", "", "~r~Pursuit - Hit and Run");
                    Game.DisplayNotification("All units respond to hit and run suspect.");
                }
            }
            catch (Exception ex)
            {
                // In the fallback, the driver drives 1000 m along the same perpendicular vector
                // used to place the vehicle, at speed 25 with emergency driving flags.
                Game.LogTrivial("Failed to create LSPDFR pursuit: " + ex.Message);
                
                // Fallback: make driver drive away
                float headingRad = MathHelper.ConvertDegreesToRadians(_spawnHeading);
                Vector3 direction = new Vector3(
                    (float)Math.Sin(headingRad),
                    -(float)Math.Cos(headingRad),
                    0
                );
                Vector3 driveAwayPos = _strikingVehicle.Position + (direction * 1000.0f);
                
                _driver.Tasks.DriveToPosition(
                    driveAwayPos,
                    25.0f,
                    VehicleDrivingFlags.Emergency
                );
            }
        }

        /// <summary>
        /// Add damage to vehicle to show impact with pedestrian
        /// </summary>
        private void AddVehicleDamage(Vehicle vehicle)
        {
            try
            {
                // This check guards against a vehicle that failed to spawn. Both callers already
                // return earlier in that case.
                if (!vehicle.Exists()) return;

                // Set initial damage
                vehicle.Health = 600;
                // Health 600 and engine health 400 make the car visibly damaged but still
                // drivable, so the scenario 3 vehicle can still flee.
                vehicle.EngineHealth = 400.0f;

                // There is about a 50% chance of showing the damage note, 3 s later.
                if (Rnd.NextDouble() > 0.5)
                {
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Sleep(3000);
                        // The fiber may wake after the callout has ended, so the end flag is
                        // checked before notifying.
                        if (!_calloutEnded)
                        {
                            if (Settings.EnableCalloutNotifications)
                                Game.DisplayNotification("~o~Note:~w~ Vehicle shows front-end damage consistent with pedestrian impact.");
                        }
                    });
                }
            }
            catch
            {
                // Silently handle damage application errors
            }
        }

        /// <summary>
        /// End the callout and clean up
        /// </summary>
        public override void End()
        {
            try
            {
                // End can be reached from Process, from LSPDFR and from this class. The flag makes
                // every call after the first a no-op.
                if (_calloutEnded) return;
                _calloutEnded = true;

                // End LSPDFR pursuit if it exists
                if (_scenario == 3 && _pursuit != null)
                {
                    try
                    {
                        // The inner catch lets blip and entity cleanup continue even if ending the
                        // pursuit throws.
                        Functions.ForceEndPursuit(_pursuit);
                    }
                    catch { }
                }

                // Clean up blips
                if (_victimBlip != null && _victimBlip.Exists())
                {
                    _victimBlip.Delete();
                }

                // In scenario 3 the vehicle blip is deleted even when the vehicle itself is left
                // in the world.
                if (_vehicleBlip != null && _vehicleBlip.Exists())
                {
                    _vehicleBlip.Delete();
                }

                if (_sceneBlip != null && _sceneBlip.Exists())
                {
                    _sceneBlip.Delete();
                }

                // Clean up entities (only if no pursuit was created)
                if (_scenario != 3 || _pursuit == null)
                {
                    // When a scenario 3 pursuit handle exists, the driver and vehicle are not
                    // dismissed here. The witness and victim are always dismissed.
                    if (_driver != null && _driver.Exists())
                    {
                        _driver.Dismiss();
                    }
                    if (_strikingVehicle != null && _strikingVehicle.Exists())
                    {
                        _strikingVehicle.Dismiss();
                    }
                }

                if (_witness != null && _witness.Exists())
                {
                    _witness.Dismiss();
                }

                if (_victim != null && _victim.Exists())
                {
                    _victim.Dismiss();
                }

                // This notification is shown on every first End, including when End is triggered
                // because the player died.
                if (Settings.EnableCalloutNotifications)
                    Game.DisplayNotification("~b~Dispatch:~w~ Pedestrian strike call cleared. EMS handling medical.");
            }
            catch
            {
                // Silently handle cleanup errors
            }

            // This runs outside the try block, so LSPDFR is told the callout ended even if cleanup
            // threw.
            base.End();
        }

        /// <summary>
        /// OnCalloutNotAccepted: Clean up if call is declined
        /// </summary>
        public override void OnCalloutNotAccepted()
        {
            try
            {
                // Entities are only created in OnCalloutAccepted, so on decline these fields are
                // normally null and the null checks skip them.
                if (_victim != null && _victim.Exists())
                {
                    _victim.Dismiss();
                }
                if (_strikingVehicle != null && _strikingVehicle.Exists())
                {
                    _strikingVehicle.Dismiss();
                }
                if (_driver != null && _driver.Exists())
                {
                    _driver.Dismiss();
                }
                if (_witness != null && _witness.Exists())
                {
                    _witness.Dismiss();
                }
            }
            catch
            {
                // Silently handle cleanup errors
            }

            base.OnCalloutNotAccepted();
        }
    }
}
