/*
 * An LSPDFR callout that stages a highway patrol traffic stop and asks the player to back it up.
 * Before the callout is shown, it reads patrol car models from the INI section named by Agency,
 * picks a nearby stop location, spawns the patrol car with a suspect car ahead of it, and rolls
 * one of four scenes. On acceptance it seats an officer and a suspect and routes the player to the
 * patrol car. Process waits for the player to come close, then runs the chosen scene in a
 * GameFiber: a tow-and-taxi cleanup, a hand-over to the player, a pursuit, or a ticket after which
 * both cars drive off. End is guarded by _calloutEnded, so Process and the scene fibers can all
 * call it safely.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using System.Drawing;
using Rage.Native;

namespace _1803StandardCallouts
{
    [CalloutInfo("SAHP Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupSAHP : Callout
    {
        /// <summary>
        /// Default officer models, reached through OfficerModels so a subclass can supply its own
        /// list.
        /// </summary>
        private static readonly string[] CopList = { "S_M_Y_HWAYCOP_01", "S_F_Y_HWAYCOP_01" };
        /// <summary>
        /// One of these suspect models is picked at random for each callout.
        /// </summary>
        private static readonly string[] SuspectCars = { "16CHARGER", "BALLER", "BALLER2", "BISON", "BISON2", "BJXL", "CAVALCADE", "CHEETAH", "COGCABRIO", "ASEA", "ADDER", "FELON", "FELON2", "ZENTORNO", "WARRENER", "RAPIDGT", "INTRUDER", "FELTZER2", "FQ2", "RANCHERXL", "REBEL", "SCHWARZER", "COQUETTE", "CARBONIZZARE", "EMPEROR", "SULTAN", "EXEMPLAR", "MASSACRO", "DOMINATOR", "ASTEROPE", "PRAIRIE", "NINEF", "WASHINGTON", "CHINO", "CASCO", "INFERNUS", "ZTYPE", "DILETTANTE", "VIRGO", "F620", "PRIMO", "SENTINEL", "WINDSOR", "DUKES", "GAUNTLET", "BUFFALO" };

        /// <summary>
        /// Static, so all instances share it; it is reloaded every time OnBeforeCalloutDisplayed
        /// runs.
        /// </summary>
        private static string[] CopCars;

        /// <summary>
        /// Agency names the INI section and the location set, and it appears in the log tags.
        /// </summary>
        protected virtual string Agency => "SAHP";
        protected virtual string[] OfficerModels => CopList;

        /// <summary>
        /// Returns the comma-separated Vehicles list from the agency's INI section. It falls back
        /// to a single POLICE entry when the file is missing, when the key is absent (the
        /// ReadString default), or when the list is empty after trimming. Callers can therefore
        /// always index into the result.
        /// </summary>
        private static string[] LoadCopCars(string agency)
        {
            // The path is relative, so it is resolved against the process's current directory.
            string iniPath = "plugins/LSPDFR/briralor Standard Callouts.ini";

            if (!System.IO.File.Exists(iniPath))
            {
                Game.LogTrivial($"[TrafficStopBackup{agency}] INI not found, using POLICE fallback.");
                return new string[] { "POLICE" };
            }

            InitializationFile ini = new InitializationFile(iniPath);
            ini.Create();
            string vehiclesRaw = ini.ReadString(agency, "Vehicles", "POLICE");
            // Example: "POLICE, POLICE2,,SHERIFF " splits into four parts; trimming and dropping
            // the empty part leaves {"POLICE","POLICE2","SHERIFF"}. A value of "," leaves nothing,
            // so the POLICE fallback applies.
            string[] vehicles = (vehiclesRaw ?? string.Empty).Split(',')
                              .Select(v => v.Trim())
                              .Where(v => !string.IsNullOrEmpty(v))
                              .ToArray();
            return vehicles.Length > 0 ? vehicles : new string[] { "POLICE" };
        }

        /// <summary>
        /// A single Random shared by every instance and every random pick in the callout.
        /// </summary>
        private static readonly Random Rnd = new Random();
        private Ped _cop, _suspect;
        private Vehicle _copVehicle, _suspectVehicle;
        private Blip _blip;
        private Vector3 _spawnPoint;
        private LHandle _pursuit;
        /// <summary>
        /// Exactly one of _scene1.._scene4 is set per callout. _sceneStarted latches scenes 1, 2
        /// and 4, _pursuitCreated latches scene 3, and _calloutEnded stops fibers and makes End run
        /// only once.
        /// </summary>
        private bool _pursuitCreated, _scene1, _scene2, _scene3, _scene4, _sceneStarted, _calloutEnded;
        private Vehicle _towTruck, _taxi;
        private Ped _towDriver, _taxiDriver;

        public override bool OnBeforeCalloutDisplayed()
        {
            // The file is read again on every offer, so changes to the INI apply to the next
            // callout.
            CopCars = LoadCopCars(Agency);

            // The search radius is 2000; only the returned position and heading are used.
            var location = LocationChooser.GetClosestTrafficStopLocation(Agency, 2000f);
            _spawnPoint = location.position;
            float heading = location.heading;

            // CopCars is never empty after LoadCopCars, so the random index is always in range.
            _copVehicle = new Vehicle(CopCars[Rnd.Next(CopCars.Length)], _spawnPoint, heading);
            // The suspect car sits 10 units ahead along the patrol car's own forward axis and
            // shares its heading, so the patrol car is parked behind it.
            _suspectVehicle = new Vehicle(SuspectCars[Rnd.Next(SuspectCars.Length)],
       _copVehicle.GetOffsetPosition(new Vector3(0f, 10f, 0f)), _copVehicle.Heading);
            // The siren is on but silent, which shows the emergency lights without any sound.
            _copVehicle.IsSirenOn = true;
            _copVehicle.IsSirenSilent = true;

            // The upper bound of Next is exclusive, so scene is 1, 2, 3 or 4; for example, 4 sets
            // only _scene4.
            int scene = Rnd.Next(1, 5);
            _scene1 = scene == 1;
            _scene2 = scene == 2;
            _scene3 = scene == 3;
            _scene4 = scene == 4;

            // The player sees a 100-unit area around the stop before deciding to accept.
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 100f);
            CalloutMessage = "Traffic Stop Backup Required";
            CalloutPosition = _spawnPoint;
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            if (Settings.EnableCalloutNotifications)
                Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                    "~w~Backup Required", "~y~Traffic Stop", "~b~Dispatch:~w~ Officer requests backup for a traffic stop.");

            // The officer is made persistent and blocks permanent events so it does not wander off
            // or react on its own. It gets a pistol with 500 rounds and is warped into the driver
            // seat (-1) of the car spawned earlier.
            _cop = new Ped(OfficerModels[Rnd.Next(OfficerModels.Length)], _spawnPoint, 0f) { IsPersistent = true, BlockPermanentEvents = true };
            _cop.Inventory.GiveNewWeapon("WEAPON_PISTOL", 500, true);
            _cop.WarpIntoVehicle(_copVehicle, -1);

            // The suspect is created from a position only and warped into the suspect car's driver
            // seat.
            _suspect = new Ped(_spawnPoint) { IsPersistent = true, BlockPermanentEvents = true };
            _suspect.WarpIntoVehicle(_suspectVehicle, -1);

            // The blip is attached to the patrol car, so the green route leads to the stop.
            _blip = new Blip(_copVehicle) { Color = Color.Green };
            _blip.EnableRoute(Color.Green);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Runs every tick. Each scene starts once its trigger distance is met: scene 1 at 35
        /// units, the others at 25. Scene 2 also needs the player on foot.
        /// </summary>
        public override void Process()
        {
            var player = Game.LocalPlayer.Character;
            // _sceneStarted is set before the fiber starts, so later Process ticks do not
            // start the scene again. Scenes 2 and 4 use the same flag, and scene 3 uses
            // _pursuitCreated.
            if (_scene1 && !_sceneStarted && _cop.DistanceTo(player) < 35f)
            {
                _sceneStarted = true;
                GameFiber.StartNew(() =>
                {
                    try
                    {
                        // Stop the suspect's car FIRST
                        if (_suspectVehicle.Exists())
                        {
                            _suspectVehicle.IsEngineOn = false;
                            // The engine is turned off and the forward speed is zeroed so the car
                            // cannot creep, then it is moved back half a unit along its forward
                            // vector.
                            NativeFunction.CallByName<uint>("SET_VEHICLE_FORWARD_SPEED", _suspectVehicle, 0.0f);
                            _suspectVehicle.Position = _suspectVehicle.Position - _suspectVehicle.ForwardVector * 0.5f;
                        }

                        // Cop exits and stands beside the suspect's car (to its right)
                        if (_cop.Exists() && _cop.IsInAnyVehicle(false)) _cop.Tasks.LeaveVehicle(_copVehicle, LeaveVehicleFlags.LeaveDoorOpen);
                        if (_suspect.Exists() && _suspect.IsInAnyVehicle(false)) _suspect.Tasks.LeaveVehicle(_suspectVehicle, LeaveVehicleFlags.LeaveDoorOpen);

                        // The leave tasks get half a second to start before both peds are
                        // teleported into place.
                        GameFiber.Wait(500);

                        // A point 1.5 units to the right of the suspect car.
                        Vector3 sideSpot = _suspectVehicle.GetOffsetPositionRight(1.5f);
                        // These ±0.2 offsets are on the world X axis, not relative to the car.
                        _cop.Position = sideSpot + new Vector3(0.2f, 0f, 0f);
                        _suspect.Position = sideSpot + new Vector3(-0.2f, 0f, 0f);

                        // Both face each other 180°
                        NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cop, _suspect, -1);
                        NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _suspect, _cop, -1);

                        // Idle + point gestures, looping
                        _cop.Tasks.PlayAnimation("amb@world_human_cop_idles@male@idle_a", "idle_b", 1f, AnimationFlags.Loop);
                        _suspect.Tasks.PlayAnimation("gestures@m@standing@casual", "gesture_point", 1f, AnimationFlags.Loop);

                        GameFiber.Wait(1000);
                        Game.DisplaySubtitle("~b~Officer:~w~ We are towing this car and I am calling a Taxi for the driver...", 5000);

                        // Tow truck spawns in front of the suspect's car
                        Vector3 towTruckSpawn = _suspectVehicle.GetOffsetPositionFront(8f);
                        // The tow truck appears 8 units ahead of the suspect car with the same
                        // heading, its engine and siren already on.
                        _towTruck = new Vehicle("TOWTRUCK2", towTruckSpawn, _suspectVehicle.Heading)
                        {
                            IsPersistent = true,
                            IsEngineOn = true,
                            IsSirenOn = true
                        };

                        GameFiber.Wait(500);

                        // Driver slightly in air, spawns onground
                        Vector3 driverSpawn = _towTruck.Position + new Vector3(0f, 0f, 1f);
                        // The driver is created one unit above the truck and warped into the
                        // driver seat after a short wait.
                        _towDriver = new Ped("S_M_M_AutoShop_01", driverSpawn, _towTruck.Heading)
                        {
                            IsPersistent = true,
                            BlockPermanentEvents = true
                        };

                        GameFiber.Wait(500);
                        _towDriver.WarpIntoVehicle(_towTruck, -1);

                        GameFiber.Wait(1000);

                        // Attach the suspect's car to the tow truck
                        if (_towTruck.Exists() && _suspectVehicle.Exists())
                        {
                            // The native attaches the suspect car to the tow truck; it only runs
                            // if both still exist.
                            NativeFunction.CallByName<uint>("SET_VEHICLE_TOW_TRUCK_VEHICLE", _towTruck, _suspectVehicle);
                        }

                        // The tow truck drives away at speed 15 under Emergency driving flags.
                        _towDriver.Tasks.CruiseWithVehicle(15f, VehicleDrivingFlags.Emergency);

                        // Taxi spawns near the driver
                        Vector3 taxiSpawn = _suspect.Position.Around(10f);
                        // Like the tow truck, the taxi and its driver are dismissed in End.
                        _taxi = new Vehicle("TAXI", taxiSpawn, _suspect.Heading);
                        _taxiDriver = new Ped("S_M_Y_CabDriver_01", taxiSpawn, _suspect.Heading)
                        {
                            IsPersistent = true
                        };
                        _taxiDriver.WarpIntoVehicle(_taxi, -1);

                        GameFiber.Wait(500);

                        // Suspect into Taxi BEFORE it departs
                        if (_suspect.Exists() && _taxi.Exists())
                        {
                            // Clearing tasks stops the looping point gesture before the suspect is
                            // warped into the taxi.
                            _suspect.Tasks.Clear();
                            // The suspect rides in the passenger seat and the cab driver drives.
                            _suspect.WarpIntoVehicle(_taxi, 0);
                            _taxiDriver.Tasks.CruiseWithVehicle(20f, VehicleDrivingFlags.None);
                        }

                        // Track ONLY suspect — leave tow truck/driver/cop alone
                        GameFiber.StartNew(() =>
                        {
                            // This watcher fiber ends the callout once the suspect is more than
                            // 100 units from the player. The loop also stops once the callout has
                            // ended or _suspect becomes invalid.
                            while (!_calloutEnded && _suspect && _suspect.Exists())
                            {
                                // Distance is measured from the player's current position on every
                                // check, and the loop yields once per frame.
                                if (_suspect.DistanceTo(Game.LocalPlayer.Character.Position) > 100f)
                                {
                                    End();
                                    return;
                                }
                                GameFiber.Yield();
                            }
                        });
                    }
                    catch (Exception ex) { Game.LogTrivial($"[Scene1] Error: {ex}"); }
                });
            }

            // Scene 2 only gets the officer out and shows the suspect car's record. Nothing in
            // this fiber ends the callout; the player takes over and the end checks at the bottom
            // of Process apply.
            if (_scene2 && !_sceneStarted && _cop.DistanceTo(player) < 25f && player.IsOnFoot)
            {
                _sceneStarted = true;
                GameFiber.StartNew(() =>
                {
                    // Cop exits his car
                    _cop.Tasks.LeaveVehicle(_copVehicle, LeaveVehicleFlags.LeaveDoorOpen);
                    GameFiber.Wait(600);

                    if (Settings.EnableCalloutNotifications)
                        Game.DisplayNotification("You are now in control on the traffic stop");
                    GameFiber.Wait(600);

                    // Show vehicle details on-screen
                    Functions.DisplayVehicleRecord(_suspectVehicle, true);
                });
            }

            // Scene 3 makes the suspect flee at speed 40 and registers it in a new pursuit that is
            // active for the player. The callout then ends through the arrest or death checks
            // below.
            if (_scene3 && !_pursuitCreated && _cop.DistanceTo(player) < 25f)
            {
                _pursuitCreated = true;
                GameFiber.StartNew(() =>
                {
                    _suspect.Tasks.CruiseWithVehicle(40f, VehicleDrivingFlags.Emergency);

                    _pursuit = Functions.CreatePursuit();
                    Functions.AddPedToPursuit(_pursuit, _suspect);
                    Functions.SetPursuitIsActiveForPlayer(_pursuit, true);
                });
            }

            // Scene 4: the officer walks to the suspect's window, writes a ticket, returns to the
            // patrol car, and both cars drive off before End is called.
            if (_scene4 && !_sceneStarted && _cop.DistanceTo(player) < 25f)
            {
                _sceneStarted = true;
                GameFiber.StartNew(() =>
                {
                    try
                    {
                        // First, ensure cop is out of the vehicle
                        if (_cop.Exists() && _cop.IsInAnyVehicle(false))
                        {
                            _cop.Tasks.LeaveVehicle(_copVehicle, LeaveVehicleFlags.LeaveDoorOpen);
                            // The extra 1.5 s is only spent when the officer actually starts in a
                            // vehicle.
                            GameFiber.Wait(1500); // Longer wait for leave animation
                        }

                        GameFiber.Wait(500);

                        // Walk around to driver's side window (left side)
                        Vector3 driverWindowSpot = _suspectVehicle.GetOffsetPosition(new Vector3(-1f, 0f, 0f));

                        _cop.Tasks.Clear();
                        // Speed 1.0 makes the officer walk. The remaining arguments are passed
                        // exactly as they stand.
                        NativeFunction.CallByName<uint>("TASK_GO_TO_COORD_ANY_MEANS",
                            _cop, driverWindowSpot.X, driverWindowSpot.Y, driverWindowSpot.Z, 1.0f, 0, 0, 786603, -1f);

                        // Wait until cop is close to the window
                        int waitCount = 0;
                        // A bounded wait of at most 100 polls × 100 ms, about 10 s. After that the
                        // scene continues whether or not the officer has arrived.
                        while (_cop.Exists() && _cop.DistanceTo(driverWindowSpot) > 1.5f && waitCount < 100)
                        {
                            GameFiber.Wait(100);
                            waitCount++;
                        }

                        // Stop walking, face the suspect's car
                        if (_cop.Exists() && _suspectVehicle.Exists())
                        {
                            NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cop, _suspectVehicle, -1);
                            GameFiber.Wait(800);
                        }

                        // Notepad animation at window
                        if (_cop.Exists())
                        {
                            _cop.Tasks.PlayAnimation("amb@world_human_clipboard@male@idle_b", "idle_b", 1f, AnimationFlags.Loop);
                        }

                        // Ten seconds of the clipboard animation, then a 3-second subtitle. The
                        // _calloutEnded check after this stops the fiber if the callout ended
                        // during the wait, for example after an arrest.
                        GameFiber.Wait(10000);
                        Game.DisplaySubtitle("~b~Officer:~w~ I'm writing you a ticket...", 3000);
                        GameFiber.Wait(3000);
                        if (_calloutEnded) return;

                        // Stop the notepad animation
                        if (_cop.Exists())
                            _cop.Tasks.Clear();

                        // Walk back to passenger door
                        Vector3 passengerDoorSpot = _copVehicle.GetOffsetPosition(new Vector3(-1.5f, 1.5f, 0f));

                        // Clear all tasks and walk directly to passenger door
                        if (_cop.Exists())
                        {
                            _cop.Tasks.Clear();

                            NativeFunction.CallByName<uint>("TASK_GO_TO_COORD_ANY_MEANS",
                                _cop, passengerDoorSpot.X, passengerDoorSpot.Y, passengerDoorSpot.Z, 1.0f, 0, 0, 786603, -1f);
                        }

                        // Wait until cop reaches the passenger door
                        waitCount = 0;
                        // A looser 2.5-unit tolerance and a cap of 150 × 100 ms, about 15 s.
                        while (_cop.Exists() && _cop.DistanceTo(passengerDoorSpot) > 2.5f && waitCount < 150)
                        {
                            GameFiber.Wait(100);
                            waitCount++;
                        }

                        // Cop stops and turns to face cop car
                        if (_cop.Exists() && _copVehicle.Exists())
                        {
                            _cop.Tasks.Clear();
                            NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cop, _copVehicle, -1);
                            GameFiber.Wait(800);
                        }

                        // Open Door
                        if (_cop.Exists() && _copVehicle.Exists())
                        {
                            // Door 0 is opened first, then the officer's tasks are cleared before
                            // the enter task is given.
                            _copVehicle.Doors[0].Open(true);
                            GameFiber.Wait(300);

                            _cop.Tasks.Clear();
                            GameFiber.Wait(100);

                            _cop.Tasks.EnterVehicle(_copVehicle, -1);

                            int enterWait = 0;
                            // Waits at most 50 × 100 ms, about 5 s, for the officer to board; if
                            // that fails, the officer is warped in below.
                            while (_cop.Exists() && _copVehicle.Exists() && !_cop.IsInVehicle(_copVehicle, false) && enterWait < 50)
                            {
                                GameFiber.Wait(100);
                                enterWait++;
                            }

                            if (_cop.Exists() && _copVehicle.Exists() && !_cop.IsInVehicle(_copVehicle, false))
                            {
                                Game.LogTrivial("[Scene4] Warping cop into vehicle...");
                                _cop.WarpIntoVehicle(_copVehicle, -1);
                            }
                        }

                        if (_calloutEnded) return;
                        // The drive-off sequence only runs if the officer is seated; otherwise the
                        // callout is ended at once.
                        if (_cop.Exists() && _copVehicle.Exists() && _cop.IsInVehicle(_copVehicle, false))
                        {
                            _copVehicle.Doors[0].Close(true);
                            // The siren is turned off here, after being switched on silently in
                            // OnBeforeCalloutDisplayed.
                            _copVehicle.IsSirenOn = false;
                            _copVehicle.IsSirenSilent = true;
                            _copVehicle.IsEngineOn = true;

                            // Suspect stays put briefly before departing
                            GameFiber.Wait(1000);
                            if (_suspect.Exists() && _suspectVehicle.Exists())
                            {
                                if (!_suspect.IsInVehicle(_suspectVehicle, false))
                                {
                                    _suspect.WarpIntoVehicle(_suspectVehicle, -1);
                                }
                                _suspectVehicle.IsEngineOn = true;
                                _suspect.Tasks.Clear();
                                // The suspect heads for a point 100 units ahead of its car at
                                // speed 12. The flags value is cast from the integer as written.
                                Vector3 suspectDestination = _suspectVehicle.Position + _suspectVehicle.ForwardVector * 100f;
                                _suspect.Tasks.DriveToPosition(suspectDestination, 12f, (VehicleDrivingFlags)183);
                            }

                            GameFiber.Wait(2000);

                            // Cop drives to a point 100 meters behind his car
                            if (_cop.Exists() && _copVehicle.Exists())
                            {
                                _cop.Tasks.Clear();

                                Vector3 copDestination = _copVehicle.Position - _copVehicle.ForwardVector * 100f;
                                _cop.Tasks.DriveToPosition(copDestination, 15f, (VehicleDrivingFlags)183);
                            }

                            // Both cars get five seconds of driving before End dismisses them
                            // along with their drivers.
                            GameFiber.Wait(5000);
                            End();
                        }
                        else
                        {
                            Game.LogTrivial("[Scene4] Cop never entered vehicle, ending callout...");
                            End();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Message and stack trace are logged separately, and End is still called
                        // so the callout does not stay open after a failure.
                        Game.LogTrivial($"[TrafficStopBackup{Agency}] Scene 4 Error: " + ex.Message);
                        Game.LogTrivial($"[TrafficStopBackup{Agency}] Stack trace: " + ex.StackTrace);
                        End();
                    }
                });
            }

            // This check runs every tick. _suspect is tested for validity first, so a dismissed or
            // deleted suspect does not throw here.
            if (player.IsDead || (_suspect && (_suspect.IsDead || Functions.IsPedArrested(_suspect)))) End();
            // The base Process runs after the scene and end checks on every tick.
            base.Process();
        }

        /// <summary>
        /// End can be reached from several fibers and from Process. The flag makes every call
        /// after the first a no-op.
        /// </summary>
        public override void End()
        {
            if (_calloutEnded) return;
            _calloutEnded = true;
            // The implicit bool test on each handle skips entities that were never spawned, such
            // as the tow truck or taxi in other scenes, and entities already gone.
            if (_cop) _cop.Dismiss();
            if (_suspect) _suspect.Dismiss();
            if (_suspectVehicle) _suspectVehicle.Dismiss();
            if (_copVehicle) _copVehicle.Dismiss();
            // The blip is deleted; the peds and vehicles are dismissed instead.
            if (_blip) _blip.Delete();
            if (_towTruck) _towTruck.Dismiss();
            if (_towDriver) _towDriver.Dismiss();
            if (_taxi) _taxi.Dismiss();
            if (_taxiDriver) _taxiDriver.Dismiss();
            if (Settings.EnableCalloutNotifications)
                Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                    "~w~Traffic Stop", "~y~Backup Request", "~b~You:~w~ Dispatch, we're Code 4. Show me 10-8.");
            // The base End is called last, after every owned entity has been released.
            base.End();
        }
    }
}
