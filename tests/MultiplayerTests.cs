/*
 * Runs the example as the master in a second dotnet process, fed a config and a script, while the
 * test's own Level joins it as the other game. Master writes the files into its own temporary
 * folder, picks a free loopback port, starts the process with --host, and collects its standard
 * output for reading once it exits. The tests then check what reaches the joining game (health
 * updates, a poison potion and its ticks) and that a master-only RPC sent from the joiner is
 * refused on both sides.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Photon.Pun;
using Stubs;
using UnityEngine;
using Xunit;

namespace Witch.Tests
{
    /// <summary>The example hosts as the master in a process of its own; this test joins it as the second game.</summary>
    public class MultiplayerTests
    {
        private sealed class Master : IDisposable
        {
            private readonly string _folder = Directory.CreateTempSubdirectory("witch-master").FullName;
            private readonly StringBuilder _output = new StringBuilder();
            private readonly Process _process;
            public readonly int Port;

            public Master(string settings, string script)
            {
                Level.WriteConfig(_folder, settings);
                File.WriteAllText(Path.Combine(_folder, "script.txt"), script.Replace(";", "\n"));
                // Binding to port 0 lets the system choose a free port. The listener is stopped
                // right away, so the master process can bind that number itself.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true };
                foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--host", Port.ToString(), "script.txt" })
                    start.ArgumentList.Add(arg);
                _process = Process.Start(start);
                // Output lines arrive on another thread, so appends and the final read both lock
                // the same builder.
                _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
            }

            public string Output
            {
                get
                {
                    // The timed wait fails the test if the master runs past 60 s. The untimed
                    // WaitForExit then also waits for the asynchronous output handlers to finish,
                    // so no trailing lines are lost.
                    Assert.True(_process.WaitForExit(60000));
                    _process.WaitForExit();
                    lock (_output) return _output.ToString();
                }
            }

            public void Dispose()
            {
                // A master still running when the test ends is killed before its folder is
                // deleted.
                if (!_process.HasExited) _process.Kill();
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void JoiningGame_GetsTheWitchsHealthAfterAsking_AndAgainWhenSheIsHurt()
        {
            using var master = new Master("MaxHealth = 260", "witch W 0 0 0;run 0.5;hurt W 40;run 0.5");
            using var level = new Level();
            level.Game.Join(master.Port);

            int asked = level.Lines.IndexOf("W health 260/260"), hurt = level.Lines.IndexOf("W health 220/260");
            // IndexOf gives -1 for a missing line. Requiring asked to be at least 0 and at most
            // hurt - 1 therefore proves both lines arrived, with the asked-for 260/260 first.
            Assert.InRange(asked, 0, hurt - 1);
            Assert.True(level.Has("sound 'witch hurt'"));
            Assert.Equal(220, level.Get<EnemyHealth>("W").healthCurrent);
            Assert.Contains("W health 220/260", master.Output);
        }

        [Fact]
        public void PoisonPotionFromTheMaster_ArrivesColoured_BurstsAndPoisonsThisGamesPlayer_WithTicksFromTheMasterOnly()
        {
            using var master = new Master("PoisonChance = 1;AttackCooldown = 100",
                "seed 5;witch W 0 0 0;player Bob -9 0 0;player Ann 5 0 0 joiner;run 4");
            using var level = new Level();
            level.Game.Join(master.Port);

            Assert.Contains(level.Lines, l => l.StartsWith("Poison potion appears") && l.Contains("green (0.53, 0.64, 0.39, 1.00)"));
            // The flying speed must be about 8, matching the default ThrowSpeed written to the
            // config.
            Assert.InRange(level.PointIn("flying at").magnitude, 7.9f, 8.1f);
            Assert.Contains(level.Lines, l => l.StartsWith("landing circle at") && l.Contains("green"));
            Assert.True(level.Has("sound 'potion breaks'"));
            Assert.True(level.Has("particles Splash play"));
            Assert.True(level.Has("Ann is poisoned"));
            Assert.True(level.Has("vignette (0.53, 0.64, 0.39, 1.00) at intensity 0.7 on the screen, for Ann"));
            Assert.NotNull(level.Game["Ann"].GetComponent<WitchPoisonDebuff>());
            float[] ticks = level.TimesOf("Ann takes 4 damage");
            // The master's run lasts 4 s, so only two or three 1 s ticks reach Ann before it ends.
            // Her health, here and in the master's output, must agree with the count seen.
            Assert.InRange(ticks.Length, 2, 3);
            Assert.All(ticks.Zip(ticks.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 0.99f, 1.01f));
            Assert.Equal(100 - 4 * ticks.Length, level.Get<PlayerHealth>("Ann").health);
            string output = master.Output;
            Assert.Contains($"health {100 - 4 * ticks.Length}, poisoned", output);
            // The vignette is shown only in the game whose player is poisoned, never in the
            // master.
            Assert.DoesNotContain("vignette", output);
        }

        [Fact]
        public void AMasterOnlyRpcFromTheJoiningGame_IsRefused()
        {
            using var master = new Master("PoisonChance = 0;AttackCooldown = 100", "witch W 0 0 0;player Bob 5 0 0;run 2");
            using var level = new Level();
            bool sent = false;
            // Forge runs at the end of each frame and sends the forged RPC once, on the first
            // frame an active potion exists, using Bob's view id.
            void Forge()
            {
                GameObject potion = Engine.Objects.FirstOrDefault(o => o.activeInHierarchy && o.GetComponent<WitchPotionProjectile>() != null);
                if (sent || potion == null) return;
                sent = true;
                potion.GetComponent<PhotonView>().RPC("AddPoisonDebuffRPC", RpcTarget.All, level.Get<PhotonView>("Bob").ViewID, 4, 20f, 4f);
            }
            Engine.FrameEnded += Forge;
            // The handler is removed in finally, so it cannot fire in later frames or tests.
            try { level.Game.Join(master.Port); }
            finally { Engine.FrameEnded -= Forge; }

            Assert.True(sent);
            Assert.True(level.Has("a master-only RPC from player 2 is refused"));
            string output = master.Output;
            Assert.Contains("a master-only RPC from player 2 is refused", output);
            // The refused RPC changes nothing: Bob still takes only the damage potion's 50, and no
            // game prints anything about poison.
            Assert.Contains("Bob takes 50 damage", output);
            Assert.DoesNotContain("poison", output);
            Assert.False(level.Has("poison"));
        }
    }
}
