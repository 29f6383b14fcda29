// The example host: it does the part that LSPDFR inside GTA V does for the plug-in, through the
// stand-in in stubs/, so that each callout can be started and watched from a terminal.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using _1803StandardCallouts;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace Example
{
    /// <summary>
    /// Runs the chosen callouts one after another on the calling thread, all sharing the one player
    /// ped, which is reset to StartPosition before each callout.
    /// </summary>
    public static class Program
    {
        private static readonly Vector3 StartPosition = new Vector3(440f, -980f, 30f);
        private const float DrivingSpeed = 50f;
        private const int TickMilliseconds = 100;
        private static readonly TimeSpan ArrestAfter = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SceneTime = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Usage: Example [--decline] [CalloutName ...]. The current folder is the game folder.
        /// </summary>
        public static void Main(string[] args)
        {
            // If no names remain once the flags are removed, every registered callout runs;
            // otherwise names are matched to class names, ignoring case.
            bool decline = args.Contains("--decline");
            string[] names = args.Where(a => !a.StartsWith("--")).ToArray();
            Directory.CreateDirectory("plugins/LSPDFR");

            var plugin = new Main();
            plugin.Initialize();
            // RegisteredCallouts is read only after this call, which raises the stub's on-duty
            // event for any handler the plug-in attached in Initialize.
            Functions.SetPlayerOnDuty(true);

            // ToArray copies the list, so any callout registered while one is running does not
            // disturb the loop.
            foreach (Type type in Functions.RegisteredCallouts.ToArray())
            {
                if (names.Length == 0 || names.Contains(type.Name, StringComparer.OrdinalIgnoreCase))
                    Run(type, decline);
            }

            plugin.Finally();
        }

        private static void Run(Type type, bool decline)
        {
            Ped player = Game.LocalPlayer.Character;
            player.Position = StartPosition;
            Say($"=== {type.GetCustomAttribute<CalloutInfoAttribute>().Name} === player on foot at {StartPosition}");

            var callout = (Callout)Activator.CreateInstance(type);
            // In the stub this is false while the player is nearer the scene than the callout's
            // minimum distance, and the callout is then skipped.
            if (!callout.OnBeforeCalloutDisplayed())
            {
                Say("Callout not offered");
                return;
            }
            Say($"Offered: {callout.CalloutMessage} at {callout.CalloutPosition}");

            if (decline)
            {
                Say("Declined");
                callout.OnCalloutNotAccepted();
                return;
            }
            if (!callout.OnCalloutAccepted())
            {
                Say("Callout could not be accepted");
                return;
            }
            Say("Accepted");

            // Stays null until the player reaches the scene; the arrest delay and the scene time
            // both count from that moment.
            DateTime? arrived = null;
            while (!callout.HasEnded)
            {
                // Process sees the player where the previous tick left them, because the move
                // happens after it.
                callout.Process();
                Thread.Sleep(TickMilliseconds);

                // CalloutPosition is read on every tick, so a scene point that changes is
                // followed.
                Vector3 toScene = callout.CalloutPosition - player.Position;
                float distance = toScene.DistanceTo(Vector3.Zero);
                // Worked example: 50 × 100 / 1000 = 5 units per 0.1 s tick. At 12 units away the
                // player moves 5 along the line; once 5 or fewer remain, the player is set onto
                // CalloutPosition, which also keeps a zero distance out of the division.
                float step = DrivingSpeed * TickMilliseconds / 1000f;
                player.Position = distance <= step ? callout.CalloutPosition : player.Position + toScene * (step / distance);

                if (arrived == null)
                {
                    if (distance <= step)
                    {
                        arrived = DateTime.Now;
                        Say("Player arrived at the scene");
                    }
                    // No pursuit check or time check runs until the player arrives.
                    continue;
                }

                LHandle pursuit = Functions.GetActivePursuit();
                // GetActivePursuit returns the last pursuit still running, whichever callout made
                // it; once 5 s have passed on scene, all its peds are arrested and it is ended.
                if (pursuit != null && DateTime.Now - arrived > ArrestAfter)
                {
                    foreach (Ped ped in Functions.GetPursuitPeds(pursuit))
                        Functions.ArrestPed(ped);
                    Functions.ForceEndPursuit(pursuit);
                }

                // The HasEnded check stops End from running again when Process already ended the
                // callout earlier in this tick.
                if (!callout.HasEnded && DateTime.Now - arrived > SceneTime)
                {
                    Say("Time at the scene is up, ending the callout");
                    callout.End();
                }
            }
        }

        private static void Say(string text)
        {
            Console.WriteLine("[Host] " + text);
        }
    }
}
