using System.Drawing;
using Rage;
using LSPD_First_Response.Mod.Callouts;

namespace _1803StandardCallouts
{
    [CalloutInfo("Large Animal Struck", CalloutProbability.Medium)]
    public class LargeAnimalStruck : CommonIncidentCallout
    {
        private bool _arrivalHandled;
        private Ped _animal;
        protected override string Message { get { return "Large Animal Struck"; } }
        protected override string Advisory { get { return "A vehicle has struck a large animal on the roadway. Respond and secure the scene."; } }
        protected override string SceneName { get { return "Large Animal Struck"; } }
        protected override Color RouteColor { get { return Color.Orange; } }

        protected override void SetupIncident()
        {
            // The car sits on the scene point with its engine off, damaged like the car in
            // PedestrianStruck; the driver stands beside it and the animal lies in the lane ahead.
            Vehicle car = SpawnVehicle(SpawnPoint, SpawnHeading);
            if (car.Exists())
            {
                car.Health = 600;
                car.EngineHealth = 400f;
            }
            Ped driver = SpawnPed(Offset(2.5f, 0f), SpawnHeading + 180f);
            // The base does not track the animal, so End dismisses it.
            _animal = new Ped("A_C_Deer", Offset(0f, 8f), SpawnHeading + 90f) { IsPersistent = true, Health = 0 };
            AddEntityBlip(car, Color.Orange, "Damaged Vehicle");
            AddEntityBlip(driver, Color.LightBlue, "Driver");
            AddEntityBlip(_animal, Color.Brown, "Struck Animal");
            Game.DisplayHelp("Check on the driver, secure the damaged vehicle and clear the animal from the roadway.");
        }

        protected override void OnIncidentProcess(Ped player)
        {
            if (!_arrivalHandled && player.Position.DistanceTo(SpawnPoint) < 20f)
            {
                _arrivalHandled = true;
                Game.DisplaySubtitle("Driver: ~b~It came out of nowhere, officer! I couldn't stop in time.");
            }
        }

        public override void End()
        {
            if (_animal != null && _animal.Exists()) _animal.Dismiss();
            base.End();
        }
    }
}
