/*
 * Covers the witch's life cycle apart from her attack: timed self-healing, and how a stun resets
 * it. It also checks death and despawning into bats, the bats' flight, her sounds, and that the
 * bomb thrower's own reactions stay off for witches. Each test builds its own Level, issues
 * commands such as witch, hurt, stun, state and run, then asserts on printed lines, EnemyHealth
 * values and transforms. Times are exercised by running just short of and just past an expected
 * moment.
 */
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

namespace Witch.Tests
{
    public class LifeTests
    {
        [Fact]
        public void Heal_EveryCooldown_ByHealAmountOrWhatIsMissing_WithTheDrinkingPotionAndItsSound()
        {
            using var level = new Level("HealAmount = 60");
            // The witch is hurt to 150 at 0.1 s. After 7.9 s she is still at 150, and by 8.1 s she
            // is at 210, so the first heal of 60 lands between those two times.
            level.Do("witch W 0 0 0", "run 0.1", "hurt W 100", "run 7.8");
            Assert.Equal(150, level.Get<EnemyHealth>("W").healthCurrent);

            level.Do("run 0.2");
            Assert.Equal(210, level.Get<EnemyHealth>("W").healthCurrent);
            Assert.Equal(1, level.Count("sound 'witch drinks'"));
            Assert.True(level.Has("drinking potion appears in W's hand"));
            Assert.True(level.Has("particles HealSparkles play"));

            // From 210 only 40 is missing, so the second heal adds 40 instead of 60 and stops at
            // 250. Another 8 s at full health brings no third drink, so the sound count stays at
            // 2.
            level.Do("run 8");
            Assert.Equal(250, level.Get<EnemyHealth>("W").healthCurrent);
            Assert.True(level.Has("Healed 40, current = 250"));
            level.Do("run 8");
            Assert.Equal(2, level.Count("sound 'witch drinks'"));
        }

        [Fact]
        public void Stun_RestartsTheHealTimer()
        {
            using var level = new Level();
            // The heal lands between 16.0 s and 16.2 s rather than near 8 s. That matches 8 s
            // counted from the end of the 1 s stun begun at 7.1 s, that is from 8.1 s.
            level.Do("witch W 0 0 0", "run 0.1", "hurt W 100", "run 7", "stun W 1", "run 8.9");
            Assert.Equal(150, level.Get<EnemyHealth>("W").healthCurrent);

            level.Do("run 0.2");
            Assert.Equal(210, level.Get<EnemyHealth>("W").healthCurrent);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void Death_VanishesInBats_WithTheDeathSound_AndAPackByChance_WithoutTheDeathBomb(float chance, bool pack)
        {
            using var level = new Level($"HealthPackDropChance = {chance}");
            // One hit of 300 kills her at once, and 0.1 s is enough for the death to play out.
            level.Do("witch W 0 0 0", "run 0.1", "hurt W 300", "run 0.1");

            Assert.True(level.Has("W dies"));
            Assert.True(level.Has("sound 'witch death cry'"));
            Assert.True(level.Has("W despawns"));
            Assert.True(level.Has("5 bat(s) fly out"));
            // A pack at (0, 1, 0) is 1 m above the witch's spot at the origin.
            // HealthPackDropChance 1 always drops one, and 0 never does.
            Assert.Equal(pack, level.Has("health pack drops at (0.00, 1.00, 0.00)"));
            Assert.False(level.Has("death bomb"));
            Assert.False(level.Game["W"].GetComponent<EnemyParent>().Spawned);
        }

        [Fact]
        public void Bats_WanderBobAndRoll_ShrinkInTheirLastHalfSecond_AndGoAtTheirLifetime()
        {
            using var level = new Level();
            // The despawn fires 1.17 s after the state is set at 0.1 s, so by 1.3 s the bats are
            // out.
            level.Do("witch W 0 0 0", "run 0.1", "state W Despawn", "run 1.2");
            GameObject bat = Engine.Objects.First(o => o.activeInHierarchy && o.GetComponent<WitchBat>() != null);
            var path = Enumerable.Range(0, 100).Select(_ => { Engine.Frame(); return bat.transform.position; }).ToList();

            Assert.True(path.Zip(path.Skip(1), Vector3.Distance).Sum() > 2f);
            Assert.True(path.Max(p => p.y) - path.Min(p => p.y) > 0.05f);
            Assert.NotEqual(0f, bat.transform.rotation.eulerAngles.z);
            // After 100 frames of flight the bat is still full size; shrinking only starts near
            // its end.
            Assert.Equal(Vector3.one, bat.transform.localScale);
            level.Do("run 0.24");
            // A scale near 0.5 during a linear shrink over the last 0.5 s means about 0.25 s is
            // left, so the next 0.3 s carries the bat past its lifetime.
            Assert.InRange(bat.transform.localScale.x, 0.45f, 0.55f);
            level.Do("run 0.3");
            Assert.True(bat == null);
            Assert.True(level.Has("5 bat(s) gone"));
        }

        [Fact]
        public void DespawnState_For1_17s_VanishesInBats_AndLeavingItSoonerCancels()
        {
            using var level = new Level();
            // 1.1 s in Despawn is just under the 1.17 s needed, so no witch has despawned yet.
            level.Do("witch W 0 0 0", "witch V 5 0 5", "run 0.1", "state W Despawn", "state V Despawn", "run 1.1");
            Assert.False(level.Has("despawns"));

            // W reaches 1.2 s and despawns. V left the state after 1.1 s, and even 2 s more in
            // Roaming never despawns her.
            level.Do("state V Roaming", "run 0.1");
            Assert.True(level.Has("W despawns"));
            Assert.Equal(1, level.Count("5 bat(s) fly out"));
            level.Do("run 2");
            Assert.False(level.Has("V despawns"));
            Assert.True(level.Game["V"].GetComponent<EnemyParent>().Spawned);
        }

        [Fact]
        public void Hit_PlaysTheHurtSound_WithoutTheBombThrowersHurtReaction()
        {
            using var level = new Level();
            level.Do("witch W 0 0 0", "run 0.1", "hurt W 10", "hurt W 10");

            Assert.Equal(2, level.Count("sound 'witch hurt'"));
            Assert.False(level.Has("reacts to the hit"));
        }

        [Fact]
        public void AmbientEvery4To7s_AndFootstepsEvery035To05sWhileSheWalks()
        {
            using var level = new Level("AttackRange = 0");
            level.Do("witch W 0 0 0", "player Bob 12 0 0", "run 20");

            float[] ambient = level.TimesOf("witch cackles"), steps = level.TimesOf("boot footstep");
            // The first cackle comes at 0.02 s; the precision of 3 compares both values rounded to
            // three decimals.
            Assert.Equal(0.02f, ambient[0], 3);
            Assert.All(ambient.Zip(ambient.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 3.99f, 7.03f));
            // Footsteps happen only while she walks. Here they end between 3 s and 3.6 s even
            // though the run lasts 20 s, and AttackRange 0 keeps her from noticing Bob 12 m away.
            Assert.InRange(steps.Length, 7, 11);
            Assert.All(steps.Zip(steps.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 0.34f, 0.52f));
            Assert.InRange(steps.Last(), 3f, 3.6f);
            Assert.False(level.Has("witch notices"));
        }

        [Fact]
        public void APlainBombThrowerBesideAWitch_ThrowsReactsTurnsBacksAwayAndDropsItsDeathBomb_TheWitchDoesNot()
        {
            using var level = new Level("AttackCooldown = 100");
            level.Do("bomber B 0 0 0", "witch W 0 0 4", "player Bob 2 0 0", "run 1.5");

            Assert.True(level.Has("B throws its bomb at Bob"));
            Assert.True(level.Has("B backs away from Bob"));
            Transform b = level.Get<EnemyBombThrower>("B").transform;
            Assert.InRange(Vector3.Angle(b.forward, level.Game["Bob"].transform.position - b.position), 0f, 10f);
            level.Do("hurt B 10", "hurt W 10");
            Assert.True(level.Has("B reacts to the hit"));
            level.Do("hurt B 200", "hurt W 400");
            Assert.True(level.Has("B drops its death bomb"));
            Assert.True(level.Has("B despawns"));
            Assert.True(level.Has("W despawns"));
            // No line starting with W may mention a bomb or a reaction, so every bomb-thrower
            // behaviour seen from B above stays off for the witch.
            Assert.DoesNotContain(level.Lines, l => l.StartsWith("W ") && (l.Contains("bomb") || l.Contains("reacts")));
        }
    }
}
