using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using HarmonyLib;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Witch.Tests
{
    /// <summary>
    /// One game of the example in a folder of its own, with the given [Witch] settings in its config,
    /// collecting every line it prints. Disposing it takes the plug-in's patches off again.
    /// </summary>
    public sealed class Level : IDisposable
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>The game time of each line.</summary>
        public readonly List<float> Times = new List<float>();
        public readonly string Folder = Directory.CreateTempSubdirectory("witch").FullName;
        public readonly Game Game;

        public Level(string settings = "")
        {
            WriteConfig(Folder, settings);
            Engine.Shown += Collect;
            Game = new Game(Folder);
            UnityEngine.Random.InitState(1);
        }

        public static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "com.garbebex.witch.cfg");

        public static void WriteConfig(string folder, string settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
            File.WriteAllText(ConfigPath(folder), "[Witch]\n" + settings.Replace(";", "\n") + "\n");
        }

        private void Collect(string line)
        {
            Lines.Add(line);
            Times.Add(Time.time);
        }

        public float[] TimesOf(string text) => Lines.Select((l, i) => (l, i)).Where(x => x.l.Contains(text)).Select(x => Times[x.i]).ToArray();

        public void Do(params string[] commands)
        {
            foreach (string command in commands) Game.Execute(command);
        }

        /// <summary>Runs frame by frame until a line holding the text is printed, at most the given seconds.</summary>
        public void RunUntil(string text, float seconds = 5f)
        {
            for (int i = 0; i < seconds / Engine.FrameTime && !Has(text); i++) Engine.Frame();
            Assert.True(Has(text), $"no line with '{text}'");
        }

        public bool Has(string text) => Lines.Any(l => l.Contains(text));
        public int Count(string text) => Lines.Count(l => l.Contains(text));

        public T Get<T>(string name) where T : Component => Game[name].GetComponentInChildren<T>(true);

        /// <summary>The point in the first line that holds the text, as "(x, y, z)".</summary>
        public Vector3 PointIn(string text)
        {
            Match m = Regex.Match(Lines.First(l => l.Contains(text)), text + @".*?\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        public void Dispose()
        {
            Engine.Shown -= Collect;
            Game.Dispose();
            new Harmony("com.garbebex.witch").UnpatchAll("com.garbebex.witch");
            Directory.Delete(Folder, true);
        }
    }
}
