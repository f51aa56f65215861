using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace NorriDor.Tests
{
    public class KeysTests
    {
        static ConfigFile mod;

        // A hotkey of the suite mod "Broken", bound as that mod binds its own (its file is named after its GUID).
        static ConfigEntry<KeyboardShortcut> Key(string name, KeyCode k)
            => (mod ??= new ConfigFile(Path.Combine(Path.GetDirectoryName(Boot.Root), "welnelix.broken.cfg"), false))
                .Bind("Loc keys", name, new KeyboardShortcut(k));

        static string Hotkeys => File.ReadAllText(Path.Combine(Paths.ConfigPath, "welnelix.norridor.hotkeys.cfg"));

        [Fact]
        public void AWatchedKeyGetsATriggerUnderItsModAndFiresOnceOnItsFrame()
        {
            Boot.Up();
            var key = Key("Dash", KeyCode.F7);
            RhKeys.Register(key);
            try
            {
                Assert.Matches(@"\[Broken\][^\[]*\nLoc keys - Dash = Press\n", Hotkeys);
                Assert.True(RhKeys.Supports(key));
                Assert.False(RhKeys.Supports(Key("Unwatched", KeyCode.F6)));
                RhKeys.Set(key, 99);
                Assert.Equal((int)RhKeys.Trigger.Hold, RhKeys.Get(key));
                RhKeys.Set(key, (int)RhKeys.Trigger.Tap);
                Assert.Contains("\nLoc keys - Dash = Tap\n", Hotkeys);
                Host.PressKey(KeyCode.F7);
                Host.Frame();
                Assert.False(RhKeys.Fired(key));
                Host.ReleaseKey(KeyCode.F7);
                Host.Frame(0.1f);
                Assert.True(RhKeys.Fired(key));
                Assert.True(RhKeys.Fired(key));
                Host.Frame();
                Assert.False(RhKeys.Fired(key));
            }
            finally
            {
                Host.ReleaseKey(KeyCode.F7);
                RhKeys.Set(key, 0);
                Host.Frame();
            }
        }

        [Theory]
        // Each step: d/u press/release the key, m/n press/release Shift, then one frame of that many seconds.
        // `fired` has a 1 for each frame on which the key counted.
        [InlineData(RhKeys.Trigger.Press, "d.125 .125 u.125", "100")]
        [InlineData(RhKeys.Trigger.Release, "d.125 u.5", "01")]
        // A tap is let go within 0.25 s (exactly 0.25 counts), and holding does nothing.
        [InlineData(RhKeys.Trigger.Tap, "d.125 u.25 d.125 u.265625 d.125 1 u.125", "0100000")]
        // The gap runs release to release (the presses are 0.3125 apart), a third tap starts a new pair,
        // a long press breaks a pending pair, and a gap over 0.3 s is two single taps.
        [InlineData(RhKeys.Trigger.DoubleTap, "d.125 u.25 d.0625 u.0625 d.0625 u.0625 d.0625 u.0625", "00010001")]
        [InlineData(RhKeys.Trigger.DoubleTap, "d.125 u.125 d.015625 u.265625", "0000")]
        [InlineData(RhKeys.Trigger.DoubleTap, "d.125 u.125 .25 d.03125 u.03125", "00000")]
        // Hold fires once a press, at exactly 0.5 s, even on the frame the key is let go.
        [InlineData(RhKeys.Trigger.Hold, "d.125 .25 .25 .5 u.125 d.125 u.5", "0010001")]
        // Shift+key: Shift counts only at the press, and the release is judged on the key alone.
        [InlineData(RhKeys.Trigger.Release, "d.125 m.125 u.125 d.125 n.125 u.125", "000001")]
        public void ATriggerCountsOnlyOnTheFrameItsTimingIsMet(RhKeys.Trigger when, string steps, string fired)
        {
            Boot.Up();
            var key = Key("Timed", KeyCode.F8);
            key.Value = steps.Contains('m') ? new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift) : new KeyboardShortcut(KeyCode.F8);
            RhKeys.Register(key);
            RhKeys.Set(key, (int)when);
            var seen = new StringBuilder();
            try
            {
                // A long pause, then a whole second, so the times below add up exactly.
                Host.Frame(1f);
                Host.Frame(Mathf.Ceil(Time.unscaledTime) - Time.unscaledTime);
                foreach (var step in steps.Split(' '))
                {
                    if (step.Contains('d')) Host.PressKey(KeyCode.F8);
                    if (step.Contains('u')) Host.ReleaseKey(KeyCode.F8);
                    if (step.Contains('m')) Host.PressKey(KeyCode.LeftShift);
                    if (step.Contains('n')) Host.ReleaseKey(KeyCode.LeftShift);
                    Host.Frame(float.Parse(step.TrimStart('d', 'u', 'm', 'n'), System.Globalization.CultureInfo.InvariantCulture));
                    seen.Append(RhKeys.Fired(key) ? '1' : '0');
                }
                Assert.Equal(fired, seen.ToString());
            }
            finally
            {
                Host.ReleaseKey(KeyCode.F8);
                Host.ReleaseKey(KeyCode.LeftShift);
                RhKeys.Set(key, 0);
                key.Value = (KeyboardShortcut)key.DefaultValue;
                Host.Frame();
            }
        }
    }
}
