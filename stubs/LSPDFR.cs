// Stand-in for LSPDFR's API (namespaces LSPD_First_Response, .Mod.API and .Mod.Callouts). The
// police mod is not rebuilt here: this file holds only the members that the plug-in and the example
// host call. Pursuits keep their peds and whether they run; the rest prints what it was given.
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;

namespace LSPD_First_Response
{
    public enum EBackupResponseType
    {
        Pursuit,
    }

    public enum EBackupUnitType
    {
        LocalUnit,
        AirUnit,
    }
}

namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();

        public abstract void Finally();
    }

    public class LHandle
    {
        internal readonly List<Ped> Peds = new List<Ped>();
        internal bool IsRunning = true;
    }

    public static class Functions
    {
        private static readonly List<LHandle> Pursuits = new List<LHandle>();
        private static readonly HashSet<Ped> ArrestedPeds = new HashSet<Ped>();

        public delegate void OnDutyStateChangedEventHandler(bool onDuty);

        public static event OnDutyStateChangedEventHandler OnOnDutyStateChanged;

        /// <summary>The callout types in the order they were registered; the host offers them from here.</summary>
        public static List<Type> RegisteredCallouts { get; } = new List<Type>();

        /// <summary>Called by the host part when the player goes on or off duty.</summary>
        public static void SetPlayerOnDuty(bool onDuty)
        {
            Game.Print("LSPDFR", onDuty ? "Player went on duty" : "Player went off duty");
            OnOnDutyStateChanged?.Invoke(onDuty);
        }

        public static void RegisterCallout(Type calloutType)
        {
            RegisteredCallouts.Add(calloutType);
            Game.Print("LSPDFR", $"Registered callout {calloutType.Name}");
        }

        public static LHandle CreatePursuit()
        {
            var pursuit = new LHandle();
            lock (Pursuits) Pursuits.Add(pursuit);
            Game.Print("LSPDFR", "Pursuit created");
            return pursuit;
        }

        public static void AddPedToPursuit(LHandle pursuit, Ped ped)
        {
            lock (Pursuits) pursuit.Peds.Add(ped);
            Game.Print("LSPDFR", $"{ped} added to pursuit");
        }

        public static void SetPursuitIsActiveForPlayer(LHandle pursuit, bool isActive)
        {
            Game.Print("LSPDFR", $"Pursuit active for player: {isActive}");
        }

        public static void ForceEndPursuit(LHandle pursuit)
        {
            pursuit.IsRunning = false;
            Game.Print("LSPDFR", "Pursuit ended");
        }

        /// <summary>Called by the host part: the last pursuit that still runs, or null.</summary>
        public static LHandle GetActivePursuit()
        {
            lock (Pursuits) return Pursuits.LastOrDefault(p => p.IsRunning);
        }

        /// <summary>Called by the host part.</summary>
        public static Ped[] GetPursuitPeds(LHandle pursuit)
        {
            lock (Pursuits) return pursuit.Peds.ToArray();
        }

        /// <summary>Called by the host part when the player arrests a ped.</summary>
        public static void ArrestPed(Ped ped)
        {
            lock (ArrestedPeds) ArrestedPeds.Add(ped);
            Game.Print("LSPDFR", $"{ped} arrested");
        }

        public static bool IsPedArrested(Ped ped)
        {
            lock (ArrestedPeds) return ArrestedPeds.Contains(ped);
        }

        public static void RequestBackup(Vector3 position, EBackupResponseType responseType, EBackupUnitType unitType)
        {
            Game.Print("LSPDFR", $"Backup requested: {responseType} {unitType} to {position}");
        }

        public static void PlayScannerAudioUsingPosition(string sound, Vector3 position)
        {
            Game.Print("Scanner", $"{sound} at {position}");
        }

        public static void DisplayVehicleRecord(Vehicle vehicle, bool showPlate)
        {
            Game.Print("LSPDFR", $"Vehicle record: {vehicle}");
        }
    }
}

namespace LSPD_First_Response.Mod.Callouts
{
    public enum CalloutProbability
    {
        Medium,
        High,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutInfoAttribute : Attribute
    {
        public CalloutInfoAttribute(string name, CalloutProbability probability)
        {
            Name = name;
            Probability = probability;
        }

        public string Name { get; }
        public CalloutProbability Probability { get; }
    }

    public abstract class Callout
    {
        private float _minimumDistance;
        private Vector3 _minimumDistancePosition;

        public Vector3 CalloutPosition { get; protected set; }
        public string CalloutMessage { get; protected set; }
        public string CalloutAdvisory { get; protected set; }

        /// <summary>Set by End; the host stops calling Process then.</summary>
        public bool HasEnded { get; private set; }

        protected void ShowCalloutAreaBlipBeforeAccepting(Vector3 position, float radius)
        {
            Game.Print("LSPDFR", $"Callout area {position}, radius {radius}");
        }

        protected void AddMinimumDistanceCheck(float minimumDistance, Vector3 position)
        {
            _minimumDistance = minimumDistance;
            _minimumDistancePosition = position;
        }

        /// <summary>False while the player is nearer than the minimum distance check allows.</summary>
        public virtual bool OnBeforeCalloutDisplayed()
        {
            return Game.LocalPlayer.Character.DistanceTo(_minimumDistancePosition) >= _minimumDistance;
        }

        public virtual bool OnCalloutAccepted() => true;

        public virtual void OnCalloutNotAccepted()
        {
        }

        public virtual void Process()
        {
        }

        public virtual void End()
        {
            HasEnded = true;
            Game.Print("LSPDFR", $"Callout {GetType().Name} ended");
        }
    }
}
