/*
 * Stages the scripted cutscenes ("films") and the reel that plays them back to back as a tour.
 * FilmParty lays the heroes out in a side-by-side line and a two-abreast column, and FilmWalk
 * blends between the two whenever FilmNarrow finds that the wide line would clip scenery boxes.
 * FilmSpots must capture the start positions before FilmWalk moves the heroes from them. PlayFilm
 * runs one registered film through FilmThen, which guarantees FilmEnd runs. FilmReel plays each
 * scene behind a title card that DrawReelCard paints, and it resets the game from the saved JSON
 * between scenes. FilmTick polls while exploring and auto-starts the films tied to map ids and
 * story state.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using DragonWars.Vm;
namespace DragonWars {
public partial class Game : MonoBehaviour {
 /// <summary>
 /// Builds both formations as offsets in party space, picks the starting blend from a scenery test
 /// at the centre, then spawns one actor per hero key.
 /// </summary>
 List<GameObject> FilmParty(Vector3 centre, float yaw, float spacing=1.15f) {
  int n = FilmHeroKeys.Length; var list = new List<GameObject>();
  var rot = Quaternion.Euler(0f, yaw, 0f);
  partyLine.Clear(); partyCol.Clear(); partyRot = rot; partyHalf = 0f;
  for (int i=0;i<n;i++) {
   // Heroes pair up left and right by row. For example, i=0 and i=1 share row 0 on opposite sides,
   // and i=2 starts row 1 on the left.
   int row=i/2; float side = (i%2==0)?-1f:1f;
   float w = side * (row+0.5f) * spacing;        // in line
   // In the line, each row steps back 0.34 and the right-hand hero of a pair stands 0.12 further
   // back, so the heroes are staggered rather than flat.
   partyLine.Add(new Vector3(w, 0f, -(row*0.34f + (i%2)*0.12f)));
   partyCol.Add(new Vector3(side*0.43f, 0f, -(row*1.05f + (i%2)*0.1f)));   // up a row, then in per column slot
   // With 4 heroes at spacing 1.15, the outer w is 1.5*1.15=1.725, so partyHalf is 2.105.
   // FilmNarrow uses this half-width as its side probe range.
   partyHalf = Mathf.Max(partyHalf, Mathf.Abs(w) + 0.38f);
  }
  filmBoxesAt = -100f;                            // rescan the set's boxes now
  partyNarrow = FilmNarrow(centre, rot*Vector3.forward, false);
  // Setting the blend and the captured blend to the same value keeps FilmWalk's correction term at
  // zero until the blend starts moving.
  partyCol01 = partyColSpots = partyNarrow ? 1f : 0f;
  partyWideSince = Time.unscaledTime;
  for (int i=0;i<n;i++) {
   Vector3 off = PartyOff(i, partyCol01);
   // In the line formation each hero is turned inward by 3.2 degrees per unit of side offset. In
   // the column formation everyone faces straight along yaw.
   var h = FilmActor("Hero"+i, FilmHeroKeys[i%FilmHeroKeys.Length], centre + rot*off, yaw + (partyNarrow ? 0f : -off.x*3.2f), 1.78f + (i%3)*0.05f);
   // list.Count equals the index of the failed hero in the shortened lists, so removing at it
   // keeps partyLine and partyCol aligned with the spawned actors.
   if (h != null) list.Add(h); else { partyLine.RemoveAt(list.Count); partyCol.RemoveAt(list.Count); }
  }
  partyList = list; return list;
 }
 bool FilmNarrow(Vector3 c, Vector3 ahead, bool walking) {   // would this column (seen from above) run into scenery boxes?
  if (filmRoot == null) return false;
  // The box cache is rebuilt when the film root changes or after 1 second, so boxes added or moved
  // during a film are picked up on the next test.
  if (filmBoxesRoot != filmRoot || Time.unscaledTime - filmBoxesAt > 1f) {
   filmBoxes.Clear(); filmBoxesRoot = filmRoot; filmBoxesAt = Time.unscaledTime;
   foreach (var mf in filmRoot.GetComponentsInChildren<MeshFilter>()) {
    if (mf.sharedMesh == null || mf.sharedMesh.name != "Cube") continue;
    var rd = mf.GetComponent<Renderer>();
    if (rd == null || !rd.enabled || rd.sharedMaterial == null) continue;
    if (rd.sharedMaterial.renderQueue > 2500 || rd.sharedMaterial.IsKeywordEnabled("_EMISSION")) continue;   // lamps and glow, not faces underfoot
    var sc = mf.transform.lossyScale;
    if (Mathf.Abs(sc.y) < 0.5f || Mathf.Max(Mathf.Abs(sc.x), Mathf.Abs(sc.z)) < 0.3f) continue;             // skip ground slabs and trim
    filmBoxes.Add(mf.transform);
   }
  }
  if (filmBoxes.Count == 0) return false;
  // Only the horizontal heading matters. A zero heading falls back to forward so the cross product
  // below is never zero.
  ahead.y=0f; if (ahead.sqrMagnitude<0.0001f) ahead=Vector3.forward; ahead.Normalize();
  Vector3 sideAxis = Vector3.Cross(Vector3.up, ahead);
  var rootT = filmRoot.transform;
  // A walking party probes ahead of and behind the centre along its heading. A standing party
  // probes only the centre and one step behind.
  foreach (float d in (walking ? new float[]{1.5f,0f,-1.1f,-2.2f} : new float[]{0f,-0.9f})) {
   Vector3 chest = c + ahead*d;
   if (FilmBlocked(rootT.TransformPoint(chest+Vector3.up*0.7f)) || FilmBlocked(rootT.TransformPoint(chest+Vector3.up*1.3f))) continue;   // already against a wall
   // Side samples run in 0.3 steps out to partyHalf on both sides. A depth whose centre is already
   // blocked is skipped, and if partyHalf is under 0.3 no samples are taken at all.
   for (float s=0.3f; s<=partyHalf; s+=0.3f)
    for (int sgn=-1;sgn<=1;sgn+=2) {
     Vector3 p = chest + sideAxis*(s*sgn);
     if (FilmBlocked(rootT.TransformPoint(p+Vector3.up*0.7f)) || FilmBlocked(rootT.TransformPoint(p+Vector3.up*1.3f))) return true;
    }
  }
  return false;
 }
 bool FilmBlocked(Vector3 world) {       // world-space point inside a scenery box?
  for (int i=0;i<filmBoxes.Count;i++) {
   var t = filmBoxes[i];
   if (t == null || !t.gameObject.activeInHierarchy) continue;
   // Testing in the box's local space treats it as the unit cube Unity uses for "Cube", with half
   // extents of 0.5.
   Vector3 p = t.InverseTransformPoint(world), sc = t.lossyScale;
   // The x and z edges are padded by a fixed 0.1 in world units, converted to local units. For a
   // box scaled 4 wide the local pad is 0.025, giving a 2.1 world half-width. The 0.05 floor keeps
   // tiny scales from dividing near zero. Height gets no pad.
   if (Mathf.Abs(p.y)<0.5f && Mathf.Abs(p.x)<0.5f+0.1f/Mathf.Max(0.05f,Mathf.Abs(sc.x)) && Mathf.Abs(p.z)<0.5f+0.1f/Mathf.Max(0.05f,Mathf.Abs(sc.z))) return true;
  }
  return false;
 }
 // Column slots shift on/off with partyCol01, which eases toward its target rather than snapping.
 // partyCheckAt throttles the per-frame collision test.
 void FilmWalk(List<GameObject> who, List<Vector3> from, Vector3 by, float k, bool moving = true) {
  // Formation blending applies only to the list FilmParty returned, and only while its length
  // still matches the offset lists.
  bool party = who == partyList && who.Count == partyLine.Count && who.Count > 0;
  if (party) {
   float now = Time.unscaledTime;
   if (now >= partyCheckAt) {                                 // re-check several times a second
    partyCheckAt = now + 0.12f;
    Vector3 co = Vector3.zero;
    // Each start spot was captured at blend partyColSpots. Removing that offset and averaging
    // recovers the formation centre, and adding by*k moves it to where the party is now.
    for (int i=0;i<who.Count;i++) co += from[i] - partyRot*PartyOff(i, partyColSpots);
    co = co/who.Count + by*k;
    if (FilmNarrow(co, by, true)) { partyNarrow = true; partyWideSince = now; }   // grab at once: a hero about to run under a beam
    else if (now - partyWideSince > 0.7f) partyNarrow = false;                   // ease out once the run beside it is clear
   }
   // At 1.3 per second, a full switch between line and column takes about 0.77 seconds.
   partyCol01 = Mathf.MoveTowards(partyCol01, partyNarrow?1f:0f, Time.unscaledDeltaTime*1.3f);
  }
  for (int i=0;i<who.Count;i++) if (who[i] != null) {
   Vector3 p = from[i] + by*k;
   // Shifts each hero from the offset baked into its start spot to the offset at the current
   // blend.
   if (party) p += partyRot*(PartyOff(i, partyCol01)-PartyOff(i, partyColSpots));
   who[i].transform.localPosition = p;
   // Walk animation runs only while moving and before the move is complete, at k below 0.999.
   var fm=FilmModel(who[i].name); if (fm!=null) fm.SetWalking(moving && k<0.999f);
  }
 }
 /// <summary>
 /// Null actors get a zero spot so indices still match. Recording the blend here is what lets
 /// FilmWalk correct positions for later blend changes.
 /// </summary>
 List<Vector3> FilmSpots(List<GameObject> who){ var s=new List<Vector3>(); foreach(var g in who) s.Add(g!=null?g.transform.localPosition:Vector3.zero); if (who==partyList) partyColSpots=partyCol01; return s; }
 // A clip out of the set's own bundle at the volume sliders, or null without it or with sound muted.
 AudioSource FilmSound(string clip, float vol, float pitch = 1f, bool loop = false) {
  var c = Resources.Load<AudioClip>("DragonWars/finale/" + clip);
  // Nothing is created when the clip is missing or sound is muted, so callers must handle null.
  if (c == null || Sfx.Muted) return null;
  var go = new GameObject("Film sound " + clip); var a = go.AddComponent<AudioSource>();
  // Plays as a non-positional 2D sound, with the volume scaled by both sliders and clamped to
  // 0..1.
  a.clip = c; a.volume = Mathf.Clamp01(vol * Sfx.Volume * Sfx.Master); a.pitch = pitch; a.spatialBlend = 0f; a.loop = loop;
  a.Play(); filmLoose.Add(go);
  // A one-shot is destroyed after its clip length divided by pitch, plus half a second. A 2-second
  // clip at pitch 0.5 lasts 4.5 seconds. Looping sounds are only tracked in filmLoose.
  if (!loop) Destroy(go, c.length / Mathf.Max(0.2f, pitch) + 0.5f);
  return a;
 }
 void FilmBolt(Vector3 top, Vector3 bot, float width, float jag, float life, float peak, bool forks = true) {
  // Positions are relative to filmBase, like FilmFx.
  StartCoroutine(FlashBolt(filmBase + top, filmBase + bot, width, jag, life, peak, forks));
 }
 GameObject FilmFx(string vfx, Vector3 pos, float scale, float life = 4f) {
  // Effects are tracked in filmLoose only when Vfx.Spawn returns one.
  var g = Vfx.Spawn(vfx, filmBase + pos, cam, scale, life); if (g != null) filmLoose.Add(g); return g;
 }
 // A soft plume of motes at a point in the film's set.
 ParticleSystem FilmMotes(Vector3 pos, Color c, float rate, float radius, float speed, float size, float life, float gravity=0f) {
  var go = new GameObject("Motes"); go.transform.SetParent(FR, false); go.transform.localPosition = pos;
  var ps = go.AddComponent<ParticleSystem>();
  // A newly added system plays by default, so it is stopped and cleared before its modules are
  // configured.
  ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
  var mn = ps.main;
  // Lifetime, speed and size each vary randomly between a fraction of the given value and the full
  // value.
  mn.loop = true; mn.startLifetime = new ParticleSystem.MinMaxCurve(life*0.6f, life);
  mn.startSpeed = new ParticleSystem.MinMaxCurve(speed*0.4f, speed); mn.startSize = new ParticleSystem.MinMaxCurve(size*0.5f, size);
  // World simulation leaves emitted motes where they were released if the parent moves.
  mn.startColor = c; mn.simulationSpace = ParticleSystemSimulationSpace.World; mn.gravityModifier = gravity; mn.maxParticles = 1500;
  var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
  var scriptHost = ps.shape; scriptHost.shapeType = ParticleSystemShapeType.Sphere; scriptHost.radius = radius;
  var col = ps.colorOverLifetime; col.enabled = true;
  var grad = new Gradient();
  grad.SetKeys(new[]{ new GradientColorKey(Color.white,0f), new GradientColorKey(Color.white,1f) },
               new[]{ new GradientAlphaKey(0f,0f), new GradientAlphaKey(1f,0.15f), new GradientAlphaKey(0f,1f) });
  col.color = new ParticleSystem.MinMaxGradient(grad);
  // Queue 3100 draws after the halos at 3060.
  go.GetComponent<ParticleSystemRenderer>().sharedMaterial = PitSprite(PitGlowTex(), Color.white, 3100);
  ps.Play();
  return ps;
 }
 // A soft oversized glow for behind a hero: half-dark silhouette against a light.
 GameObject FilmHalo(Vector3 pos, Vector2 size, Color c, Vector3 euler) {
  var g = HallQuad(FR, pos, euler, size, PitSprite(PitGlowTex(), c, 3060)); g.name = "Halo"; return g;
 }
 /// <summary>
 /// Sets the flash level for every hero index present in both arrays.
 /// </summary>
 void FilmHeroesGlow(Color c){ for (int i=0;i<party.Length && i<heroFlash.Length;i++) heroFlash[i] = 0.6f; }
 void FilmsRegister() {
  // Registration happens once, on the first call. Several ids share one method with different
  // arguments.
  if (films.Count > 0) return;
  films["marrowmeet"] = FilmMarrowMeet;
  films["lowroad"] = () => FilmTeach(0);
  films["sunroad"] = () => FilmTeach(1);
  films["highroad"] = () => FilmTeach(2);
  films["temple"] = FilmTempleShow;
  films["boots"] = FilmBoots;
  films["eyes"] = () => FilmEyes(false);
  films["dwarves"] = FilmDwarves;
  films["forge"] = FilmForge;
  films["sword"] = FilmSwordIsle;
  films["camp"] = FilmCamp;
  films["nisir"] = FilmNisir;
  films["voyage"] = () => FilmVoyage(null, false);
  films["escape"] = FilmEscape;
  films["tavern"] = FilmTavernShow;
  films["grove"] = FilmGrove;
  films["druidroad"] = () => FilmTeach(3);
  films[IrkallaStageId] = FilmIrkalla;
  films["sunken"] = FilmSunken;
  films["lansk"] = FilmLansk;
  films["fall"] = FilmFall;
  films["cave"] = TheCave;
  films["shrine"] = FilmShrine;
  films["valley"] = () => FilmEyes(true);
  films["arrive78"] = () => FilmArrival(78);
  films["arrive87"] = () => FilmArrival(87);
  films["arrive90"] = () => FilmArrival(90);
  films["arrive77"] = () => FilmArrival(77);
 }
 bool PlayFilm(string id, System.Action then = null) {
  FilmsRegister();
  System.Func<IEnumerator> f;
  // A film already playing or an unknown id leaves everything unchanged and returns false.
  if (filmOn || !films.TryGetValue(id, out f)) return false;
  StartCoroutine(FilmThen(f(), then));
  return true;
 }
 IEnumerator FilmThen(IEnumerator film, System.Action then) {
  // Runs the film as a nested coroutine. FilmEnd is then called only if the film did not end
  // itself, and the callback always runs afterwards.
  yield return film;
  if (filmOn) FilmEnd();
  if (then != null) then();
 }
 string ReelTrack() {
  // Until the zone score has loaded, the general "game" track is used.
  ZoneScore.Request(reelZone);
  if (!ZoneScore.Ready(reelZone)) return "game";
  return "zone_" + reelZone;
 }
 // The tour started from the command line: load the first usable save, then run the reel.
 IEnumerator ReelFromLaunch(string only = null) {
  reelNoSave = true;
  yield return new WaitForSecondsRealtime(1.5f);
  SaveData sd = null; string json = null;
  // Slots are tried in this order. An unreadable or unparsable file is skipped, as is a save with
  // no heroes.
  foreach (int slot in new int[]{0,1,2,3,-1}) {
   if (!File.Exists(SavePath(slot))) continue;
   try { json = File.ReadAllText(SavePath(slot)); sd = JsonUtility.FromJson<SaveData>(json); }
   catch (System.Exception) { sd = null; }
   if (sd != null && sd.heroes != null && sd.heroes.Length != 0) break;
   sd = null;
  }
  if (sd == null) { Say("No saved game to tour with."); yield break; }
  // The JSON text is kept so ReelReload can restore this same state between scenes.
  reelSaveJson = json; filmReel = true; state = State.Explore;
  SetPaused(false); ApplySave(sd);
  yield return new WaitForSecondsRealtime(1f);
  ReelClean();
  // A scene list given on launch makes the reel quit the application when it finishes.
  reelQuit = only != null;
  yield return FilmReel(only);
  if (videoRun) { yield return new WaitForSecondsRealtime(2.5f); Application.Quit(); yield break; }
  if (only != null && !creditsOpen && !pitOn) { yield return new WaitForSecondsRealtime(1.5f); Application.Quit(); }
 }
 void ReelReload() {
  if (reelSaveJson == null) return;
  // A failed reload is only logged, and the clean-up still runs.
  try { ApplySave(JsonUtility.FromJson<SaveData>(reelSaveJson)); }
  catch (System.Exception e) { Debug.LogWarning("[Reel] reload failed: " + e.Message); }
  ReelClean();
 }
 void ReelClean() {
  AbortScript();
  if (state == State.Combat) { foes.Clear(); ClearActors(); }
  if (arenaOn || hallOn) LeaveArena();
  state = State.Explore; beatOpenFlag = false; questDlg = null; sheetOpen = false;
  // Marking every beat as seen keeps story beats from opening in the middle of the reel.
  foreach (var b in Beats) beatsSeen.Add(b.id);
  FilmsPrime();
 }
 // Grab the last frame at half size, to fade out under the next title card.
 void ReelFreeze() {
  if (!filmReel || cam == null) return;
  try {
   // Half the screen size, with a floor of 64x36.
   int w = Mathf.Max(64, Screen.width/2), h = Mathf.Max(36, Screen.height/2);
   var rt = RenderTexture.GetTemporary(w, h, 24);
   var oldTarget = cam.targetTexture; var oldActive = RenderTexture.active;
   // The camera's own target is restored right after the one-off render, before pixels are read
   // from the active texture.
   cam.targetTexture = rt; cam.Render(); cam.targetTexture = oldTarget;
   RenderTexture.active = rt;
   // The texture is reused between freezes and rebuilt only when the screen size changes.
   if (reelFrozen == null || reelFrozen.width != w || reelFrozen.height != h) {
    if (reelFrozen != null) Destroy(reelFrozen);
    reelFrozen = new Texture2D(w, h, TextureFormat.RGB24, false);
   }
   reelFrozen.ReadPixels(new Rect(0f, 0f, w, h), 0, 0); reelFrozen.Apply();
   RenderTexture.active = oldActive; RenderTexture.ReleaseTemporary(rt);
   reelFrozenT0 = Time.unscaledTime;
  } catch (System.Exception) { reelFrozenT0 = -100f; }
 }
 /// <summary>
 /// Draws over a rect far wider than the GUI's 1280x720 layout so the black covers the screen at
 /// any scale.
 /// </summary>
 void DrawReelCard() {
  if (!filmReel) return;
  float now = Time.unscaledTime;
  if (filmOn || reelShow) {                       // fade in from the card's black
   // After the card, black fades from opaque to clear over 1 second starting at reelInT0.
   float fade = 1f - (now - reelInT0)/1f;
   if (fade > 0.001f) {
    GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(fade));
    GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white);
    GUI.color = Color.white;
   }
   return;
  }
  GUI.color = Color.black; GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white); GUI.color = Color.white;
  float frozen = 1f - (now - reelFrozenT0)/0.9f;
  if (reelFrozen != null && frozen > 0.001f) {
   // The frozen frame is in screen pixels, so it is drawn with the identity matrix and the GUI
   // matrix is restored afterwards.
   var m = GUI.matrix; GUI.matrix = Matrix4x4.identity;
   GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(frozen));
   GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), reelFrozen, ScaleMode.StretchToFill);
   GUI.color = Color.white; GUI.matrix = m;
  }
  if (reelCard == null) return;
  // Card text fades in over 0.6 seconds.
  float a = Mathf.Clamp01((now - reelCardT0)/0.6f);
  // The first part is the scene counter and the second is the title. A title that itself contains
  // "|" supplies the subtitle line.
  string[] lines = reelCard.Split('|');
  var top = new GUIStyle(small){alignment = TextAnchor.MiddleCenter, fontSize = 20};
  top.normal.textColor = new Color(0.72f, 0.66f, 0.5f, a);
  var mid = new GUIStyle(bold){alignment = TextAnchor.MiddleCenter, fontSize = 46};
  mid.normal.textColor = new Color(1f, 0.88f, 0.55f, a);
  var sub = new GUIStyle(small){alignment = TextAnchor.MiddleCenter, fontSize = 22};
  sub.normal.textColor = new Color(0.85f, 0.83f, 0.8f, a);
  GUI.Label(new Rect(0f, 250f, 1280f, 30f), lines[0], top);
  if (lines.Length > 1) GUI.Label(new Rect(0f, 290f, 1280f, 70f), lines[1], mid);
  if (lines.Length > 2) GUI.Label(new Rect(0f, 372f, 1280f, 34f), lines[2], sub);
 }
 // Plays the scenes in ReelOrder (or only those listed, comma-separated), each behind a title card.
 IEnumerator FilmReel(string only = null) {
  FilmsRegister();
  filmReel = true; reelShow = false;
  // With no save loaded, the current game is captured so every scene can start from the same
  // state.
  if (reelSaveJson == null) { try { reelSaveJson = JsonUtility.ToJson(Capture()); } catch (System.Exception) { } }
  // Listed ids are compared exactly as split, and scenes still play in ReelOrder. Ids not in
  // ReelOrder never play.
  string[] pick = only != null && only.Length > 0 ? only.Split(',') : null;
  int total = 0;
  foreach (string id in ReelOrder) if (pick == null || System.Array.IndexOf(pick, id) >= 0) total++;
  int at = 0;
  foreach (string id in ReelOrder) {
   if (pick != null && System.Array.IndexOf(pick, id) < 0) continue;
   at++;
   float w0 = Time.unscaledTime;
   while ((filmOn || state != State.Explore) && Time.unscaledTime - w0 < 6f) yield return null;
   if (filmOn) FilmEnd();
   // When reelKeep is set, the "namtar" scene keeps the state left by the scene before it.
   if (id != "namtar" || !reelKeep) ReelClean();
   yield return new WaitForSecondsRealtime(0.9f);
   string title; FilmTitles.TryGetValue(id, out title);
   reelCard = "Scene " + at + " of " + total + "|" + (title ?? id);
   reelCardT0 = Time.unscaledTime;
   ChapterMark((title ?? id).Replace("|", " - "));
   Debug.Log("[Reel] " + at + "/" + total + " " + id + " start");
   float t0 = Time.unscaledTime;
   // Ids without a registered film are played by ReelOld and start from a reload of the stored
   // save.
   bool old = !films.ContainsKey(id);
   reelZone = null;
   if (!old && ReelZones.TryGetValue(id, out reelZone)) ZoneScore.Request(reelZone);
   if (old && !(id == "namtar" && reelKeep)) ReelReload();
   while (Time.unscaledTime - t0 < BannerLife) yield return null;
   if (!old) { reelCard = null; reelInT0 = Time.unscaledTime; }
   if (old) {
    yield return ReelOld(id);
    // The last frame is frozen so it can fade under the next card.
    ReelFreeze(); reelShow = false;
    if (!creditsOpen && !pitOn && !reelKeep) ReelClean();
   } else {
    yield return films[id]();
    if (filmOn) FilmEnd();
   }
   Debug.Log("[Reel] " + id + " done " + (Time.unscaledTime - t0).ToString("0.0") + " s, state " + state + " hall " + hallOn + " arena " + arenaOn + " map " + (map != null ? map.id : -1));
   // Opening the credits or the pit ends the reel early.
   if (creditsOpen || pitOn) break;
  }
  if (reelQuit && !creditsOpen && !pitOn) { yield return new WaitForSecondsRealtime(1.3f); Application.Quit(); yield break; }
  // Unless the reel is set to quit, the game returns to the stored save state.
  if (!creditsOpen && !pitOn) { yield return new WaitForSecondsRealtime(1.2f); ReelReload(); }
  filmReel = false; reelCard = null; reelShow = false; reelZone = null;
  Say("That was the last scene.");
 }
 // Films whose moment the loaded game is already past count as seen.
 void FilmsPrime() {
  // Priming sets this flag so it runs once from FilmTick. ReelClean runs it again after resetting.
  filmPrimed = true;
  if (PartyHolds("Golden Boots") || Fl(106)) beatsSeen.Add("film_boots");
  if (Fl(13)) beatsSeen.Add("film_eyes");
  if (Fl(15)) beatsSeen.Add("film_forge");
  if (QuestStage("low") > 0) beatsSeen.Add("film_marrowmeet");
  if (PartyHolds("Dragon Gem") || Fl(137)) beatsSeen.Add("film_lansk");
  foreach (int m in new int[]{78, 87, 90}) if (Seen(m)) beatsSeen.Add("film_arrive" + m);
  if (Seen(73) || Seen(77)) beatsSeen.Add("film_arrive77");
  // The set of read paragraphs is read under its lock.
  lock (parasRead) {
   if (parasRead.Contains(127)) beatsSeen.Add("film_cave");
   if (parasRead.Contains(6)) beatsSeen.Add("film_shrine");
  }
 }
 void FilmTick() {
  // Films start only while exploring, with nothing else in progress.
  if (filmOn || map == null || vm == null || state != State.Explore || ScriptRunning || scriptFinishing || arenaOn || pitOn || Moving() || beatOpenFlag || tourHideHud || BeatsHeldBackForTour()) return;
  // The first eligible tick only primes, so seen films are recorded before any trigger is checked.
  if (!filmPrimed) { FilmsPrime(); return; }
  if (warpReel != null && !filmReel) {
   string w = warpReel; warpReel = null;
   FilmsRegister();
   // An empty request plays the whole reel, and a known id plays that film alone.
   if (w.Length == 0 || films.ContainsKey(w)) { StartCoroutine(FilmReel(w.Length == 0 ? null : w)); return; }
   Say("No film called " + w + ".");
   return;
  }
  if (filmReel) return;
  // Each trigger is marked seen before it plays, so it fires once even if PlayFilm declines. At
  // most one film starts per tick.
  if (map.id == 78 && !beatsSeen.Contains("film_boots") && PartyHolds("Golden Boots")) { beatsSeen.Add("film_boots"); PlayFilm("boots"); return; }
  if (map.id == 85 && !beatsSeen.Contains("film_eyes") && Fl(13)) { beatsSeen.Add("film_eyes"); PlayFilm("eyes"); return; }
  if (map.id == 86 && !beatsSeen.Contains("film_forge") && Fl(15)) { beatsSeen.Add("film_forge"); PlayFilm("forge"); return; }
  if (map.id == 108 && !beatsSeen.Contains("film_lansk") && PartyHolds("Dragon Gem")) { beatsSeen.Add("film_lansk"); PlayFilm("lansk"); return; }
  // Uses the Add result, so an arrival film starts only when its id was newly added.
  if ((map.id == 78 || map.id == 87 || map.id == 90) && beatsSeen.Add("film_arrive" + map.id)) { PlayFilm("arrive" + map.id); return; }
  // Maps 73 and 77 share one arrival film.
  if ((map.id == 73 || map.id == 77) && beatsSeen.Add("film_arrive77")) PlayFilm("arrive77");
 }
}
}
