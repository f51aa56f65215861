/*
 * Tracks weighted loading steps and draws one overlay bar for them. It also holds the game's own
 * loading screen up after a world starts, until the local player has spawned and things settle.
 * Begin registers a step, may start a hold for the current Game, raises background loading
 * priority and makes sure the Runner exists; callers report through Step.Set and finish with
 * Step.End. Each LateUpdate the Runner checks Holding first and hides its cover while the hold
 * lasts. Otherwise it builds or refreshes the bar from Overall, or, once no step is open, clears
 * all steps and restores the priority. Three Harmony patches read Holding to keep the HUD loading
 * screen up, zero damage to the local player and block player input.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NorriDor
{
    // One full-screen loading cover for everything. Every loading job registers here as a named, weighted step; the cover reads all of them and shows one bar with the step that's running.
    public static class RhLoading
    {
        /// <summary>
        /// Every step from Begin stays here until the Runner sees none open and clears the list, so
        /// finished steps keep counting toward the total while others still run.
        /// </summary>
        private static readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// Unscaled time the local player was first seen during a hold; -1 means not yet seen.
        /// </summary>
        private static float spawnedAt = -1f;
        /// <summary>
        /// Unscaled time since which no step has been open during a hold; -1 while a step is open
        /// or outside a hold.
        /// </summary>
        private static float quietSince = -1f;

        // While the world is still arriving, the game's loading screen stays up.
        internal static bool Holding
        {
            // Answers true only for the Game that Begin recorded as holdGame. The hold ends after
            // two minutes, or when all of these are true: the player exists, no step is open, the
            // player has existed over 1.5 s, steps have been idle over 1 s, and either 15 fast
            // frames in a row have passed or idleness exceeds 3 s. Example: player seen at t=10,
            // last step ends at t=11 and frames stay slow; at t=14.1 quiet is 3.1, so the hold
            // ends.
            get
            {
                var game = Game.instance;

                // With no game, or a game other than the held one, nothing holds; after release
                // holdGame is null, so this branch answers every later read.
                if (game == null || game != holdGame)
                {
                    return false;
                }

                // True ends the hold: the property then returns false and clears
                // the state below. False keeps the game's loading screen up.
                bool release;

                // A world that never settles lifts the hold after two minutes.
                if (Time.unscaledTime - holdStart > 120f)
                {
                    release = true;
                }
                else if (Player.m_localPlayer == null)
                {
                    // No local player yet: keep holding and leave the timers untouched so they
                    // start only once it appears.
                    release = false;
                }
                else
                {
                    if (spawnedAt < 0f)
                    {
                        spawnedAt = Time.unscaledTime;
                    }

                    if (Active)
                    {
                        quietSince = -1f;
                    }
                    else
                    {
                        if (quietSince < 0f)
                        {
                            quietSince = Time.unscaledTime;
                        }
                    }

                    // Count the fast frames in a row; a slow one starts the count over.
                    if (smoothFrame != Time.frameCount)
                    {
                        // Holding is read several times per frame by the patches and the Runner;
                        // the frame guard keeps one frame from adding to the streak more than
                        // once.
                        smoothFrame = Time.frameCount;
                        smooth = Time.unscaledDeltaTime < 0.05f ? smooth + 1 : 0;
                    }

                    // While a step is open quietSince is -1 and this value is large, but the
                    // !Active test below blocks release in that case.
                    var quiet = Time.unscaledTime - quietSince;

                    release = !Active && Time.unscaledTime - spawnedAt > 1.5f && quiet > 1f && (smooth >= 15 || quiet > 3f);

                    // An enemy nearby lifts the screen at once.
                    if (!release && EnemyNear(Player.m_localPlayer))
                    {
                        release = true;
                        Plugin.Log?.LogInfo("Loading: an enemy is near, the loading screen lifts now.");
                    }
                }

                if (release)
                {
                    // holdDoneFor remembers the released game so Begin won't start a second hold
                    // for the same world; the timers and the streak reset for the next hold.
                    holdDoneFor = game;
                    holdGame = null;
                    spawnedAt = -1f;
                    quietSince = -1f;
                    smooth = 0;

                    Plugin.Log?.LogInfo("Loading: world ready, the loading screen lifts.");

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The Game that Begin saw starting before the local player existed; null when no hold
        /// runs.
        /// </summary>
        private static Game holdGame;
        private static Game holdDoneFor;
        /// <summary>
        /// Unscaled time the hold began, used for the two-minute limit.
        /// </summary>
        private static float holdStart;

        /// <summary>
        /// Count of consecutive frames shorter than 0.05 s; one slower frame resets it to zero.
        /// </summary>
        private static int smooth;
        /// <summary>
        /// Frame number last counted into smooth.
        /// </summary>
        private static int smoothFrame;

        /// <summary>
        /// Whether Begin raised Application.backgroundLoadingPriority; savedPriority holds the
        /// value Unboost restores.
        /// </summary>
        private static bool boosted;
        private static ThreadPriority savedPriority;
        /// <summary>
        /// EnemyNear caches its answer in enemyNear and rescans at most once every 0.25 s of
        /// unscaled time.
        /// </summary>
        private static float nextEnemyCheck;
        private static bool enemyNear;

        /// <summary>
        /// Handle returned by Begin. Its weight sets its share of the bar, and its progress (0..1)
        /// sets how much of that share is filled.
        /// </summary>
        public sealed class Step
        {
            public string Label { get; internal set; }
            internal float weight;
            internal float progress;
            internal bool done;

            /// <summary>
            /// Progress is clamped to 0..1, and a null or empty label keeps the current one. Set
            /// does not check done.
            /// </summary>
            public void Set(float progress, string label = null)
            {
                this.progress = Mathf.Clamp01(progress);
                if (!string.IsNullOrEmpty(label))
                {
                    Label = label;
                }
            }

            /// <summary>
            /// Marks the step finished and fills it; repeat calls do nothing. Once every step is
            /// done, Active turns false and the Runner tears down the cover.
            /// </summary>
            public void End()
            {
                if (done)
                {
                    return;
                }
                done = true;
                progress = 1f;
            }
        }

        // Keeps the game's own loading screen up and raised while the hold lasts.
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        internal static class HudHold
        {
            /// <summary>
            /// The canvas on the loading screen that Lift raised; it is found or added once and
            /// then reused.
            /// </summary>
            private static Canvas lifted;

            /// <summary>
            /// While holding with a player, the original UpdateBlackScreen is skipped and the
            /// loading screen is forced visible and opaque on each call. Without a player or a
            /// loading screen, the game's own method runs.
            /// </summary>
            private static bool Prefix(Hud __instance, Player player)
            {
                if (!Holding || player == null)
                {
                    return true;
                }

                var ls = __instance.m_loadingScreen;

                if (ls == null)
                {
                    return true;
                }

                ls.gameObject.SetActive(true);
                ls.alpha = 1f;

                if (__instance.m_loadingProgress != null)
                {
                    __instance.m_loadingProgress.SetActive(true);
                }

                Lift(ls);

                return false;
            }

            /// <summary>
            /// Puts the loading screen on override sorting order 31990, below the cover canvas's
            /// 32000, so the cover draws over it once shown. It only writes when the values differ.
            /// </summary>
            private static void Lift(CanvasGroup ls)
            {
                if (lifted == null)
                {
                    lifted = ls.GetComponent<Canvas>() ?? ls.gameObject.AddComponent<Canvas>();
                }

                if (!lifted.overrideSorting || lifted.sortingOrder != 31990)
                {
                    lifted.overrideSorting = true;
                    lifted.sortingOrder = 31990;
                }
            }

            // The raised canvas goes back to the game's sorting once its screen is hidden or faded out.
            internal static void SettleLift()
            {
                if (lifted == null || !lifted.overrideSorting)
                {
                    return;
                }

                // Called by the Runner each frame the hold is off. The override is dropped when
                // the canvas has no CanvasGroup, is inactive, or has faded under alpha 0.01, so a
                // fading screen stays raised until it is nearly gone.
                var cg = lifted.GetComponent<CanvasGroup>();
                if (cg == null || !lifted.gameObject.activeInHierarchy || cg.alpha < 0.01f)
                {
                    lifted.overrideSorting = false;
                }
            }
        }

        // While the loading screen holds, no hit counts against the local player.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class DamageHold
        {
            /// <summary>
            /// Runs before the damage RPC on every character, but only alters hits on the local
            /// player while holding: damage is scaled by zero, and push and stagger are removed.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance != Player.m_localPlayer || !Holding)
                {
                    return;
                }

                hit.ApplyModifier(0f);
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }
        }

        /// <summary>
        /// While holding, a true TakeInput result becomes false so the player can't act behind the
        /// loading screen.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        internal static class InputHold
        {
            private static void Postfix(ref bool __result)
            {
                if (__result && Holding)
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// True while any registered step hasn't ended; with no steps it is false.
        /// </summary>
        public static bool Active
        {
            get
            {
                foreach (var step in steps)
                {
                    if (!step.done)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Starts a hold only when a Game exists, no hold runs, this game was not already released
        /// and the local player hasn't spawned, so steps begun mid-session add a bar without
        /// holding. Weight is floored at 0.01, so a zero or negative weight still counts. Priority
        /// is raised on the first step of a batch and restored by Unboost when all steps end.
        /// </summary>
        public static Step Begin(string label, float weight = 1f)
        {
            var game = Game.instance;

            if (game != null && holdGame == null && holdDoneFor != game && Player.m_localPlayer == null)
            {
                holdGame = game;
                holdStart = Time.unscaledTime;
                spawnedAt = -1f;
            }

            var step = new Step { Label = label, weight = Mathf.Max(0.01f, weight) };
            steps.Add(step);

            Plugin.Log?.LogInfo("Loading: " + label);

            if (!boosted)
            {
                savedPriority = Application.backgroundLoadingPriority;
                Application.backgroundLoadingPriority = ThreadPriority.High;
                boosted = true;
            }

            // Creates the Runner on first use; later calls return at once.
            Runner.Ensure();

            return step;
        }

        /// <summary>
        /// Restores the saved priority; does nothing if Begin never raised it.
        /// </summary>
        private static void Unboost()
        {
            if (!boosted)
            {
                return;
            }

            Application.backgroundLoadingPriority = savedPriority;
            boosted = false;
        }

        /// <summary>
        /// Gives the weighted average of progress over all steps, done or not, plus the label of
        /// the first step in list order that is still open (null if none). Example: weights 1 and 3
        /// with progress 1 and 0.5 give (1 + 1.5) / 4 = 0.625.
        /// </summary>
        internal static void Overall(out float progress, out string label)
        {
            float total = 0f;
            float done = 0f;
            label = null;

            foreach (var step in steps)
            {
                total += step.weight;
                done += step.weight * step.progress;
                if (label == null && !step.done)
                {
                    label = step.Label;
                }
            }

            // Only an empty list gives a zero total, since every weight is at least 0.01.
            progress = total > 0f ? done / total : 0f;
        }

        /// <summary>
        /// A null player gives false. Otherwise it returns the cached answer until 0.25 s have
        /// passed, then scans every character for a living enemy of the player.
        /// </summary>
        private static bool EnemyNear(Player p)
        {
            if (p == null)
            {
                return false;
            }

            if (Time.unscaledTime < nextEnemyCheck)
            {
                return enemyNear;
            }
            nextEnemyCheck = Time.unscaledTime + 0.25f;

            // Living enemies within 30 m.
            enemyNear = false;
            var at = p.transform.position;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch == p || ch.IsDead() || !BaseAI.IsEnemy(p, ch))
                {
                    continue;
                }

                var diff = ch.transform.position - at;
                // Compares squared distance against 900 (30 m squared) to avoid a square root.
                if (diff.sqrMagnitude < 900f)
                {
                    enemyNear = true;
                    break;
                }
            }

            return enemyNear;
        }

        // The cover: created on demand, gone once every step is done. DontDestroyOnLoad so it survives the world switch; its own canvas sits above everything else the game draws.
        internal sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// The single Runner; Ensure creates it on an object kept across scene loads.
            /// </summary>
            private static Runner instance;
            private GameObject root;
            private Image fill;
            private TextMeshProUGUI label;
            private TextMeshProUGUI percent;
            private Image gem;
            private float pulse;

            /// <summary>
            /// The look the current cover was built for; null forces a rebuild, which a theme
            /// change triggers through the Changed handler.
            /// </summary>
            private RhTheme.Look? builtFor;
            private string shownLabel;
            /// <summary>
            /// Limits rebuild attempts to one every 0.25 s while no usable font is loaded.
            /// </summary>
            private float nextFontCheck;

            public static void Ensure()
            {
                if (instance != null)
                {
                    return;
                }
                var go = new GameObject("NorriDor_Loading");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Runner>();

                // Registered once, together with the Runner, so a theme switch rebuilds the cover
                // in the next LateUpdate.
                RhTheme.Changed += () =>
                {
                    if (instance != null)
                    {
                        instance.builtFor = null;
                    }
                };
            }

            /// <summary>
            /// Progress last written to the bar; -1 forces an update after each build.
            /// </summary>
            private float shown = -1f;

            /// <summary>
            /// Order matters here. While holding, the cover is destroyed so the game's raised
            /// loading screen shows instead. After the hold, SettleLift runs; then, with no open
            /// step, everything is cleared and priority restored. Otherwise the cover is built if
            /// needed and the bar refreshed.
            /// </summary>
            private void LateUpdate()
            {
                if (Holding)
                {
                    if (root != null)
                    {
                        Destroy(root);
                        root = null;
                        builtFor = null;
                    }
                    return;
                }

                HudHold.SettleLift();

                if (!Active)
                {
                    if (root != null)
                    {
                        Destroy(root);
                        root = null;
                        builtFor = null;
                    }

                    // Clearing finished steps here makes the next batch of Begin calls start from
                    // zero instead of averaging in old steps.
                    steps.Clear();
                    Unboost();
                    return;
                }

                // Without the theme, the Bravilor look is used.
                var look = RhTheme.Present ? RhTheme.Current : RhTheme.Look.Bravilor;

                // Rebuilds when there is no cover, the look changed, or the fill image is gone.
                if (root == null || builtFor != look || fill == null)
                {
                    if (Time.unscaledTime < nextFontCheck)
                    {
                        return;
                    }
                    nextFontCheck = Time.unscaledTime + 0.25f;

                    // Wait until a font asset exists.
                    if (DefaultFont() == null)
                    {
                        return;
                    }

                    Build(look);
                }

                // The gem pulses on its own.
                if (gem != null)
                {
                    pulse += Time.unscaledDeltaTime;
                    var c = gem.color;
                    // Alpha swings between 0.2 and 1.0, with pulse advancing in unscaled seconds
                    // and the sine taking three radians per second.
                    c.a = 0.6f + 0.4f * Mathf.Sin(pulse * 3f);
                    gem.color = c;
                }

                Overall(out var progress, out var text);
                // Skips UI writes when progress moved less than 0.2 % and the label is unchanged.
                if (Mathf.Abs(progress - shown) < 0.002f && text == shownLabel)
                {
                    return;
                }

                shown = progress;
                shownLabel = text;
                fill.fillAmount = progress;
                // A null label means Overall found no open step; the fallback text takes its
                // place.
                label.text = text ?? "Entering the world";
                if (percent != null)
                {
                    percent.text = Mathf.RoundToInt(progress * 100f) + "%";
                }
            }

            // Two pictures: Elden Ring a thin bar in the bottom-right corner with the step above it; the other look a centred gilded bar with a gem, the step's name and the percentage.
            private void Build(RhTheme.Look look)
            {
                // Each build destroys the previous root and every texture and sprite Shape made,
                // then creates a screen-space overlay canvas at sorting order 32000, scaled to a
                // 1080-high reference. The early return for the EldenRing look leaves gem and
                // percent null, which LateUpdate checks.
                if (root != null)
                {
                    Destroy(root);
                }
                // Destroying the root leaves the textures and sprites made for it, so the last ones go here.
                foreach (var m in made) { Destroy(m.texture); Destroy(m); }
                made.Clear();

                builtFor = look;
                shown = -1f;

                root = new GameObject("NorriDor_LoadingCover");
                root.transform.SetParent(transform, false);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32000;

                var scaler = root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 1f;

                root.AddComponent<GraphicRaycaster>();

                // h converts 1080-reference units to real pixels so the generated sprites match
                // on-screen size; at 2160 px tall, h is 2 and line is 4 px.
                var h = Screen.height / 1080f;
                Color gold = RhTheme.Gold, ink = RhTheme.Text, muted = RhTheme.Muted;

                var back = Rect("Back", root.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();

                // Elden Ring goes pure black.
                back.color = look == RhTheme.Look.EldenRing
                    ? Color.black
                    : new Color(0.02f, 0.02f, 0.025f, 1f);
                // The backdrop takes raycasts so clicks don't reach UI underneath it.
                back.raycastTarget = true;

                var centred = new Vector2(0.5f, 0.5f);
                // Bar thickness in real pixels, at least 1.
                var line = Mathf.Max(1, Mathf.RoundToInt(2f * h));

                RectTransform bar;
                Sprite s;

                if (look == RhTheme.Look.EldenRing)
                {
                    gem = null;

                    percent = null;

                    bar = Rect("Bar", root.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-520f, 70f), new Vector2(-80f, 71f));
                    s = Pill(Mathf.RoundToInt(440f * h), Mathf.Max(1, Mathf.RoundToInt(1f * h)), 0);
                    Track(bar, new Color(muted.r, muted.g, muted.b, 0.25f), s);
                    fill = Fill(bar, new Color(ink.r, ink.g, ink.b, 0.85f), s);

                    label = Label(root.transform, new Vector2(1f, 0f), new Vector2(-620f, 78f), new Vector2(-80f, 112f), RhTheme.BodyFont, 22f, ink, TextAlignmentOptions.BottomRight);
                    label.characterSpacing = 2f;

                    return;
                }

                gem = Rect("Gem", root.transform, centred, centred, new Vector2(-5, 37), new Vector2(5, 47)).gameObject.AddComponent<Image>();
                gem.transform.localRotation = Quaternion.Euler(0, 0, 45);
                gem.color = gold;
                gem.raycastTarget = false;

                label = Label(root.transform, centred, new Vector2(-500, -40), new Vector2(500, 0), RhTheme.HeadingFont, 26f, gold, TextAlignmentOptions.Center);
                label.characterSpacing = 8f;

                bar = Rect("Bar", root.transform, centred, centred, new Vector2(-180, -58 - line / h / 2f), new Vector2(180, -58 + line / h / 2f));
                // A radius of half the thickness rounds the ends into a pill.
                s = Pill(Mathf.RoundToInt(360f * h), line, line / 2);
                Track(bar, new Color(gold.r, gold.g, gold.b, 0.18f), s);
                fill = Fill(bar, gold, s);

                percent = Label(root.transform, centred, new Vector2(-100, -92), new Vector2(100, -68), RhTheme.BodyFont, 16f, muted, TextAlignmentOptions.Center);
            }

            /// <summary>
            /// Creates a child RectTransform with the given anchors; offsets are relative to the
            /// anchors, in the scaler's reference units.
            /// </summary>
            private static RectTransform Rect(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var r = (RectTransform)go.transform;
                r.anchorMin = aMin;
                r.anchorMax = aMax;
                r.offsetMin = oMin;
                r.offsetMax = oMax;
                return r;
            }

            private static void Track(RectTransform bar, Color c, Sprite s)
            {
                var img = bar.gameObject.AddComponent<Image>();
                img.sprite = s;
                img.color = c;
                img.raycastTarget = false;
            }

            /// <summary>
            /// A horizontal filled image that starts empty; LateUpdate drives its fillAmount with
            /// overall progress.
            /// </summary>
            private static Image Fill(RectTransform bar, Color c, Sprite s)
            {
                var img = Rect("Fill", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
                img.sprite = s;
                img.color = c;
                img.raycastTarget = false;
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Horizontal;
                img.fillOrigin = 0;
                img.fillAmount = 0f;
                return img;
            }

            /// <summary>
            /// Falls back to DefaultFont when the theme font is null; if that is null too, the
            /// component keeps its own default font.
            /// </summary>
            private static TextMeshProUGUI Label(Transform parent, Vector2 anchor, Vector2 oMin, Vector2 oMax, TMP_FontAsset font, float size, Color c, TextAlignmentOptions align)
            {
                var r = Rect("Label", parent, anchor, anchor, oMin, oMax);
                var label = r.gameObject.AddComponent<TextMeshProUGUI>();
                var f = font ?? DefaultFont();
                if (f != null)
                {
                    label.font = f;
                }
                label.fontSize = size;
                label.color = c;
                label.alignment = align;
                label.raycastTarget = false;
                label.enableWordWrapping = false;
                return label;
            }

            // Any loaded font asset with an atlas and material; the game's Averia face is preferred.
            private static TMP_FontAsset DefaultFont()
            {
                // Skips font assets without an atlas or material. Returns the first whose name
                // contains the preferred face, else the first usable one, else null, which makes
                // LateUpdate wait.
                TMP_FontAsset fallback = null;
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (f == null || f.atlasTexture == null || f.material == null)
                    {
                        continue;
                    }
                    if (f.name.Contains("Averia"))
                    {
                        return f;
                    }
                    if (fallback == null)
                    {
                        fallback = f;
                    }
                }
                return fallback;
            }

            private static Sprite Pill(int w, int h, int r)
            {
                return Shape(w, h, r, 0);
            }

            /// <summary>
            /// Draws an anti-aliased white rounded rectangle into a new texture, taking each
            /// pixel's alpha from Inside at the pixel centre; with line &gt; 0 the inner shape is
            /// cut away, leaving an outline that wide. Sizes are floored to 2 by 1 and the radius
            /// clamped to half the shorter side. The sprite goes into made so the next Build frees
            /// it.
            /// </summary>
            private static Sprite Shape(int w, int h, int r, int line)
            {
                w = Mathf.Max(2, w);
                h = Mathf.Max(1, h);
                r = Mathf.Clamp(r, 0, Mathf.Min(w, h) / 2);

                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float v = Inside(x + 0.5f, y + 0.5f, w, h, r);
                        if (line > 0)
                        {
                            v = Mathf.Min(v, 1f - Inside(x + 0.5f - line, y + 0.5f - line, w - 2 * line, h - 2 * line, Mathf.Max(0, r - line)));
                        }
                        px[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(v) * 255f));
                    }
                }
                tex.SetPixels32(px);
                // Passing true for makeNoLongerReadable uploads the texture and drops the CPU copy
                // of its pixels.
                tex.Apply(false, true);
                var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
                made.Add(sprite);
                return sprite;
            }

            private static readonly List<Sprite> made = new List<Sprite>();

            /// <summary>
            /// Signed-distance coverage of a rounded rectangle: d is negative inside and positive
            /// outside, and 0.5 - d clamped gives a one-pixel soft edge. Example: w 10, h 4, r 2 at
            /// corner pixel (0.5, 0.5): dx = 1.5, dy = 1.5, d = 2.121 - 2 = 0.121, so coverage is
            /// 0.379.
            /// </summary>
            private static float Inside(float x, float y, float w, float h, float r)
            {
                // An empty shape covers nothing.
                if (w <= 0f || h <= 0f)
                {
                    return 0f;
                }
                float dx = Mathf.Abs(x - w / 2f) - (w / 2f - r);
                float dy = Mathf.Abs(y - h / 2f) - (h / 2f - r);
                float d = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                return Mathf.Clamp01(0.5f - d);
            }
        }
    }
}
