/*
 * Drives foes walking into battle along glowing bridges, links a blocking script interpreter to
 * the game, moves roaming figures cell by cell, and declares the nested structs and enums of Game
 * and the plain save records. WaveWalkInRoutine is a hand-written iterator: its first step builds
 * bridge and pillar objects and starts each foe walking in, and later steps pulse and fade their
 * alpha each frame until they are destroyed. ScriptHost collects interpreter output under a lock
 * on Text, and each input or fight request publishes a Pending code and then waits on a semaphore
 * until Release or Abort is called. ClanRoam instances share a static registry so that no two of
 * them hold or target the same cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Dw = DragonWars.Vm;
namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// Foes marching into battle: the body is the state machine WaveWalkInRoutine.
        IEnumerator WaveWalkIn() { return new WaveWalkInRoutine(0) { owner = this }; }

        private sealed partial class WaveWalkInRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Iterator state. 0 runs setup. 1 ends the routine after handing off to RidgeWalkIn. 2
            /// runs one frame of fading. -1 means running or finished, and any other value makes
            /// MoveNext return false.
            /// </summary>
            private int position;
            private object current;
            public Game owner;
            /// <summary>
            /// Parallel lists. The fade loop reads bridgeMats[i] together with bridgeA[i], so every
            /// material added must get its base alpha in the same order.
            /// </summary>
            private Game.BridgeSet bridgeSet;
            /// <summary>
            /// Seconds since setup. It only grows in state 2, so the first frame after setup fades
            /// with elapsed at 0.
            /// </summary>
            private float elapsed;

            [DebuggerHidden]
            public WaveWalkInRoutine(int state)
            {
                this.position = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Every case that does not return early falls through to the shared tail, which either
            /// ends the effect or updates alphas and yields null with position 2.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int step = this.position;
                Game game = this.owner;
                switch (step)
                {
                    case 0:
                        // Position is set to -1 before any work, so a step that throws cannot be
                        // re-entered at the same state.
                        this.position = -1;
                        // For this hall type, no bridges are built and busy stays untouched.
                        // RidgeWalkIn's result is yielded as the current value, and the next
                        // MoveNext ends the routine.
                        if (game.hallOn && game.hallKind == 3)
                        {
                            this.current = game.RidgeWalkIn();
                            this.position = 1;
                            return true;
                        }
                        game.busy = true;
                        // The walk-in offset is the camera's forward direction with its height
                        // dropped, scaled to 38. A camera facing +z gives (0, 0, 38), so foes
                        // start 38 units past their Home, away from the viewer. A camera looking
                        // straight down leaves a zero vector, and normalizing it keeps the offset
                        // at zero.
                        Vector3 offset = game.cam.transform.forward;
                        offset.y = 0f;
                        offset = offset.normalized * 38f;
                        this.bridgeSet.bridges = new List<GameObject>();
                        this.bridgeSet.bridgeMats = new List<Material>();
                        this.bridgeSet.bridgeA = new List<float>();
                        Game.BridgeShape shape = default(Game.BridgeShape);
                        foreach (FoeActor foeActor in game.actors)
                        {
                            if (foeActor != null)
                            {
                                foeActor.WalkIn(offset, 7f, 9f);
                                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", foeActor.Home + offset + Vector3.up * 0.5f, game.cam, 2.5f, 4f);
                                // Both bridge ends sit 0.06 above the pit floor. far is the start
                                // point at Home plus offset, and near is Home, so len is 38
                                // whenever the offset is not zero.
                                Vector3 far = new Vector3(foeActor.Home.x + offset.x, game.pitOrigin.y + 0.06f, foeActor.Home.z + offset.z);
                                Vector3 near = new Vector3(foeActor.Home.x, game.pitOrigin.y + 0.06f, foeActor.Home.z);
                                Vector3 mid = (far + near) * 0.5f;
                                Vector3 span = far - near;
                                shape.len = span.magnitude;
                                // The yaw in degrees comes from atan2(x, z) times 57.29578. An
                                // offset of (38, 0, 0) gives 90. side is Vector3.right turned by
                                // that yaw, so it lies across the bridge, and the two thin rails
                                // sit 1.2 units to either side of the wide strip.
                                shape.yawB = Mathf.Atan2(offset.x, offset.z) * 57.29578f;
                                Vector3 side = Quaternion.Euler(0f, shape.yawB, 0f) * Vector3.right;
                                Game.AddBridge(mid, 3f, new Color(1f, 0.85f, 0.5f, 0.45f), Game.PitGlowTex(), 3000, shape.yawB, shape.len, this.bridgeSet.bridges, this.bridgeSet.bridgeMats, this.bridgeSet.bridgeA);
                                Game.AddBridge(mid + side * 1.2f, 0.12f, new Color(1f, 0.95f, 0.75f, 0.95f), Texture2D.whiteTexture, 3001, shape.yawB, shape.len, this.bridgeSet.bridges, this.bridgeSet.bridgeMats, this.bridgeSet.bridgeA);
                                Game.AddBridge(mid - side * 1.2f, 0.12f, new Color(1f, 0.95f, 0.75f, 0.95f), Texture2D.whiteTexture, 3001, shape.yawB, shape.len, this.bridgeSet.bridges, this.bridgeSet.bridgeMats, this.bridgeSet.bridgeA);
                                // A tall glowing pillar with no collider goes at the far end. It
                                // is lifted 7 so its 15-unit height spans the start point, and it
                                // is turned to the camera's yaw so it faces the view.
                                GameObject gameObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
                                UnityEngine.Object.Destroy(gameObject.GetComponent<Collider>());
                                gameObject.transform.position = far + Vector3.up * 7f;
                                gameObject.transform.rotation = Quaternion.Euler(0f, game.cam.transform.eulerAngles.y, 0f);
                                gameObject.transform.localScale = new Vector3(2.2f, 15f, 1f);
                                // The pillar's material and its 0.7 base alpha are appended by
                                // hand, keeping bridgeMats and bridgeA the same length for the
                                // fade loop.
                                Material material = Game.PitSprite(Game.PitGlowTex(), new Color(1f, 0.8f, 0.4f, 0.7f), 3002);
                                gameObject.GetComponent<Renderer>().sharedMaterial = material;
                                this.bridgeSet.bridges.Add(gameObject);
                                this.bridgeSet.bridgeMats.Add(material);
                                this.bridgeSet.bridgeA.Add(0.7f);
                            }
                        }
                        Sfx.Play("mroar", 0.6f, 0.6f);
                        Sfx.Play("fireball", 0.5f, 0.6f);
                        // The clock resets here and control falls through to the tail, so alphas
                        // are set on the very first frame too.
                        this.elapsed = 0f;
                        break;
                    case 1:
                        this.position = -1;
                        return false;
                    case 2:
                        this.position = -1;
                        this.elapsed += Time.deltaTime;
                        break;
                    default:
                        return false;
                }
                // The effect ends after 7.1 seconds, or at once if the game leaves Combat
                // mid-walk. Either way every bridge object still alive is destroyed and busy is
                // cleared.
                if (this.elapsed >= 7.1f || game.state != Game.State.Combat)
                {
                    foreach (GameObject bridge in this.bridgeSet.bridges)
                    {
                        if (bridge != null)
                        {
                            UnityEngine.Object.Destroy(bridge);
                        }
                    }
                    game.busy = false;
                    return false;
                }
                // pulse swings between 0.6 and 1.0 at 6 radians per second. fade holds 1 until 6.1
                // s, then drops linearly to 0 at 7.1 s. For example, at 6.6 s fade is 0.5, so the
                // pillar's alpha peaks at 0.7 × 1 × 0.5 = 0.35.
                float pulse = 0.8f + 0.2f * Mathf.Sin(this.elapsed * 6f);
                float fade = (this.elapsed > 6.1f) ? Mathf.Clamp01(7.1f - this.elapsed) : 1f;
                for (int i = 0; i < this.bridgeSet.bridgeMats.Count; i++)
                {
                    Color color = this.bridgeSet.bridgeMats[i].color;
                    color.a = this.bridgeSet.bridgeA[i] * pulse * fade;
                    this.bridgeSet.bridgeMats[i].color = color;
                }
                // A null current value with position 2 asks to be resumed on the next frame for
                // another fade step.
                this.current = null;
                this.position = 2;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // The routine cannot be rewound. A fresh one comes from WaveWalkIn.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
        }
        private struct bu
        {
            public string logPath;

            public Game ayp;
        }
        private struct dw
        {
            public string logPath;
        }
        private struct ec
        {
            public string logPath;

            public Game bbj;
        }
        private struct ef
        {
            public string logPath;
        }
        private struct eh
        {
            public string logPath;
        }
        private struct ei
        {
            public string logPath;
        }
        private struct ej
        {
            public string logPath;
        }
        private struct BridgeSet
        {
            public List<GameObject> bridges;

            public List<Material> bridgeMats;

            public List<float> bridgeA;
        }
        private struct BridgeShape
        {

            public float yawB;

            public float len;
        }
        private struct GridMatch
        {

            public bool flip;

            public bool same;

            public int H;

            public int g;

            public int W;
        }
        /// <summary>
        /// Carries the same six values that ScriptHost.MapCellChanged forwards to NoteCellChange.
        /// </summary>
        private struct CellChange
        {

            public int map;

            public int x;

            public int y;

            public byte b0;

            public byte b1;

            public byte b2;
        }
        private struct Floater
        {

            public string text;

            public Vector2 pos;

            public float age;

            public Color color;

            public bool still;

            public float life;
        }
        private struct ParaLink
        {

            public Rect rect;

            public int n;
        }
        private enum Pending
        {

            None,

            Attack,

            Mighty,

            SpellFoe,

            SpellAlly,

            ItemAlly
        }
        private struct PitNpc
        {

            public string name;

            public Scenery.Role role;
        }
        private enum PitPhase
        {

            Walk,

            Ledge,

            Cinematic,

            After
        }
        private enum RosterMode
        {

            None,

            Dismiss,

            Create
        }
        private enum State
        {

            Title,

            Explore,

            Combat,

            Defeat,

            Script
        }
        private enum Voice
        {

            Man,

            Dragon,

            Beast,

            Serpent,

            Swarm,

            Undead,
            Brute,
            Tree
        }
    }
    [Serializable]
    public class SaveChest
    {
        public string key;

        public string[] recs;

        public int[] qty;
    }
    public class FilmTalker : MonoBehaviour
    {

        public Transform head;

        public Transform body;

        public float open;

        public float speaking;
        /// <summary>
        /// Adds a talking nod and sway on top of the head's current rotation, after animation has
        /// set this frame's pose. It uses unscaled time, so it keeps moving while the time scale is
        /// zero.
        /// </summary>
        private void LateUpdate()
        {

            if (this.head != null && this.body != null && this.speaking > 0.001f)
            {

                float time = Time.unscaledTime;

                // The nod mixes two sines (amplitudes 2.2 and 3 degrees) plus 2.5 degrees per unit
                // of open, all scaled by speaking. With speaking 1 and open 0 it peaks near 5.2
                // degrees.
                float nod = (Mathf.Sin(time * 5.1f) * 2.2f + Mathf.Sin(time * 2.3f + 1f) * 3f + this.open * 2.5f) * this.speaking;

                float sway = Mathf.Sin(time * 1.3f) * 5f * this.speaking;

                // The nod turns about the body's right axis, and the sway (up to ±5 degrees times
                // speaking) turns about world up.
                this.head.rotation = Quaternion.AngleAxis(nod, this.body.right) * Quaternion.AngleAxis(sway, Vector3.up) * this.head.rotation;
            }
        }
    }
    [Serializable]
    public class SaveHero
    {
        public string name;

        public int str;

        public int dex;

        public int intel;

        public int spr;

        public int health;

        public int stun;

        public int power;

        public int level;

        public int xp;

        public int charPoints;

        public int bandageWait;

        public int healthBonus;

        public bool companion;

        public bool permaDead;

        public int[] skillIds;

        public int[] skillLevels;

        public string[] spells;

        public Item[] items;

        /// <summary>
        /// Equipment slots start at -1, which is outside any array index, until a value is written.
        /// </summary>
        public int weaponIndex = -1;

        public int armorIndex = -1;

        public int shieldIndex = -1;

        public int helmIndex = -1;

        public int cloakIndex = -1;
    }
    [Serializable]
    public class SaveExplored
    {
        public int map;

        public string bits;
    }
    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// Records made by this code start at version 1.
        /// </summary>
        public int version = 1;

        public string stamp;

        public string build;

        public int map;

        public int gx;

        public int gy;

        public int dir;

        public int steps;

        public int gold;

        public SaveHero[] heroes;

        public SaveExplored[] explored;

        public string vm;

        public string[] quests;

        public string[] beats;

        public int[] paras;

        public int[] localFlags2;

        public SaveChest[] chests;
    }
    /// <summary>
    /// Output calls append to Text and Seen. WaitKey, YesNo, Menu, ReadLine and fights go through
    /// Block, which sets Pending and waits. The caller watching Pending writes the answer field and
    /// then calls Release, or calls Abort to cancel.
    /// </summary>
    internal sealed class ScriptHost : Dw.DwNullHost
    {

        /// <summary>
        /// When set, fights requested by scripts are never skipped by the random slip roll.
        /// </summary>
        public static bool NoSlip;

        /// <summary>
        /// Text is the current screen buffer that ClearText empties. Seen keeps growing until it
        /// reaches 4000 characters. Both are guarded by locking Text.
        /// </summary>
        public readonly StringBuilder Text = new StringBuilder();

        public readonly StringBuilder Seen = new StringBuilder();

        /// <summary>
        /// Holds one of the request codes below while Block is waiting, and 0 otherwise.
        /// </summary>
        public volatile int Pending;

        public const int None = 0;

        public const int Key = 1;

        public const int YesNoReq = 2;

        public const int MenuReq = 3;

        public const int Line = 4;

        public const int Fight = 5;

        public volatile int PictureId = -1;

        public string Title = "";

        public string LastText = "";

        /// <summary>
        /// Answer fields are read by the request methods right after Block returns. KeyAnswer
        /// serves both WaitKey and Menu.
        /// </summary>
        public int KeyAnswer = 141;

        public bool YesAnswer = true;

        public string LineAnswer = "";

        public Dw.DwMenuSpec MenuSpec;

        public int MaxLine;

        /// <summary>
        /// Counts every blocking request. Reset leaves it alone.
        /// </summary>
        public volatile int Asks;

        public volatile bool Finished;

        public volatile bool Cancel;

        /// <summary>
        /// Set when new lettered text, a paragraph or a title arrives. Block clears it for every
        /// request except fights.
        /// </summary>
        public volatile bool Unseen;

        public volatile bool Plain;

        public volatile bool Spoke;

        public Exception Error;

        public bool FightWon;

        private readonly Game game;

        /// <summary>
        /// Starts at 0, so the first Block waits until Release or Abort adds a count.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim sem = new System.Threading.SemaphoreSlim(0);

        private readonly System.Random rng = new System.Random();

        /// <summary>
        /// Set when printed text ends with "Read paragraph ". The next Print then treats its
        /// leading number as a paragraph to show in full.
        /// </summary>
        private bool paraPrefix;
        public ScriptHost(Game g)
        {

            this.game = g;
        }
        public void Reset()
        {

            lock (this.Text)
            {

                this.Text.Length = 0;

                this.Seen.Length = 0;
            }

            this.PictureId = -1;

            this.Title = "";

            this.LastText = "";

            this.Pending = 0;

            this.Finished = false;

            this.Cancel = false;

            this.Unseen = false;

            this.Spoke = false;

            this.Plain = false;

            this.Error = null;

            // Leftover counts are drained with non-blocking waits. Without this, a Release left
            // over from a previous run would let the next Block return at once with stale answers.
            while (this.sem.CurrentCount > 0)
            {

                this.sem.Wait(0);
            }
        }
        /// <summary>
        /// Pending is written before the wait so the other side can see which answer is expected.
        /// </summary>
        private void Block(int req)
        {

            this.Spoke = true;

            if (req != 5)
            {

                this.Unseen = false;
            }

            this.Asks++;

            this.Pending = req;

            this.sem.Wait();

            // Abort sets Cancel before releasing. The woken script then unwinds with
            // OperationCanceledException instead of reading an answer.
            if (this.Cancel)
            {

                throw new System.OperationCanceledException();
            }
        }
        /// <summary>
        /// Answer fields must be set before calling this, because the blocked request reads them
        /// right after it wakes.
        /// </summary>
        public void Release()
        {

            this.Pending = 0;

            this.sem.Release();
        }
        public void Abort()
        {

            this.Cancel = true;

            this.Pending = 0;

            this.sem.Release();
        }
        public string Snapshot()
        {

            lock (this.Text)
            {

                return this.Text.ToString();
            }
        }
        public string SeenSoFar()
        {

            lock (this.Text)
            {

                return this.Seen.ToString();
            }
        }
        public override void ClearText()
        {

            lock (this.Text)
            {

                this.Text.Length = 0;
            }
        }
        /// <summary>
        /// Example: "Read paragraph " is appended and arms paraPrefix. A following " 12\n" matches
        /// 12. If ParagraphText(12) is not null, Text is cut back to the last "Read paragraph ",
        /// the paragraph text replaces it, and the script waits for a key. If there is no number or
        /// no text, the number is printed as usual.
        /// </summary>
        public override void Print(string text)
        {

            if (string.IsNullOrEmpty(text))
            {

                return;
            }

            // The flag is cleared whichever way the match turns out, so only the very next Print
            // is checked.
            if (this.paraPrefix)
            {

                this.paraPrefix = false;

                Match match = Regex.Match(text, "^\\s*(\\d+)");

                string pageText = match.Success ? this.game.ParagraphText(int.Parse(match.Groups[1].Value)) : null;

                if (pageText != null)
                {

                    lock (this.Text)
                    {

                        int cut = this.Text.ToString().LastIndexOf("Read paragraph ", StringComparison.Ordinal);

                        if (cut >= 0)
                        {

                            this.Text.Length = cut;
                        }

                        this.Text.Append(pageText).Append('\n');

                        // The limit is checked before appending, so Seen can pass 4000 by the
                        // length of one append.
                        if (this.Seen.Length < 4000)
                        {

                            this.Seen.Append(pageText).Append('\n');
                        }
                    }

                    this.game.NoteParagraph(int.Parse(match.Groups[1].Value));

                    this.LastText = pageText;

                    this.Unseen = true;

                    this.Spoke = true;

                    this.Block(1);

                    return;
                }
            }

            if (text.EndsWith("Read paragraph ", StringComparison.Ordinal))
            {

                this.paraPrefix = true;
            }

            lock (this.Text)
            {

                this.Text.Append(text);

                if (this.Seen.Length < 4000)
                {

                    this.Seen.Append(text);
                }
            }

            // Only text containing a letter counts as speech. Bare numbers, punctuation or line
            // breaks leave LastText and the flags as they were.
            for (int i = 0; i < text.Length; i++)
            {

                if (char.IsLetter(text[i]))
                {

                    this.LastText = text;

                    this.Unseen = true;

                    this.Spoke = true;

                    break;
                }
            }
        }
        public override void PrintTitle(string text)
        {

            // A null title is stored as an empty string, and only a non-empty one counts as new
            // speech.
            this.Title = (text ?? "");

            if (!string.IsNullOrEmpty(text))
            {

                this.Unseen = true;

                this.Spoke = true;
            }
        }
        public override int WaitKey()
        {

            this.Block(1);

            return this.KeyAnswer;
        }
        public override bool YesNo()
        {

            this.Block(2);

            return this.YesAnswer;
        }
        /// <summary>
        /// The spec is kept so the caller can draw the menu, and the chosen key comes back through
        /// KeyAnswer.
        /// </summary>
        public override int Menu(Dw.DwMenuSpec spec)
        {

            this.MenuSpec = spec;

            this.Block(3);

            return this.KeyAnswer;
        }
        public override string ReadLine(int maxLen)
        {

            this.MaxLine = maxLen;

            this.Block(4);

            return this.LineAnswer;
        }
        public override void ShowPicture(int id)
        {

            this.PictureId = id;
        }
        /// <summary>
        /// Returns a value from 0 to 65535 inclusive.
        /// </summary>
        public override int Random16()
        {

            return this.rng.Next(0, 65536);
        }
        public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2)
        {

            this.game.NoteCellChange(mapNo, x, y, b0, b1, b2);
        }
        /// <summary>
        /// Handles only Fight and ReadParagraph. It returns false for any other call, and true once
        /// a call is handled here.
        /// </summary>
        public override bool OnFarCall(Dw.DwVm vm, Dw.DwFarCall call)
        {

            Dw.DwLib kind = call.Kind;

            if (kind != Dw.DwLib.Fight)
            {

                if (kind != Dw.DwLib.ReadParagraph)
                {

                    return false;
                }

                byte[] mem = vm.Mem(call.CallerResource);

                // The paragraph number is a little-endian 16-bit value at ParamStart in the
                // caller's memory. Bytes 0x7F, 0x00 give 127. Missing memory or too few bytes give
                // 0.
                int paragraph = (mem != null && call.ParamStart + 1 < mem.Length) ? ((int)mem[call.ParamStart] | (int)mem[call.ParamStart + 1] << 8) : 0;

                string pageText = this.game.ParagraphText(paragraph);

                // Paragraphs 127 and 6 map to the films "cave" and "shrine". When ScriptFilm
                // accepts one, the paragraph is only noted, with no printed text and no key wait.
                string film = (paragraph == 127) ? "cave" : ((paragraph == 6) ? "shrine" : null);

                if (film != null && pageText != null && this.game.ScriptFilm(film))
                {

                    this.game.NoteParagraph(paragraph);

                    return true;
                }

                // The fallback text ends in "]\n", not "Read paragraph ", so printing it does not
                // arm paraPrefix.
                this.Print("\n" + (pageText ?? ("[Read paragraph " + paragraph.ToString() + " of the manual.]")) + "\n");

                if (pageText != null && pageText.Contains("great cry of joy"))
                {

                    this.game.PlayCheer();
                }

                if (pageText != null)
                {

                    this.game.NoteParagraph(paragraph);

                    this.WaitKey();
                }

                return true;
            }
            else
            {

                // The fight group is the low byte of A. Unless slipping is disabled for the game
                // or the group, the roll skips the fight 60% of the time on a town map and 25%
                // elsewhere.
                if (!NoSlip && !this.game.NeverSlip(vm.A & 255))
                {

                    // A slip clears Carry, the same result as a won fight.
                    if (this.rng.NextDouble() < (this.game.TownMap ? 0.6 : 0.25))
                    {

                        this.Print("\nYou slip past unnoticed.\n");

                        vm.Carry = false;

                        return true;
                    }
                }

                // Group 7 on the Namtar plain is passed over with Carry clear while flag (7, 185)
                // is set.
                if ((vm.A & 255) == 7 && this.game.OnNamtarPlain && vm.GetFlag(7, 185))
                {

                    vm.Carry = false;

                    return true;
                }

                this.game.scriptFightGroup = (vm.A & 255);

                this.FightWon = false;

                // The fight request keeps Unseen as it is. The caller sets FightWon before
                // releasing, and Carry ends up set only on a loss.
                this.Block(5);

                vm.Carry = !this.FightWon;

                if (this.FightWon)
                {

                    this.game.NoteScriptFightWon(this.game.scriptFightGroup);
                }

                return true;
            }
        }
    }
    /// <summary>
    /// Moves one figure between neighbouring cells that share its starting cell's Byte2 value. It
    /// waits a random time between steps and keeps clear of other roamers and the party.
    /// </summary>
    public class ClanRoam : MonoBehaviour
    {

        private MapData map;

        private FoeModel fm;

        private Vector3 off;

        /// <summary>
        /// Every enabled roamer, used by CellFree to avoid occupied or targeted cells.
        /// </summary>
        private static readonly List<ClanRoam> All = new List<ClanRoam>();

        /// <summary>
        /// Direction index 0 to 3 gives y-1, x+1, y+1, x-1. The same index is passed to
        /// DungeonBuilder.EdgeType.
        /// </summary>
        private static readonly int[] DX = new int[]
        {
            0,
            1,
            0,
            -1
        };

        private static readonly int[] DY = new int[]
        {
            -1,
            0,
            1,
            0
        };

        /// <summary>
        /// The current cell. It changes only when a step finishes.
        /// </summary>
        private int cx;

        private int cy;

        /// <summary>
        /// The cell left by the last step, avoided when any other exit exists.
        /// </summary>
        private int px;

        private int py;

        /// <summary>
        /// The target cell. Holds reports it as taken while moving.
        /// </summary>
        private int nx;

        private int ny;

        /// <summary>
        /// Byte2 value of the spawn cell. Moves are limited to cells with the same value.
        /// </summary>
        private int homeEv;

        private float wait;

        private Vector3 from;

        private Vector3 to;

        private float t;

        private float speed;

        private bool moving;

        private System.Random rng;
        /// <summary>
        /// All three cell pairs start at the spawn cell. The seed makes each roamer's timing and
        /// route choices repeatable.
        /// </summary>
        public void Init(MapData m, int x, int y, FoeModel model, Vector3 corner, int seed)
        {

            this.map = m;

            this.cx = (this.px = (this.nx = x));

            this.cy = (this.py = (this.ny = y));

            this.homeEv = m.Byte2(x, y);

            this.fm = model;

            this.off = corner;

            this.rng = new System.Random(seed);

            // The first pause lasts 1.5 to 6.5 seconds. Speed ranges from 0.6 to 0.85.
            this.wait = 1.5f + (float)this.rng.NextDouble() * 5f;

            this.speed = 0.6f + (float)this.rng.NextDouble() * 0.25f;
        }
        private void OnEnable()
        {

            // The check stops a repeated enable from listing the roamer twice.
            if (!ClanRoam.All.Contains(this))
            {

                ClanRoam.All.Add(this);
            }
        }
        private void OnDisable()
        {

            ClanRoam.All.Remove(this);
        }
        private void OnDestroy()
        {

            ClanRoam.All.Remove(this);
        }
        /// <summary>
        /// A roamer claims its target cell as well as its current one, so two roamers never head
        /// into the same cell.
        /// </summary>
        private bool Holds(int x, int y)
        {

            return (this.cx == x && this.cy == y) || (this.moving && this.nx == x && this.ny == y);
        }
        /// <summary>
        /// A cell is free if it is on the map, has the home Byte2 value, is not held by another
        /// roamer, and its centre is more than about 2.6 units from the party horizontally (squared
        /// distance above 6.76).
        /// </summary>
        private bool CellFree(int x, int y)
        {

            if (x < 0 || y < 0 || x >= this.map.width || y >= this.map.height || this.map.Byte2(x, y) != this.homeEv)
            {

                return false;
            }

            foreach (ClanRoam clanRoam in ClanRoam.All)
            {

                if (clanRoam != this && clanRoam != null && clanRoam.Holds(x, y))
                {

                    return false;
                }
            }

            Vector3 gap = DungeonBuilder.CellCenter(x, y) - Scenery.PartyPos;

            gap.y = 0f;

            return gap.sqrMagnitude > 6.7599993f;
        }
        private void Update()
        {

            if (this.map == null)
            {

                return;
            }

            if (this.moving)
            {

                // t grows by speed / 2 per second. At speed 0.6 one step takes about 3.3 seconds,
                // and at 0.85 about 2.4.
                this.t += Time.deltaTime * this.speed / 2f;

                base.transform.position = Vector3.Lerp(this.from, this.to, Mathf.Clamp01(this.t));

                Vector3 path = this.to - this.from;

                path.y = 0f;

                if (path.sqrMagnitude > 0.01f)
                {

                    // The roamer turns toward the direction of travel at 300 degrees per second.
                    // Paths of 0.1 units or less are skipped so LookRotation gets a usable
                    // direction.
                    base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation, Quaternion.LookRotation(path), 300f * Time.deltaTime);
                }

                if (this.t >= 1f)
                {

                    this.moving = false;

                    this.px = this.cx;

                    this.py = this.cy;

                    this.cx = this.nx;

                    this.cy = this.ny;

                    // The pause after arriving is 0.5 to 7.5 seconds when Next(3) returns 0 (one
                    // draw in three), and 0.5 to 2.5 seconds otherwise.
                    this.wait = 0.5f + (float)this.rng.NextDouble() * (float)((this.rng.Next(3) == 0) ? 7 : 2);

                    if (this.fm != null)
                    {

                        this.fm.SetWalking(false);
                    }
                }

                return;
            }

            // While idle, a roamer within 3 units of the camera turns toward it at 200 degrees per
            // second.
            Camera main = Camera.main;

            if (main != null)
            {

                Vector3 toCam = main.transform.position - base.transform.position;

                toCam.y = 0f;

                if (toCam.sqrMagnitude < 9f && toCam.sqrMagnitude > 0.01f)
                {

                    base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation, Quaternion.LookRotation(toCam), 200f * Time.deltaTime);
                }
            }

            this.wait -= Time.deltaTime;

            if (this.wait > 0f)
            {

                return;
            }

            // Candidates are open edges (EdgeType 0) that lead to free cells. The cell just left
            // is kept aside and used only when nothing else is available, so roamers don't pace
            // back and forth.
            List<int> exits = new List<int>();

            int back = -1;

            for (int i = 0; i < 4; i++)
            {

                if (DungeonBuilder.EdgeType(this.map, this.cx, this.cy, i) == 0)
                {

                    int tx = this.cx + ClanRoam.DX[i];

                    int ty = this.cy + ClanRoam.DY[i];

                    if (this.CellFree(tx, ty))
                    {

                        if (tx == this.px && ty == this.py)
                        {

                            back = i;
                        }
                        else
                        {

                            exits.Add(i);
                        }
                    }
                }
            }

            if (exits.Count == 0 && back >= 0)
            {

                exits.Add(back);
            }

            // When every neighbour is blocked, the roamer tries again after 1.5 to 3.5 seconds.
            if (exits.Count == 0)
            {

                this.wait = 1.5f + (float)this.rng.NextDouble() * 2f;

                return;
            }

            int dir = exits[this.rng.Next(exits.Count)];

            this.nx = this.cx + ClanRoam.DX[dir];

            this.ny = this.cy + ClanRoam.DY[dir];

            this.from = base.transform.position;

            // The target is the cell centre plus the spawn corner offset. Height is held at the
            // current y, so the roamer moves level.
            this.to = DungeonBuilder.CellCenter(this.nx, this.ny) + this.off;

            this.to.y = this.from.y;

            this.t = 0f;

            this.moving = true;

            if (this.fm != null)
            {

                this.fm.SetWalking(true);
            }
        }
    }
}
