/*
 * Checks the witch's potion attack end to end by driving a Level with text commands and frames,
 * then asserting on the lines it printed and on the health, colours and objects left behind. Every
 * case starts from the same fight, varying only the [Witch] settings passed in: PoisonChance picks
 * the damage potion at 0 or the poison potion at 1. Most tests first run until the landing circle
 * or the poison line appears, then run a fixed number of seconds, so the timings they assert count
 * from that point.
 */
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

namespace Witch.Tests
{
    public class AttackTests
    {
        /// <summary>A witch, a player 5 m away, and another enemy (held by a stun) and a balloon beside him.</summary>
        private static Level Fight(string settings)
        {
            // AttackCooldown 100 keeps a second throw from coming within any run here, so every
            // count and health value below comes from one potion.
            var level = new Level("AttackCooldown = 100;" + settings);
            // B sits 1 m to one side of Bob and Pop 1 m to the other, while W stays 5 m away at
            // the origin. A burst near Bob can therefore reach the other two but should spare the
            // witch.
            level.Do("witch W 0 0 0", "player Bob 5 0 0", "bomber B 5 0 1", "stun B 30", "balloon Pop 5 0 -1");
            return level;
        }

        [Fact]
        public void DamagePotion_BurstsInsideTheCircle_HurtsThePlayerAndTheOtherEnemy_NotTheWitch()
        {
            using Level level = Fight("PoisonChance = 0");
            level.RunUntil("landing circle at");
            // The circle's LineRenderer is fetched while it still exists. The final check uses
            // Unity's overloaded ==, which is true once the object has been destroyed.
            LineRenderer circle = Engine.Objects.Single(o => o.GetComponent<LandingCircle>() != null).GetComponent<LineRenderer>();
            level.Do("run 2.6");

            Assert.Equal(1, level.Count("sound 'witch notices'"));
            Assert.Contains(level.Lines, l => l.StartsWith("landing circle at") && l.Contains("radius 1.20, red"));
            Assert.True(level.Has("sound 'witch throws'"));
            Assert.True(level.Has("Damage potion appears"));
            Vector3 centre = level.PointIn("landing circle at"), burst = level.PointIn("sound 'potion breaks' plays at");
            // Giving the burst the circle's height makes the distance horizontal, so the potion
            // must break within LandingRadius of the circle's centre on the ground plane.
            burst.y = centre.y;
            Assert.InRange(Vector3.Distance(centre, burst), 0f, WitchBehaviour.LandingRadius);
            // Bob drops from 100 to 50 and B from 100 to 75, while W keeps 250, so the splash
            // hurts the player and the other enemy but not the thrower.
            Assert.True(level.Has("Bob takes 50 damage from enemy 0, health 50"));
            Assert.Equal(75, level.Get<EnemyHealth>("B").healthCurrent);
            Assert.Equal(250, level.Get<EnemyHealth>("W").healthCurrent);
            Assert.True(level.Has("balloon Pop pops"));
            Assert.True(level.Has("particles Splash play"));
            Assert.True(level.Has("Damage potion gone"));
            Assert.True(level.Has("landing circle gone"));
            Assert.True(circle == null);
        }

        [Fact]
        public void LandingCircle_BlinksInItsLastSecond()
        {
            using Level level = Fight("PoisonChance = 0");
            level.RunUntil("landing circle at");
            LineRenderer circle = Engine.Objects.Single(o => o.GetComponent<LandingCircle>() != null).GetComponent<LineRenderer>();
            Assert.Equal(1f, circle.startColor.a);
            level.Do("run 1.4");
            Assert.Equal(1f, circle.startColor.a);
            // Until 1.4 s into the circle's life alpha stays at 1. Sampling it frame by frame
            // after that, at least one value below 0.5 and one above it must both appear.
            var alphas = Enumerable.Range(0, 10).Select(_ => { Engine.Frame(); return circle.startColor.a; }).ToList();
            Assert.Contains(alphas, a => a < 0.5f);
            Assert.Contains(alphas, a => a > 0.5f);
        }

        [Fact]
        public void PoisonPotion_Ticks4ASecondFromOneSecondOn_AndStopsAtTheThreshold()
        {
            using Level level = Fight("PoisonChance = 1");
            // Starting Bob at 20 makes the tick sequence 16, 12, 8, 4, after which ticking stops.
            // Because the list must match exactly, it also proves the poison potion gives Bob no
            // 50-point hit.
            level.Get<PlayerHealth>("Bob").health = 20;
            level.RunUntil("Bob is poisoned");
            level.Do("run 7.1");

            Assert.True(level.Has("Poison potion appears"));
            Assert.Contains(level.Lines, l => l.StartsWith("landing circle at") && l.EndsWith("green (0.45, 0.85, 0.45, 1.00)"));
            Assert.Equal(new[] { 16, 12, 8, 4 }.Select(h => $"Bob takes 4 damage from enemy 0, health {h}"),
                level.Lines.Where(l => l.StartsWith("Bob takes")));
            Assert.True(level.Has("vignette (0.53, 0.64, 0.39, 1.00)"));
            Assert.True(level.Has("particles WitchPoisonParticles play"));
            Assert.True(level.Has("Bob is free of poison"));
            Assert.True(level.Has("vignette fades"));
            // B is poisoned by the same burst and gets 7 ticks in the 7.1 s run: 100 - 4 × 7 = 72.
            Assert.Equal(100 - 4 * 7, level.Get<EnemyHealth>("B").healthCurrent);
        }

        /// <summary>Ticks come 1 s, 2 s, ... 19 s after the hit; at 20 s the poison ends.</summary>
        [Fact]
        public void PoisonOnAnEnemy_EndsAfterItsDuration()
        {
            using Level level = Fight("PoisonChance = 1");
            level.RunUntil("B is poisoned");
            level.Do("run 21");

            Assert.True(level.Has("B is free of poison"));
            // After 19 ticks of 4, B is left at 100 - 76 = 24.
            Assert.Equal(100 - 4 * 19, level.Get<EnemyHealth>("B").healthCurrent);
        }

        [Theory]
        [InlineData("wall Wall 2.5 1 0 0.5 4 4")]
        [InlineData("stun W 3")]
        [InlineData("dead")]
        public void AWallAStunOrADeadTarget_EndsTheThrow(string what)
        {
            using Level level = Fight("PoisonChance = 0");
            level.RunUntil("landing circle at");
            // The wall is placed at x = 2.5, halfway between W and Bob. The stun holds W for 3 s,
            // and deadSet marks Bob as dead. In every case Bob must stay at 100 with no throw.
            if (what == "dead") level.Get<PlayerAvatar>("Bob").deadSet = true;
            else level.Do(what);
            level.Do("run 2");

            Assert.False(level.Has("sound 'witch throws'"));
            Assert.False(level.Has("potion appears"));
            Assert.Equal(100, level.Get<PlayerHealth>("Bob").health);
        }

        [Fact]
        public void FacingTimeout_GivesUpAfter2_5s_AndTriesAgainHalfASecondLater()
        {
            using Level level = Fight("PoisonChance = 0");
            level.RunUntil("witch notices");
            // With W's EnemyBombThrower disabled from here on, no throw happens in the 6 s. The
            // timeout line must appear exactly twice.
            level.Get<EnemyBombThrower>("W").enabled = false;
            level.Do("run 6");

            float[] timeouts = level.TimesOf("面向超时");
            Assert.Equal(2, timeouts.Length);
            // The two timeouts are 3 s apart: 2.5 s spent waiting to face Bob, plus the 0.5 s
            // pause before trying again. The range allows a little slack for frame steps.
            Assert.InRange(timeouts[1] - timeouts[0], 2.98f, 3.06f);
            Assert.False(level.Has("sound 'witch throws'"));
        }

        [Fact]
        public void LandingCircleOff_ShowsNoCircle_ButThePotionStillFlies()
        {
            using Level level = Fight("PoisonChance = 0;ShowLandingCircle = false");
            // With no RunUntil, 2 s from the start is enough for the throw and its 50-point hit,
            // even though no landing-circle line is ever printed.
            level.Do("run 2");

            Assert.False(level.Has("landing circle"));
            Assert.True(level.Has("sound 'witch throws'"));
            Assert.True(level.Has("Bob takes 50 damage"));
        }
    }
}
