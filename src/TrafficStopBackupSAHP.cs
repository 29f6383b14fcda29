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
        private static readonly string[] CopList = { "S_M_Y_HWAYCOP_01", "S_F_Y_HWAYCOP_01" };
        private static readonly string[] VCars = { "16CHARGER", "BALLER", "BALLER2", "BISON", "BISON2", "BJXL", "CAVALCADE", "CHEETAH", "COGCABRIO", "ASEA", "ADDER", "FELON", "FELON2", "ZENTORNO", "WARRENER", "RAPIDGT", "INTRUDER", "FELTZER2", "FQ2", "RANCHERXL", "REBEL", "SCHWARZER", "COQUETTE", "CARBONIZZARE", "EMPEROR", "SULTAN", "EXEMPLAR", "MASSACRO", "DOMINATOR", "ASTEROPE", "PRAIRIE", "NINEF", "WASHINGTON", "CHINO", "CASCO", "INFERNUS", "ZTYPE", "DILETTANTE", "VIRGO", "F620", "PRIMO", "SENTINEL", "WINDSOR", "DUKES", "GAUNTLET", "BUFFALO" };

        private static string[] CopCars;

        protected virtual string Agency => "SAHP";
        protected virtual string[] OfficerModels => CopList;

        private static string[] LoadCopCars(string agency)
        {
            string iniPath = "plugins/LSPDFR/briralor Standard Callouts.ini";

            // A missing file is checked before InitializationFile is built. Without this check,
            // Create() below would make an empty file at this path.
            if (!System.IO.File.Exists(iniPath))
            {
                Game.LogTrivial($"[TrafficStopBackup{agency}] INI not found, using POLICE fallback.");
                return new string[] { "POLICE" };
            }

            InitializationFile ini = new InitializationFile(iniPath);
            ini.Create();
            string vehiclesRaw = ini.ReadString(agency, "Vehicles", "POLICE");
            // Splits a comma list, trims each name and drops empty entries. " POLICE, ,SHERIFF"
            // gives { "POLICE", "SHERIFF" }. A null read is treated as an empty string.
            string[] vehicles = (vehiclesRaw ?? string.Empty).Split(',')
                              .Select(v => v.Trim())
                              .Where(v => !string.IsNullOrEmpty(v))
                              .ToArray();
            // An all-blank list still yields one usable model, so the Rnd.Next(CopCars.Length)
            // call below always has at least one choice.
            return vehicles.Length > 0 ? vehicles : new string[] { "POLICE" };
        }

        private static readonly Random Rnd = new Random();
        private Ped _cop, _v;
        private Vehicle _vCop, _vV;
        private Blip _blip;
        private Vector3 _spawnPoint;
        private LHandle _pursuit;
        private bool _pursuitCreated, _scene1, _scene2, _scene3, _scene4, _notificationDisplayed, _calloutEnded;
        private Vehicle _towTruck, _taxi;
        private Ped _towDriver, _taxiDriver;

        public override bool OnBeforeCalloutDisplayed()
        {
            // The INI is read again on every offer, so edits to the vehicle list apply to the next
            // callout. CopCars is never empty, because LoadCopCars falls back to "POLICE".
            CopCars = LoadCopCars(Agency);

            var location = LocationChooser.GetClosestTrafficStopLocation(Agency, 2000f);
            _spawnPoint = location.Item1;
            float heading = location.Item2;

            _vCop = new Vehicle(CopCars[Rnd.Next(CopCars.Length)], _spawnPoint, heading);
            // The stopped car spawns 10 units ahead along the cop car's forward axis, with the
            // same heading, so the cop car sits behind it.
            _vV = new Vehicle(VCars[Rnd.Next(VCars.Length)],
       _vCop.GetOffsetPosition(new Vector3(0f, 10f, 0f)), _vCop.Heading);
            // Lights on with the siren muted marks a stopped patrol car without a constant siren.
            _vCop.IsSirenOn = true;
            _vCop.IsSirenSilent = true;

            // Rnd.Next(1, 5) has an exclusive upper bound, so scene is 1 to 4 and exactly one of
            // the four flags below is set.
            int scene = Rnd.Next(1, 5);
            _scene1 = scene == 1;
            _scene2 = scene == 2;
            _scene3 = scene == 3;
            _scene4 = scene == 4;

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

            _cop = new Ped(OfficerModels[Rnd.Next(OfficerModels.Length)], _spawnPoint, 0f) { IsPersistent = true, BlockPermanentEvents = true };
            _cop.Inventory.GiveNewWeapon("WEAPON_PISTOL", 500, true);
            _cop.WarpIntoVehicle(_vCop, -1);

            _v = new Ped(_spawnPoint) { IsPersistent = true, BlockPermanentEvents = true };
            _v.WarpIntoVehicle(_vV, -1);

            _blip = new Blip(_vCop) { Color = Color.Green };
            _blip.EnableRoute(Color.Green);

            return base.OnCalloutAccepted();
        }

        public override void Process()
        {
            var player = Game.LocalPlayer.Character;
            // _notificationDisplayed is set before the fiber starts, so later Process ticks do not
            // start the scene again. Scenes 2 and 4 use the same flag, and scene 3 uses
            // _pursuitCreated.
            if (_scene1 && !_notificationDisplayed && _cop.DistanceTo(player) < 35f)
            {
                _notificationDisplayed = true;
                GameFiber.StartNew(() =>
                {
                    try
                    {
                        // Stop the Ford FIRST
                        if (_vV.Exists())
                        {
                            _vV.IsEngineOn = false;
                            // Zeroing forward speed and stepping back half a unit keeps the car
                            // from rolling into the tow truck that spawns in front of it.
                            NativeFunction.CallByName<uint>("SET_VEHICLE_FORWARD_SPEED", _vV, 0.0f);
                            _vV.Position = _vV.Position - _vV.ForwardVector * 0.5f;
                        }

                        // Cop exits and stands beside the Ford (to its right)
                        if (_cop.Exists() && _cop.IsInAnyVehicle(false)) _cop.Tasks.LeaveVehicle(_vCop, LeaveVehicleFlags.LeaveDoorOpen);
                        if (_v.Exists() && _v.IsInAnyVehicle(false)) _v.Tasks.LeaveVehicle(_vV, LeaveVehicleFlags.LeaveDoorOpen);

                        // This gives the exit tasks time to start before both peds are teleported.
                        // The teleport moves them even if the exit animation has not finished.
                        GameFiber.Wait(500);

                        Vector3 sideSpot = _vV.GetOffsetPositionRight(1.5f);
                        // The two peds are placed 0.4 units apart along world X, not the car's
                        // axis, so they do not spawn inside each other.
                        _cop.Position = sideSpot + new Vector3(0.2f, 0f, 0f);
                        _v.Position = sideSpot + new Vector3(-0.2f, 0f, 0f);

                        // Both face each other 180°
                        NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cop, _v, -1);
                        NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _v, _cop, -1);

                        // Idle + point gestures, looping
                        _cop.Tasks.PlayAnimation("amb@world_human_cop_idles@male@idle_a", "idle_b", 1f, AnimationFlags.Loop);
                        _v.Tasks.PlayAnimation("gestures@m@standing@casual", "gesture_point", 1f, AnimationFlags.Loop);

                        GameFiber.Wait(1000);
                        Game.DisplaySubtitle("~b~Officer:~w~ We are towing this car and I am calling a Taxi for the driver...", 5000);

                        // Tow truck spawns in front of Ford
                        Vector3 behind = _vV.GetOffsetPositionFront(8f);
                        _towTruck = new Vehicle("TOWTRUCK2", behind, _vV.Heading)
                        {
                            IsPersistent = true,
                            IsEngineOn = true,
                            IsSirenOn = true
                        };

                        GameFiber.Wait(500);

                        // Driver slightly in air, spawns onground
                        Vector3 driverSpawn = _towTruck.Position + new Vector3(0f, 0f, 1f);
                        _towDriver = new Ped("S_M_M_AutoShop_01", driverSpawn, _towTruck.Heading)
                        {
                            IsPersistent = true,
                            BlockPermanentEvents = true
                        };

                        GameFiber.Wait(500);
                        _towDriver.WarpIntoVehicle(_towTruck, -1);

                        GameFiber.Wait(1000);

                        // Attach the Ford to the tow truck
                        if (_towTruck.Exists() && _vV.Exists())
                        {
                            NativeFunction.CallByName<uint>("SET_VEHICLE_TOW_TRUCK_VEHICLE", _towTruck, _vV);
                        }

                        // The tow driver cruises with no destination. Both the tow truck and the
                        // tow driver are only dismissed in End.
                        _towDriver.Tasks.CruiseWithVehicle(15f, VehicleDrivingFlags.Emergency);

                        // Taxi spawns near the driver
                        Vector3 taxiSpawn = _v.Position.Around(10f);
                        // Like the tow truck, the taxi and its driver are dismissed in End.
                        _taxi = new Vehicle("TAXI", taxiSpawn, _v.Heading);
                        _taxiDriver = new Ped("S_M_Y_CabDriver_01", taxiSpawn, _v.Heading)
                        {
                            IsPersistent = true
                        };
                        _taxiDriver.WarpIntoVehicle(_taxi, -1);

                        GameFiber.Wait(500);

                        // Suspect into Taxi BEFORE it departs
                        if (_v.Exists() && _taxi.Exists())
                        {
                            _v.Tasks.Clear();
                            // The suspect rides in the passenger seat and the cab driver drives.
                            _v.WarpIntoVehicle(_taxi, 0);
                            _taxiDriver.Tasks.CruiseWithVehicle(20f, VehicleDrivingFlags.None);
                        }

                        // Track ONLY suspect — leave tow truck/driver/cop alone
                        GameFiber.StartNew(() =>
                        {
                            // This watcher fiber ends the callout once the suspect is more than
                            // 100 units from the player. The loop also stops once the callout has
                            // ended or _v becomes invalid.
                            while (!_calloutEnded && _v && _v.Exists())
                            {
                                if (_v.DistanceTo(Game.LocalPlayer.Character.Position) > 100f)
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

            // This scene needs the player on foot. If the player stays in a vehicle, the handover
            // never triggers, and the callout only ends by death or arrest of the suspect or by
            // the player.
            if (_scene2 && !_notificationDisplayed && _cop.DistanceTo(player) < 25f && player.IsOnFoot)
            {
                _notificationDisplayed = true;
                GameFiber.StartNew(() =>
                {
                    // Cop exits his car
                    _cop.Tasks.LeaveVehicle(_vCop, LeaveVehicleFlags.LeaveDoorOpen);
                    GameFiber.Wait(600);

                    if (Settings.EnableCalloutNotifications)
                        Game.DisplayNotification("You are now in control on the traffic stop");
                    GameFiber.Wait(600);

                    // Show vehicle details on-screen
                    Functions.DisplayVehicleRecord(_vV, true);
                });
            }

            // In this scene the driver flees as soon as the player is within 25 units. The pursuit
            // handle is created inside the fiber, so _pursuit is unset for a short time after
            // _pursuitCreated is true.
            if (_scene3 && !_pursuitCreated && _cop.DistanceTo(player) < 25f)
            {
                _pursuitCreated = true;
                GameFiber.StartNew(() =>
                {
                    _v.Tasks.CruiseWithVehicle(40f, VehicleDrivingFlags.Emergency);

                    _pursuit = Functions.CreatePursuit();
                    Functions.AddPedToPursuit(_pursuit, _v);
                    Functions.SetPursuitIsActiveForPlayer(_pursuit, true);
                });
            }

            if (_scene4 && !_notificationDisplayed && _cop.DistanceTo(player) < 25f)
            {
                _notificationDisplayed = true;
                GameFiber.StartNew(() =>
                {
                    try
                    {
                        // First, ensure cop is out of the vehicle
                        if (_cop.Exists() && _cop.IsInAnyVehicle(false))
                        {
                            _cop.Tasks.LeaveVehicle(_vCop, LeaveVehicleFlags.LeaveDoorOpen);
                            // The extra wait gives the exit animation time to finish before the
                            // walk task is issued. Otherwise Tasks.Clear would cut off the exit.
                            GameFiber.Wait(1500); // Longer wait for leave animation
                        }

                        GameFiber.Wait(500);

                        // Walk around to driver's side window (left side)
                        Vector3 driverWindowSpot = _vV.GetOffsetPosition(new Vector3(-1f, 0f, 0f));

                        _cop.Tasks.Clear();
                        NativeFunction.CallByName<uint>("TASK_GO_TO_COORD_ANY_MEANS",
                            _cop, driverWindowSpot.X, driverWindowSpot.Y, driverWindowSpot.Z, 1.0f, 0, 0, 786603, -1f);

                        // Wait until cop is close to the window
                        int waitCount = 0;
                        // Each loop is capped: 100 × 100 ms is at most 10 s here, 150 × 100 ms is
                        // at most 15 s further down, and 50 × 100 ms is at most 5 s for entering
                        // the vehicle. After a cap runs out, the scene carries on even if the
                        // target was not reached.
                        while (_cop.Exists() && _cop.DistanceTo(driverWindowSpot) > 1.5f && waitCount < 100)
                        {
                            GameFiber.Wait(100);
                            waitCount++;
                        }

                        // Stop walking, face Ford
                        if (_cop.Exists() && _vV.Exists())
                        {
                            NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cop, _vV, -1);
                            GameFiber.Wait(800);
                        }

                        // Notepad animation at window
                        if (_cop.Exists())
                        {
                            _cop.Tasks.PlayAnimation("amb@world_human_clipboard@male@idle_b", "idle_b", 1f, AnimationFlags.Loop);
                        }

                        // The clipboard idle runs for 10 s, then 3 s more while the subtitle
                        // shows, before the cop heads back.
                        GameFiber.Wait(10000);
                        Game.DisplaySubtitle("~b~Officer:~w~ I'm writing you a ticket...", 3000);
                        GameFiber.Wait(3000);
                        if (_calloutEnded) return;

                        // Stop the notepad animation
                        if (_cop.Exists())
                            _cop.Tasks.Clear();

                        // Walk back to passenger door
                        Vector3 passengerDoorSpot = _vCop.GetOffsetPosition(new Vector3(-1.5f, 1.5f, 0f));

                        // Clear all tasks and walk directly to passenger door
                        if (_cop.Exists())
                        {
                            _cop.Tasks.Clear();

                            NativeFunction.CallByName<uint>("TASK_GO_TO_COORD_ANY_MEANS",
                                _cop, passengerDoorSpot.X, passengerDoorSpot.Y, passengerDoorSpot.Z, 1.0f, 0, 0, 786603, -1f);
                        }

                        // Wait until cop reaches the passenger door
                        waitCount = 0;
                        while (_cop.Exists() && _cop.DistanceTo(passengerDoorSpot) > 2.5f && waitCount < 150)
                        {
                            GameFiber.Wait(100);
                            waitCount++;
                        }

                        // Cop stops and turns to face cop car
                        if (_cop.Exists() && _vCop.Exists())
                        {
                            _cop.Tasks.Clear();
                            NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cop, _vCop, -1);
                            GameFiber.Wait(800);
                        }

                        // Open Door
                        if (_cop.Exists() && _vCop.Exists())
                        {
                            // Door index 0 is opened before the enter task so the walk-in does not
                            // stall on a closed door.
                            _vCop.Doors[0].Open(true);
                            GameFiber.Wait(300);

                            _cop.Tasks.Clear();
                            GameFiber.Wait(100);

                            _cop.Tasks.EnterVehicle(_vCop, -1);

                            int enterWait = 0;
                            while (_cop.Exists() && _vCop.Exists() && !_cop.IsInVehicle(_vCop, false) && enterWait < 50)
                            {
                                GameFiber.Wait(100);
                                enterWait++;
                            }

                            // If the cop did not get in within the 5 s cap, he is warped into the
                            // driver seat so the departure below can still run.
                            if (_cop.Exists() && _vCop.Exists() && !_cop.IsInVehicle(_vCop, false))
                            {
                                Game.LogTrivial("[Scene4] Warping cop into vehicle...");
                                _cop.WarpIntoVehicle(_vCop, -1);
                            }
                        }

                        if (_calloutEnded) return;
                        if (_cop.Exists() && _vCop.Exists() && _cop.IsInVehicle(_vCop, false))
                        {
                            _vCop.Doors[0].Close(true);
                            _vCop.IsSirenOn = false;
                            _vCop.IsSirenSilent = true;
                            _vCop.IsEngineOn = true;

                            // Suspect stays put briefly before departing
                            GameFiber.Wait(1000);
                            if (_v.Exists() && _vV.Exists())
                            {
                                if (!_v.IsInVehicle(_vV, false))
                                {
                                    _v.WarpIntoVehicle(_vV, -1);
                                }
                                _vV.IsEngineOn = true;
                                _v.Tasks.Clear();
                                Vector3 suspectDestination = _vV.Position + _vV.ForwardVector * 100f;
                                // Each driver heads for a point 100 units from its own car's
                                // position at that moment. The suspect goes forward, and the cop
                                // goes backward by the reverse of his forward vector.
                                _v.Tasks.DriveToPosition(suspectDestination, 12f, (VehicleDrivingFlags)183);
                            }

                            GameFiber.Wait(2000);

                            // Cop drives to a point 100 meters behind his car
                            if (_cop.Exists() && _vCop.Exists())
                            {
                                _cop.Tasks.Clear();

                                Vector3 copDestination = _vCop.Position - _vCop.ForwardVector * 100f;
                                _cop.Tasks.DriveToPosition(copDestination, 15f, (VehicleDrivingFlags)183);
                            }

                            GameFiber.Wait(5000);
                            End();
                        }
                        else
                        {
                            // This is reached only if the cop or his car stopped existing, because
                            // the warp above otherwise puts him inside.
                            Game.LogTrivial("[Scene4] Cop never entered vehicle, ending callout...");
                            End();
                        }
                    }
                    catch (Exception ex)
                    {
                        Game.LogTrivial($"[TrafficStopBackup{Agency}] Scene 4 Error: " + ex.Message);
                        Game.LogTrivial($"[TrafficStopBackup{Agency}] Stack trace: " + ex.StackTrace);
                        End();
                    }
                });
            }

            // This check runs every tick. _v is tested for validity first, so a dismissed or
            // deleted suspect does not throw here.
            if (player.IsDead || (_v && (_v.IsDead || Functions.IsPedArrested(_v)))) End();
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
            if (_cop) _cop.Dismiss();
            if (_v) _v.Dismiss();
            if (_vV) _vV.Dismiss();
            if (_vCop) _vCop.Dismiss();
            // The blip is deleted, but the peds and vehicles are dismissed so the game can clean
            // them up normally instead of removing them on screen.
            if (_blip) _blip.Delete();
            if (_towTruck) _towTruck.Dismiss();
            if (_towDriver) _towDriver.Dismiss();
            if (_taxi) _taxi.Dismiss();
            if (_taxiDriver) _taxiDriver.Dismiss();
            if (Settings.EnableCalloutNotifications)
                Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                    "~w~Traffic Stop", "~y~Backup Request", "~b~You:~w~ Dispatch, we're Code 4. Show me 10-8.");
            base.End();
        }
    }
}
