using System;
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

namespace NorriDor.Tests
{
    public class LocTests
    {
        // The player picks `lang` with `json` (or no file) in the plug-in's translations folder; afterwards English, no file.
        static void In(string lang, string json, Action check)
        {
            var dir = Path.Combine(Path.GetDirectoryName(Boot.Info.Location), "translations");
            var file = Path.Combine(Directory.CreateDirectory(dir).FullName, lang + ".json");
            if (json != null) File.WriteAllText(file, json.Replace('\'', '"'));
            try
            {
                Localization.instance.SetLanguage(lang);
                Host.Frame();
                check();
            }
            finally
            {
                Localization.instance.SetLanguage("English");
                File.Delete(file);
                Host.Frame();
            }
        }

        [Fact]
        public void TheChosenLanguagesFileTranslatesCallsTheGameAndTextOnScreen()
        {
            Boot.Up();
            var go = new GameObject("loc label", typeof(RectTransform));
            var label = go.AddComponent<TextMeshProUGUI>();
            label.textWrappingMode = TextWrappingModes.NoWrap;
            try
            {
                In("Lockisch", "{'Back': 'Zurueck zum Anfang', 'Found {0} runes': '{0} Runen gefunden', 'Yes': 'Ja'}", () =>
                {
                    Assert.Equal("Zurueck zum Anfang", RhLoc.T("Back"));
                    Assert.Equal("  Ja\n", RhLoc.T("  Yes\n"));
                    Assert.Equal("3 Runen gefunden", RhLoc.T("Found 3 runes"));
                    Assert.Equal("Ja\nMaybe", RhLoc.T("Yes\nMaybe"));
                    Assert.Equal("Ja", Localization.instance.Localize("$menu_yes"));
                    label.text = "Back";
                    Host.Frame(1f);
                    Host.Frame();
                    Assert.Equal("Zurueck zum Anfang", label.text);
                    Assert.True(label.enableAutoSizing);
                    Assert.Equal(36f, label.fontSizeMax);
                });
                foreach (var lang in new[] { "English", "Lockisch-without-file" })
                    In(lang, null, () =>
                    {
                        label.text = "Back";
                        Host.Frames(2, 1f);
                        Assert.Equal("Back", label.text);
                        Assert.Equal("Yes", RhLoc.T("Yes"));
                    });
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
                Host.Frame();
            }
        }

        const string Templates = "{'{0} runes': '{0} Runen', 'Found {0} runes': '{0} Runen gefunden', 'Bow': 'Bogen', "
            + "'{0} is ready': '{0} ist bereit', '{0} of {1}': '{1} von {0}', '{0} left': '{0} übrig {2}', "
            + "'Step {1}': 'Schritt {1}', 'Cost (x{0})?': 'Kosten (x{0})?'}";

        [Theory]
        // The scanner: escapes, \u in either case, any other escape as itself; a repeated key keeps its last
        // value; the value is the next string after the colon, even inside braces; a broken escape drops the file.
        [InlineData(@"{'Say \'hi\'': 'Sag \'hallo\'\t\\\n\/ \u00fc\u00DF'}", "Say \"hi\"", "Sag \"hallo\"\t\\\n/ üß")]
        [InlineData("{'Yes': 'Ja', 'Yes': 'Jawohl'}", "Yes", "Jawohl")]
        [InlineData("{'Menu': {'Yes': 'Ja'}}", "Menu", "Yes")]
        [InlineData(@"{'Yes': 'Ja', 'No': 'N\u12'}", "Yes", "Yes")]
        // Templates: the longest wins, a captured key is translated, placeholders reorder, one without a
        // capture stays, only keys with {0} are templates, and the rest of the key is matched literally.
        [InlineData(Templates, "Found 3 runes", "3 Runen gefunden")]
        [InlineData(Templates, "Bow is ready", "Bogen ist bereit")]
        [InlineData(Templates, "3 of 5", "5 von 3")]
        [InlineData(Templates, "3 left", "3 übrig {2}")]
        [InlineData(Templates, "Step 7", "Step 7")]
        [InlineData(Templates, "Cost (x5)?", "Kosten (x5)?")]
        // A template matches within one line, so each line of a multi-line text is translated.
        [InlineData(Templates, "Bow\n3 runes", "Bogen\n3 Runen")]
        public void FileLinesAreScannedAndTemplatesMatchedAsWritten(string json, string en, string expected)
        {
            Boot.Up();
            In("Lockisch-" + (json.GetHashCode() & 0x7fffffff), json, () => Assert.Equal(expected, RhLoc.T(en)));
        }
    }
}
