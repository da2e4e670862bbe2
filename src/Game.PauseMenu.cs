/*
 * Draws the pause overlay with immediate-mode GUI: a dimming layer, then either a quit
 * confirmation, the pause button column, or a tabbed options window with Party, Audio, Game and
 * Order tabs. Audio and game settings are written to their static owners, and volumes to
 * PlayerPrefs, the moment they change. Party names are edited in place and are only trimmed,
 * defaulted and saved when CloseOptions runs, which relies on LoadNames having filled defaultNames
 * first. The rest sets up a scripted scene at (5,9) on map 84, gated on VM flags (10,153) and
 * (11,153). Its builders record what they create in pitBraziers, nergalFolk and nergalStatic, and
 * NergalRestore undoes the pixel-light and renderer changes.
 */
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>Width and height of the 1280 x 720 canvas the menus are laid out on.</summary>
        const float w = 1280f, h = 720f;

        /// <summary>The ESC menu: over a paused world, drawn last so it sits on top.</summary>
        void DrawPause()
        {
            // The shade runs from x = -2000 to 3300, far past the 1280-wide canvas, so it still
            // covers any area to the left or right of the canvas.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, h + 20), shadeTex);

            // The confirmation replaces the whole pause menu for this frame; returning here skips
            // every other control.
            if (confirmQuit) { DrawQuitConfirm(); return; }

            // OPTIONS is a big window but not full screen - the world still shows around it
            var box = optionsOpen ? new Rect(w * 0.5f - 230, 80, 460, 560)
                                  : new Rect(w * 0.5f - 210, 80, 420, 546);
            Box(box);
            Box(box);
            GUI.Label(new Rect(box.x, box.y + 14, box.width, 50), optionsOpen ? "Options" : "Paused",
                new GUIStyle(title) { fontSize = 36 });

            if (!optionsOpen)
            {
                // Buttons are 52 high and 66 apart, starting 90 below the box top; the last one,
                // at 420, ends at 472, inside the 546-high box.
                if (GUI.Button(new Rect(box.x + 60, box.y + 90, box.width - 120, 52), "Resume", button))
                    SetPaused(false);
                // The same slot screen serves both actions; true opens it for saving and false for
                // loading.
                if (GUI.Button(new Rect(box.x + 60, box.y + 156, box.width - 120, 52), "Save game", button))
                    OpenSlots(true);
                if (GUI.Button(new Rect(box.x + 60, box.y + 222, box.width - 120, 52), "Load game", button))
                    OpenSlots(false);
                if (GUI.Button(new Rect(box.x + 60, box.y + 288, box.width - 120, 52), "Options", button))
                    optionsOpen = true;
                if (GUI.Button(new Rect(box.x + 60, box.y + 354, box.width - 120, 52), "Read the manual (PDF)", button))
                    OpenManual();
                if (GUI.Button(new Rect(box.x + 60, box.y + 420, box.width - 120, 52), "Quit game", button))
                    confirmQuit = true;
                // realtimeSinceStartup keeps advancing regardless of Time.timeScale, so the note
                // expires on schedule even while world time is stopped.
                if (manualNote.Length > 0 && Time.realtimeSinceStartup < manualNoteUntil)
                    GUI.Label(new Rect(box.x + 20, box.y + 476, box.width - 40, 22), manualNote,
                        new GUIStyle(small){ alignment = TextAnchor.MiddleCenter, wordWrap = true });
                var foot = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(box.x, box.y + 506, box.width, 28), "Esc to resume", foot);
                // Returning here keeps the options body and its Back button from drawing under the
                // pause buttons.
                return;
            }

            // ----- OPTIONS -----
            float px = box.x + 40, pw = box.width - 80;
            // The array index is the optionsTab value: 1 is Audio, 2 is Game, 3 is Order, and
            // anything else (0) falls through to Party names.
            string[] tabs = { "Party", "Audio", "Game", "Order" };
            for (int t = 0; t < 4; t++)
            {
                // Tints the selected tab gold; the colour goes back to white after each button so
                // the tint doesn't leak into later controls.
                GUI.color = optionsTab == t ? new Color(1f, 0.9f, 0.5f) : Color.white;
                // In the 460-wide options box pw is 380, so each tab gets a 95 px slot and a 89 px
                // button, leaving a 6 px gap.
                if (GUI.Button(new Rect(px + t * (pw / 4), box.y + 66, pw / 4 - 6, 34), tabs[t], button))
                {
                    optionsTab = t;
                    GUI.FocusControl(null); // clicking off the name box keeps what was typed
                }
                GUI.color = Color.white;
            }

            // Content starts 12 px below the tab row, which ends at box.y + 100.
            float y = box.y + 112;

            // Toggles: white text. GUI.Toggle won't take an explicit label color, so hang a
            // toggle style off the engine default with every state's text colour set.
            if (togStyle == null)
            {
                // Built on first draw and cached afterwards, since GUI.skin can only be read
                // during a GUI call.
                togStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 16 };
                var white = new Color(0.92f, 0.90f, 0.85f);
                togStyle.normal.textColor = togStyle.hover.textColor = togStyle.active.textColor
                    = togStyle.focused.textColor = togStyle.onNormal.textColor = togStyle.onHover.textColor
                    = togStyle.onActive.textColor = togStyle.onFocused.textColor = white;
            }
            if (optionsTab == 1)
            {
                // master first - it sits over the individual sliders below it
                GUI.Label(new Rect(px, y, pw, 24), "Master volume   " + Mathf.RoundToInt(Sfx.Master * 100) + "%", small);
                float m = GUI.HorizontalSlider(new Rect(px, y + 26, pw, 20), Sfx.Master, 0f, 1f);
                // Writes and persists only when the slider really moved, so PlayerPrefs isn't
                // rewritten on every GUI event.
                if (!Mathf.Approximately(m, Sfx.Master))
                {
                    Sfx.Master = m;
                    PlayerPrefs.SetFloat("masterVol", m);
                }

                GUI.Label(new Rect(px, y + 56, pw, 24), "Music volume   " + Mathf.RoundToInt(Music.Volume * 100) + "%", small);
                float v = GUI.HorizontalSlider(new Rect(px, y + 82, pw, 20), Music.Volume, 0f, 1f);
                if (!Mathf.Approximately(v, Music.Volume))
                {
                    Music.Volume = v;
                    PlayerPrefs.SetFloat("musicVol", v);
                }
                GUI.Label(new Rect(px, y + 112, pw, 24), "Effects volume   " + Mathf.RoundToInt(Sfx.Volume * 100) + "%", small);
                float s = GUI.HorizontalSlider(new Rect(px, y + 138, pw, 20), Sfx.Volume, 0f, 1f);
                if (!Mathf.Approximately(s, Sfx.Volume))
                {
                    Sfx.Volume = s;
                    PlayerPrefs.SetFloat("sfxVol", s);
                }
                GUI.Label(new Rect(px, y + 168, pw, 24), "Ambience volume (wind, water, crowds)   " + Mathf.RoundToInt(Ambience.Volume * 100) + "%", small);
                float am = GUI.HorizontalSlider(new Rect(px, y + 194, pw, 20), Ambience.Volume, 0f, 1f);
                if (!Mathf.Approximately(am, Ambience.Volume))
                {
                    Ambience.Volume = am;
                    PlayerPrefs.SetFloat("ambVol", am);
                }
                // Tog returns the new state; the property is only assigned on a change, and mutes
                // are not written to PlayerPrefs here.
                bool mu = Tog(new Rect(px, y + 234, pw, 28), Music.Muted, "Mute music (M)");
                if (mu != Music.Muted) Music.Muted = mu;
                bool sf = Tog(new Rect(px, y + 266, pw, 28), Sfx.Muted, "Mute effects + ambience (X)");
                if (sf != Sfx.Muted) Sfx.Muted = sf;
            }
            else if (optionsTab == 2)
            {
                bool fs = Screen.fullScreen;
                bool fs2 = Tog(new Rect(px, y, pw, 28), fs, "Fullscreen");
                // Fullscreen on switches to FullScreenWindow (borderless) mode, not exclusive
                // fullscreen.
                if (fs2 != fs) Screen.fullScreenMode = fs2 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
                bool fl = Tog(new Rect(px, y + 36, pw, 28), SkyDirector.Flashes, "Lightning flashes in storms");
                if (fl != SkyDirector.Flashes) SkyDirector.Flashes = fl;
                bool ag = Tog(new Rect(px, y + 72, pw, 28), Assisted, "Assisted mode (journal guide + hints)");
                if (ag != Assisted) Assisted = ag;
                GUI.Label(new Rect(px + 26, y + 100, pw - 26, 22),
                    "Journal Guide, expandable Story steps, hints at key places.",
                    new GUIStyle(small){ fontSize = 12 });
                bool pd = Tog(new Rect(px, y + 136, pw, 28), Permadeath, "Permadeath (fallen heroes stay dead)");
                if (pd != Permadeath) Permadeath = pd;
                GUI.Label(new Rect(px + 26, y + 164, pw - 26, 22),
                    "Off by default. If every hero falls, the run ends.",
                    new GUIStyle(small){ fontSize = 13 });
                bool sh = Tog(new Rect(px, y + 200, pw, 28), UpdateChecker.SharingEnabled,
                    "Share anonymous usage stats");
                if (sh != UpdateChecker.SharingEnabled) UpdateChecker.SharingEnabled = sh;
                GUI.Label(new Rect(px + 26, y + 228, pw - 26, 22),
                    "version, play time, top level, map - no names, no personal data",
                    new GUIStyle(small){ fontSize = 12 });
            }
            else if (optionsTab == 3)
            {
                DrawOrderOptions(px, y, pw);
            }
            else
            {
                GUI.Label(new Rect(px, y, pw - 110, 26), "Party names", bold);
                // The loop stops at the shorter array, so heroes without a default keep their
                // current names; nothing is saved until CloseOptions.
                if (GUI.Button(new Rect(px + pw - 100, y, 100, 28), "Reset", small))
                    for (int i = 0; i < party.Length && i < defaultNames.Length; i++)
                        party[i].name = defaultNames[i];
                // One row per hero, 36 px apart, below the header line.
                for (int i = 0; i < party.Length; i++)
                {
                    GUI.color = party[i].color;
                    GUI.Label(new Rect(px, y + 36 + i * 36, 90, 28), "Hero " + (i + 1), small);
                    GUI.color = Color.white;
                    // Typing is limited to 16 characters and goes straight into the hero; an empty
                    // name is only replaced by its default when options close.
                    party[i].name = GUI.TextField(new Rect(px + 90, y + 36 + i * 36, pw - 90, 28),
                        party[i].name, 16, button);
                }
            }

            // Back sits 52 px above the box bottom; CloseOptions also commits the party names.
            if (GUI.Button(new Rect(box.x + 60, box.yMax - 52, box.width - 120, 40), "Back", button))
                CloseOptions();
        }

        /// <summary>
        /// Draws a 30-wide checkbox with no content, the label beside it, and an invisible button
        /// over the label, so clicking the text also flips the value. The button flips from the
        /// incoming value on, so a label click returns !on even though the checkbox itself was not
        /// touched.
        /// </summary>
        bool Tog(Rect r, bool on, string text)
        {
            bool now = GUI.Toggle(new Rect(r.x, r.y, 30, r.height), on, GUIContent.none, togStyle);
            GUI.Label(new Rect(r.x + 32, r.y, r.width - 32, r.height), text, small);
            if (GUI.Button(new Rect(r.x + 32, r.y, r.width - 32, r.height), GUIContent.none, GUIStyle.none))
                now = !on;
            return now;
        }

        void DrawQuitConfirm()
        {
            // Centred on the 1280 x 720 canvas: 480 x 240 at (400, 220).
            var box = new Rect(w * 0.5f - 240, h * 0.5f - 140, 480, 240);
            Box(box);
            Box(box);
            GUI.Label(new Rect(box.x, box.y + 18, box.width, 50), "Quit game?", new GUIStyle(title) { fontSize = 36 });
            var msg = new GUIStyle(body) { alignment = TextAnchor.UpperCenter, fontSize = 18 };
            GUI.Label(new Rect(box.x + 30, box.y + 80, box.width - 60, 70),
                "Are you sure you want to quit?\nAnything since you started will be lost.", msg);
            if (GUI.Button(new Rect(box.x + 40, box.y + 160, 190, 52), "Yes, Quit", button)) QuitGame();
            // Clearing the flag brings back the pause menu on the next frame.
            if (GUI.Button(new Rect(box.x + 250, box.y + 160, 190, 52), "No, Go Back", button)) confirmQuit = false;
        }

        /// <summary>Party names: the editable names, kept separate from the defaults so the
        /// Reset button can put them back. Stored per hero in PlayerPrefs.</summary>
        void LoadNames()
        {
            // Defaults are captured from the party's current names before any saved name replaces
            // them. Calling this again after saved names were applied would make those names the
            // new defaults.
            defaultNames = new string[party.Length];
            for (int i = 0; i < party.Length; i++)
            {
                defaultNames[i] = party[i].name;
                // Each hero has its own key, "heroName" plus the index; a missing or
                // whitespace-only entry leaves the current name in place.
                string n = PlayerPrefs.GetString("heroName" + i, "");
                if (n.Trim().Length > 0) party[i].name = n.Trim();
            }
        }

        void CloseOptions()
        {
            optionsOpen = false;
            // Drops keyboard focus from any name field before the names are read and stored.
            GUI.FocusControl(null);
            for (int i = 0; i < party.Length; i++)
            {
                // A null or blank name falls back to that hero's default. A hero past the end of
                // defaultNames keeps the empty string.
                string n = (party[i].name ?? "").Trim();
                if (n.Length == 0 && i < defaultNames.Length) n = defaultNames[i];
                party[i].name = n;
                PlayerPrefs.SetString("heroName" + i, n);
            }
            // Flushes to disk every pending PlayerPrefs write, including the volume values set
            // while the options were open.
            PlayerPrefs.Save();
        }

        /// <summary>Put pixel lights back to what the scene came in with and show the hidden renderers again.</summary>
        public void NergalRestore()
        {
            // -1 means no pixel-light count is stored; resetting it to -1 makes a second call
            // leave QualitySettings alone.
            if (nergalPixelLights >= 0)
            {
                QualitySettings.pixelLightCount = nergalPixelLights;
                nergalPixelLights = -1;
            }
            // Entries destroyed since they were hidden compare equal to null and are skipped; the
            // list is emptied either way.
            foreach (var r in nergalHidden)
                if (r != null) r.enabled = true;
            nergalHidden.Clear();
        }

        /// <summary>The stronghold scene is due at (5,9) on map 84, outside the arena,
        /// until both of its flags are set.</summary>
        bool NergalDue(int x, int y)
        {
            // Due while either flag is still unset, so the scene stays pending until both (10,153)
            // and (11,153) are set.
            return map != null && map.id == 84 && x == 5 && y == 9 && !arenaOn
                && (!vm.GetFlag(10, 153) || !vm.GetFlag(11, 153));
        }

        /// <summary>A mushroom used at (5,9) on map 84, once the first flag is set and the
        /// second is not.</summary>
        bool NergalFeedDue(int heroIndex, int slot)
        {
            // Uses the party position gx, gy. Inside the arena it only passes while hall scene
            // kind 4 is up.
            if (map == null || map.id != 84 || gx != 5 || gy != 9
                || (arenaOn && (!hallOn || hallKind != 4)))
                return false;
            // An out-of-range hero or item slot returns false instead of throwing.
            if (heroIndex < 0 || heroIndex >= party.Length
                || slot < 0 || slot >= party[heroIndex].items.Count) return false;
            var nm = party[heroIndex].items[slot].name;
            // Matches any item whose name begins with "Mushroom", with case-sensitive ordinal
            // matching.
            return nm != null && nm.StartsWith("Mushroom")
                && vm.GetFlag(10, 153) && !vm.GetFlag(11, 153);
        }

        /// <summary>The court stays while the hall scene is up at (5,9) on map 84 and the
        /// second flag is not yet set.</summary>
        bool NergalKeepCourt()
        {
            return hallOn && hallKind == 4 && map != null && map.id == 84 && gx == 5 && gy == 9
                && !vm.GetFlag(11, 153);
        }

        void NergalSettleCourt()
        {
            // Ends any hold before clearing the flags. It then puts the camera 2.3 up and 9
            // forward of pitOrigin, with zero yaw and an identity rotation.
            HallHoldEnd();
            hallCine = hallHold = false;
            nergalBusy = false;
            targetPos = pitOrigin + new Vector3(0, 2.3f, 9);
            targetYaw = yaw = 0;
            dir = 0;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            cineFov = 58;
        }

        /// <summary>Clear the scene's state and go back to the held hall view.</summary>
        void NergalResume()
        {
            nergalBitten = false;
            nergalBusy = false;
            nergalSkip = false;
            hallCine = false;
            hallHoldPos = new Vector3(0f, 2.7f, 11f);
            hallHoldLook = new Vector3(0, 4.4f, 25.5f);
            // The hold loop is only started if no hold is running, so a second coroutine is never
            // stacked on the first.
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
        }

        static Material NergalMat(Color c, float gloss = 0.15f)
        {
            // Uses the built-in Standard shader, whose _Glossiness property sets smoothness; the
            // default is 0.15.
            var mat = new Material(Shader.Find("Standard")) { color = c };
            mat.SetFloat("_Glossiness", gloss);
            return mat;
        }

        /// <summary>Green fire for the braziers.</summary>
        void NergalFlame(Transform parent, Vector3 pos, float s)
        {
            // Size, speed and start size all scale with s, so one call sets up a small or a large
            // flame.
            var pe = PitEmitter(parent, pos, 0.06f * s, 34, new Vector2(0.26f, 0.50f) * s,
                new Vector2(0.4f, 0.75f), 1.1f * s,
                PitGrad(new Color(0.85f, 1f, 0.8f), new Color(0.3f, 1f, 0.45f), new Color(0.04f, 0.3f, 0.15f), 0.9f),
                -0.02f, false);
            var shape = pe.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 5;
            shape.radius = 0.06f * s;
            // The cone emits along local +Z; rotating -90 about X turns it to point up.
            shape.rotation = new Vector3(-90, 0, 0);
        }

        void NergalBrazier(Transform root, Vector3 p, float height, Material bone)
        {
            // The pillar is centred at half its height, so its base sits on p.
            PitBox(root, p + Vector3.up * height * 0.5f, new Vector3(0.7f, height, 0.7f), bone);
            var bowl = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the decorative bowl can't block movement or raycasts.
            Destroy(bowl.GetComponent<Collider>());
            bowl.transform.SetParent(root, false);
            bowl.transform.localPosition = p + Vector3.up * (height + 0.1f);
            bowl.transform.localScale = new Vector3(1.2f, 0.5f, 1.2f);
            bowl.GetComponent<Renderer>().sharedMaterial = bone;
            NergalFlame(root, p + Vector3.up * (height + 0.25f), 2.6f);
            var gl = new GameObject("Brazier light").AddComponent<Light>();
            gl.transform.SetParent(root, false);
            gl.transform.localPosition = p + Vector3.up * (height + 1.4f);
            gl.type = LightType.Point;
            gl.range = 15f;
            gl.intensity = 1.6f;
            gl.color = new Color(0.45f, 1f, 0.55f);
            // Vertex lighting keeps the brazier light from using one of the limited per-pixel
            // light slots.
            gl.renderMode = LightRenderMode.ForceVertex;
            pitBraziers.Add(gl);
        }

        /// <summary>One figure in the scene: its hall actor, with a random bob phase and
        /// speed, registered in the folk list.</summary>
        NergalFolk NergalPerson(Transform root, string name, string key,
            Vector3 pos, float yaw, float height, float amp, bool court)
        {
            var actor = HallActor(root, name, key, pos, yaw, height);
            // Returns null when no actor could be built, so callers must check before using the
            // result.
            if (actor == null) return null;
            // Foreground figures: LOD0 or nothing.
            foreach (var r in actor.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers named ending in lod1, lod2 or lod3 are hidden, leaving only the LOD0
                // mesh visible.
                var rn = r.name.ToLowerInvariant();
                if (rn.EndsWith("lod1") || rn.EndsWith("lod2") || rn.EndsWith("lod3"))
                    r.enabled = false;
            }
            // If no hall model is registered under this name, fm stays null.
            hallModels.TryGetValue(name, out var fm);
            if (key.StartsWith("NPC_")) fm = null; // numbered scenery keeps its own body
            // phase falls in 0 to 6.28 (about one full cycle) and speed in 3.5 to 6.5. The first
            // cheer comes within 3 unscaled seconds, and basePos keeps the starting spot the bob
            // is offset from.
            var f = new NergalFolk { t = actor.transform, fm = fm,
                phase = Random.value * 6.28f, speed = 3.5f + Random.value * 3f, amp = amp,
                nextCheer = Time.unscaledTime + Random.value * 3f,
                basePos = actor.transform.localPosition, court = court };
            nergalFolk.Add(f);
            return f;
        }

        /// <summary>A skull piece from the cave kit, scaled to the given width, with its
        /// colliders removed.</summary>
        GameObject NergalSkull(Transform root, Vector3 pos, float width, Quaternion rot, int hash, bool gold)
        {
            var kit = CaveKit.Get();
            // Returns null when the kit or the picked piece's prefab is missing, and nothing is
            // spawned.
            if (kit == null) return null;
            var p = kit.Pick(gold ? "skullgold" : "skull", hash);
            if (p == null || p.prefab == null) return null;
            var go = Object.Instantiate(p.prefab, root);
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            // Scales so the larger horizontal extent equals width; for example, size (2, ?, 0.5)
            // with width 1 gives s = 0.5. The 0.01 floor avoids dividing by zero.
            float s = width / Mathf.Max(0.01f, Mathf.Max(p.size.x, p.size.z));
            go.transform.localScale = Vector3.one * s;
            go.transform.localRotation = rot;
            // Subtracts the rotated, scaled prefab centre so the piece's bounds centre lands on
            // pos, not its pivot.
            go.transform.localPosition = pos - rot * (p.center * s);
            nergalStatic.Add(go);
            return go;
        }
    }
}
