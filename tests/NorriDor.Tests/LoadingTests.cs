/*
 * Checks the loading steps frame by frame: the cover's label and weighted bar, the game's loading
 * screen holding back a freshly spawned player, and the rules that lift that hold. Every test ends
 * its steps and logs out in a finally, so the next test starts with no cover, hold or world.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorriDor.Tests
{
    public class LoadingTests
    {
        // The cover's first text (the step's label) and its bar, or null once the cover is gone.
        static TMP_Text CoverLabel() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID)
            .FirstOrDefault(t => t.transform.parent?.name == "NorriDor_LoadingCover");
        /// <summary>
        /// Throws when no bar exists, so it is only called while the cover is up.
        /// </summary>
        static Image CoverFill() => Object.FindObjectsByType<Image>(FindObjectsSortMode.None)
            .First(i => i.name == "Fill" && i.transform.parent?.parent?.name == "NorriDor_LoadingCover");

        /// <summary>
        /// Null or already ended steps are accepted, so one finally can pass every step however far
        /// the test got; the frame after logging out lets the cover and hold clear.
        /// </summary>
        static void Leave(params RhLoading.Step[] steps)
        {
            foreach (var s in steps) s?.End();
            Game.Logout();
            Host.Frame();
        }

        [Fact]
        public void CoverShowsWeightedProgressAndTheHoldKeepsTheWorldBack()
        {
            Boot.Up();
            var a = RhLoading.Begin("Pad terrain");
            var b = RhLoading.Begin("Pad icons", 3f);
            RhLoading.Step w = null;
            try
            {
                a.Set(1f);
                b.Set(0.5f);
                // A cover built in the last 0.25 s (another test's) delays the next one that long.
                Host.Frame(0.3f);
                Assert.Equal("Pad terrain", CoverLabel().text);
                // Weighted mean of the two steps: (1 × 1 + 3 × 0.5) / 4 = 0.625, so a step begun
                // without a weight counts as 1. The label is still a's because a has not ended,
                // even at full progress.
                Assert.Equal(0.625f, CoverFill().fillAmount, 3);
                a.End();
                Host.Frame();
                Assert.Equal("Pad icons", CoverLabel().text);
                b.End();
                Host.Frame();
                Assert.Null(CoverLabel());

                // Begun before the local player spawns: the game's loading screen stays up alone.
                ZNet.StartServer("PadHold");
                w = RhLoading.Begin("Pad world");
                var p = Player.Spawn();
                Host.Frames(30);
                var screen = Hud.instance.m_loadingScreen;
                // While held, the screen is both active and fully opaque, the player takes no
                // damage and stays at the origin, and the controller's input flag stays off.
                Assert.True(screen.gameObject.activeSelf && screen.alpha == 1f);
                Assert.Null(CoverLabel());
                Assert.False(PlayerController.InputTaken);
                p.Hit(40f, 5f);
                Assert.Equal(100f, p.GetHealth());
                Assert.Equal(Vector3.zero, p.transform.position);

                w.End();
                // Ending the last step does not release at once; after 150 frames the screen is
                // gone and input and damage are back.
                Host.Frames(150);
                Assert.False(screen.gameObject.activeSelf);
                Assert.True(PlayerController.InputTaken);
                p.Hit(40f);
                Assert.Equal(60f, p.GetHealth());
            }
            finally { Leave(a, b, w); }
        }

        [Fact]
        public void OverallIsTheWeightedMeanWithTheFirstUnfinishedLabel()
        {
            Boot.Up();
            Host.Frame();
            RhLoading.Overall(out var none, out var noLabel);
            Assert.Equal(0f, none);
            Assert.Null(noLabel);
            var a = RhLoading.Begin("Pad one", 0f);
            var b = RhLoading.Begin("Pad two", 2f);
            try
            {
                // Out-of-range progress is held to the 0 to 1 range, so 2 and -1 become 1 and 0;
                // an empty label keeps the step's name, while a non-empty one replaces it.
                a.Set(2f, "");
                b.Set(-1f, "Pad two b");
                RhLoading.Overall(out var p, out var label);
                // The expected value shows that a's weight of 0 is raised to 0.01: (0.01 × 1 + 2 ×
                // 0) / (0.01 + 2) = 0.01 / 2.01. The label is a's because a is the first
                // unfinished step.
                Assert.Equal(0.01f / 2.01f, p, 4);
                Assert.Equal("Pad one", label);
                a.End();
                // Ending twice does no harm, and an ended step still counts at full progress:
                // (0.01 × 1 + 2 × 0.5) / 2.01 = 1.01 / 2.01, and b's replaced label is now the
                // first unfinished one.
                a.End();
                b.Set(0.5f);
                RhLoading.Overall(out p, out label);
                Assert.Equal(1.01f / 2.01f, p, 4);
                Assert.Equal("Pad two b", label);
                b.End();
                RhLoading.Overall(out p, out label);
                Assert.Equal(1f, p, 4);
                Assert.Null(label);
            }
            finally { a.End(); b.End(); Host.Frame(); }
        }

        // Spawn, the last step ends endAfter seconds later; release needs 1.5 s since spawn and 1 s
        // of quiet with 15 fast frames in a row, or 3 s of quiet with slow frames.
        [Theory]
        [InlineData(1f / 60f, 1f, 2f)]
        [InlineData(0.1f, 1f, 4f)]
        [InlineData(1f / 60f, 0f, 1.5f)]
        public void HoldLiftsOnceTheWorldSettles(float dt, float endAfter, float release)
        {
            Boot.Up();
            ZNet.StartServer("PadSettle");
            var step = RhLoading.Begin("Pad settle");
            try
            {
                Player.Spawn();
                float spawn = Time.unscaledTime;
                while (Time.unscaledTime - spawn < endAfter) Host.Frame(dt);
                step.End();
                while (RhLoading.Holding && Time.unscaledTime - spawn < 10f) Host.Frame(dt);
                Assert.InRange(Time.unscaledTime - spawn, release, release + 0.4f);
            }
            finally { Leave(step); }
        }

        [Fact]
        public void HoldLiftsForANearEnemyAndAfterTwoMinutesOnce()
        {
            Boot.Up();
            ZNet.StartServer("PadEnemy");
            var step = RhLoading.Begin("Pad enemy");
            RhLoading.Step late = null;
            try
            {
                Player.Spawn();
                // Neither the animal at 5 m nor the undead with zero health counts as a near
                // enemy, and the troll at 31 m is too far; moving it to 29 m lifts the hold within
                // one 0.3 s frame.
                Character.Spawn("Deer", Character.Faction.AnimalsVeg, new Vector3(5f, 0f, 0f));
                Character.Spawn("Draugr", Character.Faction.Undead, new Vector3(0f, 0f, 5f)).m_health = 0f;
                var troll = Character.Spawn("Troll", Character.Faction.ForestMonsters, new Vector3(31f, 0f, 0f));
                Host.Frame(0.3f);
                Assert.True(RhLoading.Holding);
                troll.transform.position = new Vector3(29f, 0f, 0f);
                Host.Frame(0.3f);
                Assert.False(RhLoading.Holding);

                Leave(step);
                // A fresh world for the two-minute cap: a 119 s frame still holds, 2 s more lifts
                // it, and a step begun after that does not bring the hold back.
                ZNet.StartServer("PadCap");
                step = RhLoading.Begin("Pad cap");
                Host.Frame(119f);
                Assert.True(RhLoading.Holding);
                Host.Frame(2f);
                Assert.False(RhLoading.Holding);
                late = RhLoading.Begin("Pad late");
                Assert.False(RhLoading.Holding);
            }
            finally { Leave(step, late); }
        }
    }
}
