using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Xunit;

// The stand-in holds global state (the player, the registered callouts, the console).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _1803StandardCallouts.Tests
{
    /// <summary>
    /// Plays the host's part as example/ does: a fresh game folder, Main.Initialize, on duty, then
    /// offer, accept, Process ticks with the player moved, and End. Records what the stand-in prints.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public static readonly Vector3 Start = new Vector3(440f, -980f, 30f);
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

        private readonly Recorder _recorder = new Recorder();
        private readonly TextWriter _console = Console.Out;
        private readonly List<(FieldInfo Field, object Value)> _replaced = new List<(FieldInfo, object)>();

        public TestHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "callouts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "plugins", "LSPDFR"));
            Environment.CurrentDirectory = Folder;
            // Settings keeps its values in statics, as the game keeps them for the whole session.
            foreach (PropertyInfo setting in typeof(Settings).GetProperties())
                setting.SetValue(null, true);
            Player.Health = 200;
            Player.Position = Start;
            Console.SetOut(_recorder);
        }

        public string Folder { get; }
        public string IniPath => Path.Combine(Folder, "plugins", "LSPDFR", "briralor Standard Callouts.ini");
        public InitializationFile Ini => new InitializationFile(IniPath);
        public Ped Player => Game.LocalPlayer.Character;
        public string Output => _recorder.ToString();

        public int Count(string text) => Output.Split('\n').Count(line => line.Contains(text));

        /// <summary>Loads the plug-in and goes on duty, as the host does on every game start.</summary>
        public Main Load()
        {
            typeof(Functions).GetField("OnOnDutyStateChanged", Private).SetValue(null, null);
            Functions.RegisteredCallouts.Clear();
            var main = new Main();
            main.Initialize();
            Functions.SetPlayerOnDuty(true);
            return main;
        }

        /// <summary>Creates the registered callout of that type and offers it.</summary>
        public Callout Offer(Type type)
        {
            if (!Functions.RegisteredCallouts.Contains(type)) Load();
            var callout = (Callout)Activator.CreateInstance(Functions.RegisteredCallouts.Single(t => t == type));
            Assert.True(callout.OnBeforeCalloutDisplayed(), "the callout is offered");
            return callout;
        }

        public T Accept<T>() where T : Callout
        {
            var callout = (T)Offer(typeof(T));
            Assert.True(callout.OnCalloutAccepted());
            return callout;
        }

        public void ArriveAt(Callout callout, int ticks = 1)
        {
            Player.Position = callout.CalloutPosition;
            for (int i = 0; i < ticks; i++)
            {
                callout.Process();
                Thread.Sleep(100);
            }
        }

        /// <summary>Puts a Random whose next pick is known in place of a class's private static one.</summary>
        public void Pick(Type owner, int pick, string field = "Rnd")
        {
            FieldInfo info = owner.GetField(field, Private);
            _replaced.Add((info, info.GetValue(null)));
            info.SetValue(null, new KnownRandom(pick));
        }

        public static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(name, Private);
                if (info != null) return (T)info.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 5)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            foreach (var (field, value) in _replaced) field.SetValue(null, value);
        }

        /// <summary>Picks the given value from Next(min, max), the first entry from Next(max).</summary>
        private sealed class KnownRandom : Random
        {
            private readonly int _pick;

            public KnownRandom(int pick)
            {
                _pick = pick;
            }

            public override int Next(int minValue, int maxValue) => _pick;

            public override int Next(int maxValue) => 0;

            public override double NextDouble() => 0.0;
        }

        private sealed class Recorder : TextWriter
        {
            private readonly StringBuilder _text = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (_text) _text.Append(value);
            }

            public override void Write(string value)
            {
                lock (_text) _text.Append(value);
            }

            public override string ToString()
            {
                lock (_text) return _text.ToString();
            }
        }
    }
}
