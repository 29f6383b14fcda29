/*
 * xUnit tests that run each callout through a disposable TestHost against the stub LSPDFR and Rage
 * classes and check what it prints, its private fields read by name, and the pursuit and arrest
 * state kept in the stub Functions class. Each test offers or accepts a callout, moves or kills
 * the player or a suspect, calls Process, and then ends the callout, mostly checking afterwards
 * that its entities are no longer persistent and its blips are deleted. Work done on a GameFiber
 * runs on a background thread in the stub, so it is awaited with WaitFor rather than checked at
 * once. Pursuits and arrests sit in static collections of Functions, so they outlive each callout.
 */
using System;
using System.IO;
using System.Linq;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Xunit;

namespace _1803StandardCallouts.Tests
{
    public class CalloutTests
    {
        [Fact]
        public void ClownPursuitStartsNearTheScoutedCarAndEndsWhenTheDriverIsArrested()
        {
            using (var host = new TestHost())
            {
                // Only the offer stage has run here, so the car, crew, weapon and scanner checks
                // below describe the callout before it is accepted.
                var callout = (ClownPursuit)host.Offer(typeof(ClownPursuit));
                Vehicle car = TestHost.Field<Vehicle>(callout, "suspectVehicle");
                Ped driver = TestHost.Field<Ped>(callout, "suspectDriver");
                Assert.Equal("INFERNUS", car.Model);
                Assert.InRange(host.Player.DistanceTo(car), 285f, 2015f);
                Assert.True(driver.IsInVehicle(car, false) && TestHost.Field<Ped>(callout, "suspectPassenger").IsInVehicle(car, false));
                Assert.Contains("SET_VEHICLE_CUSTOM_PRIMARY_COLOUR(Vehicle INFERNUS, 128, 0, 128)", host.Output);
                Assert.Contains("WEAPON_SMG", host.Output);
                Assert.Contains("[Scanner] OFFICERS_REPORT", host.Output);

                Assert.True(callout.OnCalloutAccepted());
                Assert.Contains("[Blip] on Ped S_M_Y_Clown_01", host.Output);
                // One Process with the player still at the offered distance must not start the
                // pursuit.
                callout.Process();
                Assert.DoesNotContain("Pursuit created", host.Output);

                // Putting the player 99 m from the car is near enough for the next Process to
                // start the pursuit.
                host.Player.Position = car.Position + new Vector3(0f, 99f, 0f);
                callout.Process();
                // Both clowns join the pursuit, and both local and air backup are requested.
                Assert.Equal(2, Functions.GetPursuitPeds(TestHost.Field<LHandle>(callout, "pursuit")).Length);
                Assert.Contains("Pursuit AirUnit", host.Output);
                Assert.Contains("Pursuit LocalUnit", host.Output);
                Assert.Equal(2, host.Count("TASK_DRIVE_BY"));

                // Without an arrest the callout keeps running; the stub's IsPedArrested reads the
                // static set that ArrestPed fills, so the arrest is seen on the next Process,
                // which ends the callout.
                callout.Process();
                Assert.False(callout.HasEnded);
                Functions.ArrestPed(driver);
                callout.Process();
                Assert.True(callout.HasEnded);
                Assert.Contains("successfully resolved", host.Output);
                Assert.False(driver.IsPersistent || car.IsPersistent);
            }
        }

        [Fact]
        public void ClownPursuitDeclineDismissesTheClownsAndADeadDriverOrPlayerEndsIt()
        {
            using (var host = new TestHost())
            {
                var declined = (ClownPursuit)host.Offer(typeof(ClownPursuit));
                // Declining dismisses the driver, the passenger and the car, so none of them stays
                // persistent.
                declined.OnCalloutNotAccepted();
                Assert.False(TestHost.Field<Ped>(declined, "suspectDriver").IsPersistent);
                Assert.False(TestHost.Field<Ped>(declined, "suspectPassenger").IsPersistent);
                Assert.False(TestHost.Field<Vehicle>(declined, "suspectVehicle").IsPersistent);

                var shot = host.Accept<ClownPursuit>();
                host.ArriveAt(shot);
                // Health 0 makes IsDead true in the stub (Health <= 0), so the next Process ends
                // the callout and deletes the suspect blip.
                TestHost.Field<Ped>(shot, "suspectDriver").Health = 0;
                shot.Process();
                Assert.True(shot.HasEnded);
                Assert.False(TestHost.Field<Blip>(shot, "suspectBlip").Exists());

                var far = host.Accept<ClownPursuit>();
                // Back at the start with the player dead, Process ends the callout too, but
                // without printing the Clown pursuit ended line.
                host.Player.Position = TestHost.Start;
                host.Player.Health = 0;
                far.Process();
                Assert.True(far.HasEnded);
                Assert.DoesNotContain("Clown pursuit ended", host.Output);
            }
        }

        [Theory]
        [InlineData(typeof(TrafficStopBackupSAHP), "SAHP", "S_M_Y_HWAYCOP_01")]
        [InlineData(typeof(TrafficStopBackupSVPD), "SVPD", "S_M_Y_COP_01")]
        [InlineData(typeof(TrafficStopBackupBCSO), "BCSO", "S_M_Y_SHERIFF_01")]
        [InlineData(typeof(TrafficStopBackupBCRP), "BCRP", "S_M_Y_COP_01")]
        [InlineData(typeof(TrafficStopBackupLSPD), "LSPD", "S_M_Y_COP_01")]
        [InlineData(typeof(TrafficStopBackupLSIA), "LSIA", "S_M_Y_COP_01")]
        [InlineData(typeof(TrafficStopBackupLSSD), "LSSD", "S_M_Y_SHERIFF_01")]
        public void TrafficStopUsesTheAgencysSpotCarAndOfficerAndEndsOnArrest(Type type, string agency, string officer)
        {
            using (var host = new TestHost())
            {
                host.Load();
                host.Ini.Write(agency, "Vehicles", agency + "CAR, OTHER");
                // The pick is set on the SAHP type even when a subclass is offered, and the checks
                // below expect it to hold for every agency.
                host.Pick(typeof(TrafficStopBackupSAHP), 3);

                Callout callout = host.Offer(type);
                // Each agency's scene is its own closest traffic-stop location.
                Assert.Equal(LocationChooser.GetClosestTrafficStopLocation(agency).position, callout.CalloutPosition);
                // The expected patrol car is the first model in the list just written for this
                // agency.
                Assert.Equal(agency + "CAR", TestHost.Field<Vehicle>(callout, "_copVehicle").Model);
                Assert.True(callout.OnCalloutAccepted());
                Ped driver = TestHost.Field<Ped>(callout, "_suspect");
                Assert.Equal(officer, TestHost.Field<Ped>(callout, "_cop").Model);
                Assert.True(driver.IsInVehicle(TestHost.Field<Vehicle>(callout, "_suspectVehicle"), false));

                host.ArriveAt(callout);
                // The pursuit appears only some time after arrival rather than at once, so the
                // test polls for the field.
                Assert.True(TestHost.WaitFor(() => TestHost.Field<LHandle>(callout, "_pursuit") != null));
                Assert.Contains(driver, Functions.GetPursuitPeds(TestHost.Field<LHandle>(callout, "_pursuit")));
                Functions.ArrestPed(driver);
                callout.Process();
                Assert.True(callout.HasEnded);
                Assert.Contains("Code 4", host.Output);
                Assert.False(driver.IsPersistent || TestHost.Field<Blip>(callout, "_blip").Exists());
            }
        }

        [Fact]
        public void TrafficStopFallsBackToPoliceAndEndsWhenThePlayerDies()
        {
            using (var host = new TestHost())
            {
                host.Load();
                // Two blank entries around a comma leave no model to use, and the patrol car falls
                // back to POLICE, just as it does below once the file is deleted.
                host.Ini.Write("SAHP", "Vehicles", " , ");
                host.Pick(typeof(TrafficStopBackupSAHP), 2);
                Callout blank = host.Offer(typeof(TrafficStopBackupSAHP));
                Assert.Equal("POLICE", TestHost.Field<Vehicle>(blank, "_copVehicle").Model);

                File.Delete(host.IniPath);
                Callout missing = host.Offer(typeof(TrafficStopBackupSAHP));
                Assert.Equal("POLICE", TestHost.Field<Vehicle>(missing, "_copVehicle").Model);
                // The missing file is logged under the class name.
                Assert.Contains("[TrafficStopBackupSAHP] INI not found", host.Output);

                Assert.True(missing.OnCalloutAccepted());
                missing.Process();
                Assert.False(missing.HasEnded);
                host.Player.Health = 0;
                missing.Process();
                Assert.True(missing.HasEnded);
            }
        }

        [Fact]
        public void TrafficStopScenesHandOverTowAndTaxiAndTicketPlayOut()
        {
            using (var host = new TestHost())
            {
                // Pick value 2 gives the hand-over scene: a vehicle record is shown, control
                // passes to the player and the officer ends up on foot.
                host.Pick(typeof(TrafficStopBackupSAHP), 2);
                var handOver = host.Accept<TrafficStopBackupSAHP>();
                host.ArriveAt(handOver);
                Assert.True(TestHost.WaitFor(() => host.Output.Contains("Vehicle record: Vehicle ")));
                Assert.Contains("You are now in control", host.Output);
                Assert.True(TestHost.Field<Ped>(handOver, "_cop").IsOnFoot);
                handOver.End();

                // Pick value 1 gives the tow scene, in which the driver leaves in a taxi; it ends
                // once the player is 150 m east of the driver.
                host.Pick(typeof(TrafficStopBackupSAHP), 1);
                var tow = host.Accept<TrafficStopBackupSAHP>();
                host.ArriveAt(tow);
                Assert.True(TestHost.WaitFor(() => host.Output.Contains("warped into Vehicle TAXI")));
                Ped driver = TestHost.Field<Ped>(tow, "_suspect");
                Assert.Contains("SET_VEHICLE_TOW_TRUCK_VEHICLE", host.Output);
                Assert.False(tow.HasEnded);
                host.Player.Position = driver.Position + new Vector3(150f, 0f, 0f);
                Assert.True(TestHost.WaitFor(() => tow.HasEnded));
                Assert.False(TestHost.Field<Vehicle>(tow, "_towTruck").IsPersistent);
                Assert.Contains("Vehicle TAXI dismissed", host.Output);

                // The player goes back to the start before the next offer, since the stub's
                // minimum distance check can refuse an offer made from near the scene.
                host.Player.Position = TestHost.Start;
                host.Pick(typeof(TrafficStopBackupSAHP), 4);
                var ticket = host.Accept<TrafficStopBackupSAHP>();
                host.ArriveAt(ticket);
                // The ticket scene runs to its own end, so it gets the larger limit of 60.
                Assert.True(TestHost.WaitFor(() => ticket.HasEnded, 60));
                Assert.Contains("I'm writing you a ticket", host.Output);
                Assert.True(TestHost.Field<Ped>(ticket, "_cop").IsInVehicle(TestHost.Field<Vehicle>(ticket, "_copVehicle"), false));
                // The flags print as 183 because that value holds the 1 and 128 bits, which the
                // stub's Flags enum does not name, so .NET shows the number; two drive or cruise
                // lines at speed 12 or 15 are expected in all.
                Assert.Equal(2, host.Count("at 12 (183)") + host.Count("at 15 (183)"));
            }
        }

        [Fact]
        public void PedestrianStruckLeavesTheVictimInTheRoadAndCallsEmsNearTheScene()
        {
            using (var host = new TestHost())
            {
                // Pick value 2 leaves the victim alone, with no striking vehicle spawned.
                host.Pick(typeof(PedestrianStruck), 2);
                var callout = host.Accept<PedestrianStruck>();
                Ped victim = TestHost.Field<Ped>(callout, "_victim");
                Assert.True(victim.IsInvincible);
                Assert.Equal(25, victim.Health);
                Assert.InRange(victim.DistanceTo(callout.CalloutPosition), 1.4f, 1.6f);
                Assert.Contains("Victim alone", host.Output);
                Assert.Null(TestHost.Field<Vehicle>(callout, "_strikingVehicle"));

                // EMS is called only after arrival, and only once even though ArriveAt is given 2.
                callout.Process();
                Assert.DoesNotContain("EMS is en route", host.Output);
                host.ArriveAt(callout, 2);
                Assert.Equal(1, host.Count("EMS is en route"));

                // A second End prints no second cleared line.
                callout.End();
                callout.End();
                Assert.Equal(1, host.Count("Pedestrian strike call cleared"));
                Assert.False(victim.IsPersistent || TestHost.Field<Blip>(callout, "_victimBlip").Exists());
            }
        }

        [Fact]
        public void PedestrianStruckDriverOnSceneOrHitAndRunWithWitnessAndPursuit()
        {
            using (var host = new TestHost())
            {
                // Pick value 1 keeps the driver on scene, with a damaged car whose engine is off
                // and no pursuit.
                host.Pick(typeof(PedestrianStruck), 1);
                var onScene = host.Accept<PedestrianStruck>();
                Vehicle car = TestHost.Field<Vehicle>(onScene, "_strikingVehicle");
                Assert.Equal(600, car.Health);
                Assert.False(car.IsEngineOn);
                Assert.True(TestHost.WaitFor(() => host.Output.Contains("Driver: ~b~Officer, I didn't see them!")));
                Assert.Null(TestHost.Field<LHandle>(onScene, "_pursuit"));
                onScene.End();
                Assert.False(car.IsPersistent || TestHost.Field<Ped>(onScene, "_driver").IsPersistent);

                // Pick value 3 is a hit and run: the driver is already in a pursuit when the
                // callout is accepted, before any arrival.
                host.Pick(typeof(PedestrianStruck), 3);
                var fled = host.Accept<PedestrianStruck>();
                Ped driver = TestHost.Field<Ped>(fled, "_driver");
                Assert.Contains(driver, Functions.GetPursuitPeds(TestHost.Field<LHandle>(fled, "_pursuit")));
                Assert.Contains("Witness provided license plate", host.Output);
                host.ArriveAt(fled);
                Assert.True(TestHost.WaitFor(() => host.Output.Contains("Witness: ~b~Officer!")));
                fled.End();
                // The pursued driver and car are left to the pursuit; the witness goes.
                Assert.True(driver.IsPersistent && TestHost.Field<Vehicle>(fled, "_strikingVehicle").IsPersistent);
                Assert.False(TestHost.Field<Ped>(fled, "_witness").IsPersistent);
                Assert.False(TestHost.Field<Blip>(fled, "_vehicleBlip").Exists());
            }
        }

        [Fact]
        public void LargeAnimalStruckSetsUpCarDriverAndAnimalAndCleansUpAllThree()
        {
            using (var host = new TestHost())
            {
                var callout = host.Accept<LargeAnimalStruck>();
                // Single holds because the animal is made with new Ped rather than through the
                // base class, so the lists hold only the car and the driver.
                Vehicle car = TestHost.Field<System.Collections.Generic.List<Vehicle>>(callout, "_vehicles").Single();
                Ped driver = TestHost.Field<System.Collections.Generic.List<Ped>>(callout, "_peds").Single();
                Ped animal = TestHost.Field<Ped>(callout, "_animal");
                // 600 health and 400 engine health are set in LargeAnimalStruck.SetupIncident;
                // IsEngineOn is not set there, so false comes from the stub's default.
                Assert.Equal(600, car.Health);
                Assert.Equal(400f, car.EngineHealth);
                Assert.False(car.IsEngineOn);
                // The driver spawns at Offset(2.5f, 0f), inside the 5 m bound.
                Assert.True(driver.IsInvincible && driver.DistanceTo(car) < 5f);
                Assert.Equal("A_C_Deer", animal.Model);
                // The deer is made with Health 0, and IsDead is Health <= 0 in the stub.
                Assert.True(animal.IsDead);
                // Three of the four blips come from the AddEntityBlip calls for the car, the
                // driver and the animal.
                Assert.Equal(4, host.Count("[Blip]"));
                Assert.Contains("[Help]", host.Output);

                host.ArriveAt(callout, 3);
                // The line appears once although ArriveAt is given 3, because OnIncidentProcess
                // sets _arrivalHandled the first time the player is within 20 m.
                Assert.Equal(1, host.Count("Driver: ~b~It came out of nowhere"));

                callout.End();
                Assert.False(car.IsPersistent || driver.IsPersistent || animal.IsPersistent);
                // LargeAnimalStruck.End dismisses the animal, which prints dismissed rather than
                // deleted, so that line is not part of this count.
                Assert.Equal(4, host.Count("deleted"));
                Assert.Contains("Large Animal Struck call cleared", host.Output);
            }
        }

        [Fact]
        public void SuspiciousVehicleDriverOnThePhoneTalksAfterFiveSecondsNearIt()
        {
            using (var host = new TestHost())
            {
                host.Pick(typeof(SuspiciousVehicle), 2);
                var callout = host.Accept<SuspiciousVehicle>();
                Assert.True(TestHost.Field<Ped>(callout, "_driver").IsInVehicle(TestHost.Field<Vehicle>(callout, "_suspiciousVehicle"), false));
                // A count of 40 given to ArriveAt is not enough for the driver to finish the call;
                // 20 more are, and the line is printed only once.
                host.ArriveAt(callout, 40);
                Assert.DoesNotContain("finishes call", host.Output);
                host.ArriveAt(callout, 20);
                Assert.Equal(1, host.Count("finishes call"));
                // The driver's explanation follows on its own, so the test waits for it.
                Assert.True(TestHost.WaitFor(() => host.Output.Contains("Had to take an important call")));
                callout.End();
                callout.End();
                Assert.Equal(1, host.Count("Suspicious vehicle call cleared"));
            }
        }

        [Fact]
        public void SuspiciousVehicleAbandonedUnresponsiveOrFleeing()
        {
            using (var host = new TestHost())
            {
                host.Pick(typeof(SuspiciousVehicle), 1);
                var abandoned = host.Accept<SuspiciousVehicle>();
                // Pick value 1 spawns no driver, so the field stays null.
                Assert.Null(TestHost.Field<Ped>(abandoned, "_driver"));
                Assert.Contains("appears abandoned", host.Output);
                abandoned.End();
                Assert.False(TestHost.Field<Vehicle>(abandoned, "_suspiciousVehicle").IsPersistent);

                host.Pick(typeof(SuspiciousVehicle), 3);
                var unresponsive = host.Accept<SuspiciousVehicle>();
                host.ArriveAt(unresponsive);
                Assert.Contains("Requesting EMS", host.Output);
                // Pick value 3 finds the driver at 20 health and asks for EMS.
                Assert.Equal(20, TestHost.Field<Ped>(unresponsive, "_driver").Health);
                unresponsive.End();

                host.Pick(typeof(SuspiciousVehicle), 4);
                var nervous = host.Accept<SuspiciousVehicle>();
                // Pick value 4 starts no pursuit before arrival; arriving puts the driver into one
                // and starts the car's engine.
                Assert.Null(TestHost.Field<LHandle>(nervous, "_pursuit"));
                host.ArriveAt(nervous);
                Ped driver = TestHost.Field<Ped>(nervous, "_driver");
                Assert.Contains(driver, Functions.GetPursuitPeds(TestHost.Field<LHandle>(nervous, "_pursuit")));
                Assert.True(TestHost.Field<Vehicle>(nervous, "_suspiciousVehicle").IsEngineOn);
                nervous.End();
                Assert.True(driver.IsPersistent);
                // GetActivePursuit returns the last pursuit still running, so a different result
                // means End stopped this pursuit, even though the driver stays persistent.
                Assert.NotSame(TestHost.Field<LHandle>(nervous, "_pursuit"), Functions.GetActivePursuit());
            }
        }

        [Theory]
        [InlineData(typeof(WelfareCheck), "Subject: ~b~I'm okay")]
        [InlineData(typeof(SuspiciousPerson), "Subject: ~b~I'm not doing anything wrong")]
        [InlineData(typeof(RecklessDriver), null)]
        [InlineData(typeof(BurglaryAlarm), "Caller: ~b~I heard glass break")]
        [InlineData(typeof(Shoplifting), "Employee: ~b~They put merchandise")]
        public void CommonIncidentSpawnsItsSceneSpeaksOnArrivalAndClearsOnce(Type type, string arrivalLine)
        {
            using (var host = new TestHost())
            {
                Callout callout = host.Offer(type);
                Assert.InRange(host.Player.DistanceTo(callout.CalloutPosition), 200f, 2500f);
                Assert.True(callout.OnCalloutAccepted());
                var peds = TestHost.Field<System.Collections.Generic.List<Ped>>(callout, "_peds");
                Assert.NotEmpty(peds);
                Assert.Equal(1 + TestHost.Field<System.Collections.Generic.List<Blip>>(callout, "_blips").Count, host.Count("[Blip]"));

                host.ArriveAt(callout, 2);
                if (arrivalLine != null)
                    Assert.Equal(1, host.Count(arrivalLine));
                else
                    Assert.Contains(peds.Single(), Functions.GetPursuitPeds(TestHost.Field<LHandle>(callout, "Pursuit")));

                callout.End();
                callout.End();
                Assert.Equal(1, host.Count("call cleared"));
                Assert.All(peds, ped => Assert.False(ped.IsPersistent));
                Assert.False(TestHost.Field<Blip>(callout, "SceneBlip").Exists());
            }
        }
    }
}
