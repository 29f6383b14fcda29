// Stand-in for RagePluginHook's API (namespaces Rage and Rage.Native). GTA V and its hook are not
// rebuilt here: this file holds only the members that the plug-in and the example host call, so
// that the plug-in can run and be watched from a terminal. Game output is printed as one line each.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using IniParser;
using IniParser.Model;

namespace Rage
{
    public static class Game
    {
        public static Player LocalPlayer { get; } = new Player();

        public static void LogTrivial(string text) => Print("Log", text);

        public static void DisplayNotification(string text) => Print("Notification", text);

        public static void DisplayNotification(string textureDictionary, string textureName, string title, string subtitle, string text)
        {
            Print("Notification", $"{title} | {subtitle} | {text}");
        }

        public static void DisplaySubtitle(string text) => Print("Subtitle", text);

        /// <summary>
        /// The duration is ignored and the text is printed once, whereas RagePluginHook shows the
        /// subtitle for that many milliseconds.
        /// </summary>
        public static void DisplaySubtitle(string text, int duration) => Print("Subtitle", text);

        public static void DisplayHelp(string text) => Print("Help", text);

        internal static void Print(string kind, string text)
        {
            Console.WriteLine($"[{kind}] {text}");
        }
    }

    public class Player
    {
        public Ped Character { get; } = new Ped("PLAYER", Vector3.Zero, 0f);
    }

    public struct Vector3
    {
        private static readonly Random Rnd = new Random();

        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float DistanceTo(Vector3 other)
        {
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>A point at the given distance from this one, in a random direction on the ground plane.</summary>
        public Vector3 Around(float distance)
        {
            double angle = Rnd.NextDouble() * 2 * Math.PI;
            return this + new Vector3((float)Math.Cos(angle) * distance, (float)Math.Sin(angle) * distance, 0f);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);

        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector3 v && v == this;

        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);

        public override string ToString() => $"({X:F1}, {Y:F1}, {Z:F1})";
    }

    public static class MathHelper
    {
        public static float ConvertDegreesToRadians(float degrees) => (float)(degrees * Math.PI / 180.0);
    }

    [Flags]
    public enum VehicleDrivingFlags
    {
        None = 0,
        YieldToCrossingPedestrians = 2,
        DriveAroundVehicles = 4,
        DriveAroundPeds = 16,
        DriveAroundObjects = 32,
        AllowWrongWay = 512,
        AllowMedianCrossing = 262144,
        Emergency = YieldToCrossingPedestrians | DriveAroundVehicles | DriveAroundPeds | DriveAroundObjects | AllowWrongWay | AllowMedianCrossing,
    }

    public enum LeaveVehicleFlags
    {
        LeaveDoorOpen = 256,
    }

    [Flags]
    public enum AnimationFlags
    {
        Loop = 1,
    }

    /// <summary>
    /// Headings are in degrees, counter-clockwise from +Y (90 faces west): forward is
    /// (-sin h, cos h, 0) and right is (cos h, sin h, 0).
    /// </summary>
    public abstract class Entity
    {
        private bool _exists = true;

        protected Entity(string model, Vector3 position, float heading)
        {
            Model = model;
            Position = position;
            Heading = heading;
        }

        public string Model { get; }
        public virtual Vector3 Position { get; set; }
        public float Heading { get; set; }
        public int Health { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsDead => Health <= 0;

        public Vector3 ForwardVector
        {
            get
            {
                double h = Heading * Math.PI / 180.0;
                return new Vector3(-(float)Math.Sin(h), (float)Math.Cos(h), 0f);
            }
        }

        private Vector3 RightVector
        {
            get
            {
                double h = Heading * Math.PI / 180.0;
                return new Vector3((float)Math.Cos(h), (float)Math.Sin(h), 0f);
            }
        }

        public bool Exists() => _exists;

        public void Delete()
        {
            _exists = false;
            Game.Print("World", $"{this} deleted");
        }

        public void Dismiss()
        {
            IsPersistent = false;
            Game.Print("World", $"{this} dismissed");
        }

        public Vector3 GetOffsetPosition(Vector3 offset) => Position + RightVector * offset.X + ForwardVector * offset.Y + new Vector3(0f, 0f, offset.Z);

        public Vector3 GetOffsetPositionRight(float distance) => Position + RightVector * distance;

        public Vector3 GetOffsetPositionFront(float distance) => Position + ForwardVector * distance;

        public float DistanceTo(Vector3 position) => Position.DistanceTo(position);

        public float DistanceTo(Entity entity) => Position.DistanceTo(entity.Position);

        public Blip AttachBlip() => new Blip(this);

        public static implicit operator bool(Entity entity) => entity != null && entity.Exists();

        public override string ToString() => $"{GetType().Name} {Model}";
    }

    public class Ped : Entity
    {
        private static readonly string[] AmbientModels = { "A_M_Y_Genstreet_01", "A_F_Y_Genhot_01", "A_M_M_Farmer_01" };
        private static readonly Random Rnd = new Random();

        public Ped(string model, Vector3 position, float heading) : base(model, position, heading)
        {
            Health = 200;
            Tasks = new PedTasks(this);
            Inventory = new PedInventory(this);
            if (model != "PLAYER") Game.Print("World", $"{this} spawned at {position}");
        }

        public Ped(Vector3 position) : this(AmbientModels[Rnd.Next(AmbientModels.Length)], position, 0f)
        {
        }

        public bool BlockPermanentEvents { get; set; }
        public int Accuracy { get; set; }
        public PedTasks Tasks { get; }
        public PedInventory Inventory { get; }
        internal Vehicle CurrentVehicle { get; set; }
        public bool IsOnFoot => CurrentVehicle == null;

        /// <summary>A seated ped is where its vehicle is.</summary>
        public override Vector3 Position
        {
            get { return CurrentVehicle != null ? CurrentVehicle.Position : base.Position; }
            set { base.Position = value; }
        }

        /// <summary>
        /// atGetIn is ignored: a ped counts only once CurrentVehicle is set, whereas in
        /// RagePluginHook true also counts a ped that is still getting in.
        /// </summary>
        public bool IsInAnyVehicle(bool atGetIn) => CurrentVehicle != null;

        public bool IsInVehicle(Vehicle vehicle, bool atGetIn) => CurrentVehicle == vehicle;

        public void WarpIntoVehicle(Vehicle vehicle, int seatIndex)
        {
            CurrentVehicle = vehicle;
            Game.Print("World", $"{this} warped into {vehicle}, seat {seatIndex}");
        }

        internal void LeaveCurrentVehicle()
        {
            if (CurrentVehicle == null) return;
            base.Position = CurrentVehicle.GetOffsetPositionRight(-2f);
            CurrentVehicle = null;
        }
    }

    public class PedInventory
    {
        private readonly Ped _owner;

        internal PedInventory(Ped owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Only prints, so the ped gets no weapon and nothing is stored, unlike RagePluginHook,
        /// which gives the weapon with that ammo.
        /// </summary>
        public void GiveNewWeapon(string weapon, short ammo, bool equipNow)
        {
            Game.Print("World", $"{_owner} armed with {weapon} ({ammo} rounds)");
        }
    }

    /// <summary>Tasks print what the ped was told; only leaving and entering a vehicle change the world.</summary>
    public class PedTasks
    {
        private readonly Ped _ped;

        internal PedTasks(Ped ped)
        {
            _ped = ped;
        }

        public void Clear() => Say("clear tasks");

        public void StandStill(int duration) => Say("stand still");

        public void DriveToPosition(Vector3 position, float speed, VehicleDrivingFlags flags) => Say($"drive to {position} at {speed} ({flags})");

        public void CruiseWithVehicle(Vehicle vehicle, float speed, VehicleDrivingFlags flags) => Say($"cruise with {vehicle} at {speed} ({flags})");

        public void CruiseWithVehicle(float speed, VehicleDrivingFlags flags) => Say($"cruise at {speed} ({flags})");

        public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags)
        {
            Say($"leave {vehicle}");
            // The ped is out at once, moved 2 m to the vehicle's left, whereas in the game leaving
            // is an animated task that takes time.
            _ped.LeaveCurrentVehicle();
        }

        public void EnterVehicle(Vehicle vehicle, int seatIndex)
        {
            Say($"enter {vehicle}, seat {seatIndex}");
            // The ped is seated at once with no walk to the door, whereas in the game the task
            // moves the ped there first.
            _ped.CurrentVehicle = vehicle;
        }

        public void PlayAnimation(string dictionary, string name, float blendIn, AnimationFlags flags) => Say($"play animation {dictionary}/{name}");

        private void Say(string what) => Game.Print("Task", $"{_ped}: {what}");
    }

    public class Vehicle : Entity
    {
        public Vehicle(string model, Vector3 position, float heading) : base(model, position, heading)
        {
            Health = 1000;
            EngineHealth = 1000f;
            Doors = new[] { new VehicleDoor(), new VehicleDoor(), new VehicleDoor(), new VehicleDoor() };
            Game.Print("World", $"{this} spawned at {position}");
        }

        public bool IsEngineOn { get; set; }
        public bool IsSirenOn { get; set; }
        public bool IsSirenSilent { get; set; }
        public bool IsInteriorLightOn { get; set; }
        public float EngineHealth { get; set; }
        public VehicleDoor[] Doors { get; }
    }

    public class VehicleDoor
    {
        public void Open(bool instantly) => Game.Print("World", "door opened");

        public void Close(bool instantly) => Game.Print("World", "door closed");
    }

    public class Blip
    {
        private readonly Entity _entity;
        private Vector3 _position;
        private bool _exists = true;

        public Blip(Vector3 position) : this(position, 0f)
        {
        }

        public Blip(Vector3 position, float radius)
        {
            _position = position;
            Game.Print("Blip", $"at {position}" + (radius > 0f ? $", radius {radius}" : ""));
        }

        public Blip(Entity entity)
        {
            _entity = entity;
            Game.Print("Blip", $"on {entity}");
        }

        public Color Color { get; set; }
        public string Name { get; set; }
        public float Scale { get; set; }
        public bool IsFriendly { get; set; }
        public bool IsRouteEnabled { get; set; }

        public Vector3 Position
        {
            get { return _entity != null ? _entity.Position : _position; }
            set { _position = value; }
        }

        /// <summary>
        /// The color is ignored, whereas RagePluginHook draws the route in that color.
        /// </summary>
        public void EnableRoute(Color color) => IsRouteEnabled = true;

        public void DisableRoute() => IsRouteEnabled = false;

        public bool Exists() => _exists;

        public void Delete()
        {
            _exists = false;
            Game.Print("Blip", $"{Name ?? "blip"} deleted");
        }

        public static implicit operator bool(Blip blip) => blip != null && blip.Exists();
    }

    /// <summary>A fiber is a background thread here; an exception in it is logged, as the host does.</summary>
    public class GameFiber
    {
        public static GameFiber StartNew(ThreadStart start)
        {
            // The thread runs alongside the caller, whereas RagePluginHook runs fibers one at a
            // time on the game thread, so here callout fibers and the host loop can interleave at
            // any point.
            var thread = new Thread(() =>
            {
                try
                {
                    start();
                }
                catch (ThreadAbortException)
                {
                    // The host stopped the fiber as it shut down.
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("[GameFiber] Unhandled exception: " + ex);
                }
            }) { IsBackground = true };
            thread.Start();
            // The returned object is not linked to the thread, so the fiber cannot be stopped
            // through it as a RagePluginHook fiber can.
            return new GameFiber();
        }

        public static void Wait(int milliseconds) => Thread.Sleep(milliseconds);

        public static void Sleep(int milliseconds) => Thread.Sleep(milliseconds);

        /// <summary>
        /// A fixed 10 ms sleep, whereas RagePluginHook's Yield gives way until the next game tick.
        /// </summary>
        public static void Yield() => Thread.Sleep(10);
    }

    public static class World
    {
        /// <summary>There is no street map here, so no street is ever found.</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position) => Vector3.Zero;
    }

    /// <summary>An INI file on disk, its path taken against the current folder.</summary>
    public class InitializationFile
    {
        private readonly FileIniDataParser _parser = new FileIniDataParser();

        public InitializationFile(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public void Create()
        {
            if (!File.Exists(FileName)) File.WriteAllText(FileName, string.Empty);
        }

        public bool DoesSectionExist(string section) => File.Exists(FileName) && _parser.ReadFile(FileName).Sections.ContainsSection(section);

        public void Write(string section, string key, bool value) => Write(section, key, value.ToString());

        public void Write(string section, string key, string value)
        {
            IniData data = File.Exists(FileName) ? _parser.ReadFile(FileName) : new IniData();
            if (!data.Sections.ContainsSection(section)) data.Sections.AddSection(section);
            data[section][key] = value;
            _parser.WriteFile(FileName, data);
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            if (!File.Exists(FileName)) return defaultValue;
            IniData data = _parser.ReadFile(FileName);
            return data.Sections.ContainsSection(section) && data[section].ContainsKey(key) ? data[section][key] : defaultValue;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            return bool.TryParse(ReadString(section, key, null), out bool value) ? value : defaultValue;
        }
    }
}

namespace Rage.Native
{
    /// <summary>The engine's natives are not rebuilt: a call prints its name and arguments.</summary>
    public static class NativeFunction
    {
        public static T CallByName<T>(string name, params object[] arguments)
        {
            Game.Print("Native", $"{name}({string.Join(", ", arguments)})");
            // Always default(T), so a native asked for a value gives 0, false or null here, while
            // RagePluginHook returns the game's result.
            return default(T);
        }
    }
}
