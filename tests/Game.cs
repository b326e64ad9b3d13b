using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using QuaroZa.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroZa.Tests
{
    /// <summary>
    /// The plug-in is started once per test run through the chainloader (its patches are
    /// process-wide); each test spawns its own player and dummy through the example host.
    /// </summary>
    internal static class Game
    {
        internal static BaseUnityPlugin Plugin;
        internal static string StartLog;
        internal static string Root;
        private static Player _player;
        private static Character _dummy;

        internal static void Start()
        {
            if (Plugin != null) return;
            Root = Path.Combine(Path.GetTempPath(), "quaroza-tests-" + Guid.NewGuid().ToString("N"));
            StartLog = Capture(() =>
            {
                Plugin = World.Start(Root, Array.Empty<string>());
                World.SetupLanguage("English");
            });
        }

        internal static Player Spawn(out Character dummy)
        {
            Start();
            UnityEngine.Object.Destroy(_player?.gameObject);
            UnityEngine.Object.Destroy(_dummy?.gameObject);
            _player = World.Spawn(out _dummy);
            dummy = _dummy;
            return _player;
        }

        /// <summary>A fresh player holding IronSword in the left hand and BronzeSword in the right.</summary>
        internal static Player Pair(out Character dummy)
        {
            Player player = Spawn(out dummy);
            player.EquipItem(Item(player, "IronSword"));
            player.EquipItem(Item(player, "BronzeSword"));
            return player;
        }

        internal static ItemDrop.ItemData Item(Player player, string name) => World.FindItem(player, name);

        /// <summary>Runs frames until the attack has played out; returns what was printed.</summary>
        internal static string Play(Player player) => Capture(() => World.RunFrames(player));

        internal static string Capture(Action action)
        {
            TextWriter previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(previous); }
            return output.ToString();
        }

        /// <summary>Sets a setting for one test; disposing puts the old value back.</summary>
        internal static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            internal Restore(Action undo) => _undo = undo;
            public void Dispose() => _undo();
        }

        /// <summary>Runs the example host as a user does, with the given options and commands.</summary>
        internal static string RunExample(string options, params string[] commands)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                $"\"{Path.Combine(AppContext.BaseDirectory, "QuaroZa.Example.dll")}\" {options}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using Process process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
