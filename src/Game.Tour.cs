using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The self-test tours: the dispatcher that starts the tour the flag file names, and the
    /// helpers every tour shares (shots, poses, waits and log lines).
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs the tour that the first word of the tour flag file names; Awake starts it under
        /// -selftest while the file exists. The words after it are the tour's own options, which
        /// the tour reads from the same file (e.g. "reach 12 7", "viewat 86 10 4 2 wake",
        /// "byzridge flee", "newfoes dogonly", "shipback 2 walk round", "film filmreel:cave").
        /// Every tour logs to Tour/log.txt; lines are appended, so earlier runs stay in it.
        /// </summary>
        /// <remarks>
        /// Each word is its tour's name; the words the code already reads keep their spelling:
        ///   assets                      AssetsTour
        ///   byzroute, byzdrop, byzhall, byzdoor, byzomen, byzpath, byzwalk, byzridge, byzcrack,
        ///   byzcrackview                the Byz* tours (byzdrop: tunnel, ridge; byzridge: flee)
        ///   tunyes, tunno               ByzTunnel answering yes or no, its own log tags (chain)
        ///   nergalcourt, queenlair, dragonsheet, gemcall
        ///                               NergalCourtTour, QueenLairTour, DragonSheetTour, GemCallTour
        ///   film, filmreel[:ids]        FilmReelTour
        ///   tavernprobe, tavernall      TavernProbeTour, TavernAllTour
        ///   stairs88, putbody88, pocket88, chest88
        ///                               Stairs88Tour, PutBody88Tour, Pocket88Tour, Chest88Tour
        ///   forestfight, newfoes, foefloor
        ///                               ForestFightTour, NewFoesTour (treeonly, dogonly, ratonly),
        ///                               FoeFloorTour
        ///   viewat id x y [dir] [tag]   ViewAtTour (tags walkto, wake, step; won, druid2)
        ///   skelcage, idleview, signaudit, passageaudit, showcase
        ///   crowdview, fightend, shipuser, castdemo, approachview, faceview, walkview, houndview,
        ///   npcdrop                     the tour hooks of those names
        ///   foeview, npcview            FoeView, NpcView
        ///   heal, shop, shipall         HealTour, ShopTour, ShipAllTour
        ///   shipback [N]                ShipBackTour (walk, round, only=X)
        ///   sky [map ids]               SkyTour over those maps, or every map of the file
        ///   story                       StoryTour
        ///   ship, slab, sun             TourShip, TourSlab, TourSun
        ///   streets [map id]            TourStreets on that map, or on the map the game started on
        ///   reach [x y]                 TourReach (slot3)
        ///   firetest                    FireTestTour
        ///   marrow                      MarrowTour: the quest with Marrow and the tavern's volunteers
        /// An empty file runs the story tour: BeatsHeldBackForTour holds nothing back for a file
        /// with no word, just as for "story", so an empty file asks for a tour that lets the beats
        /// and films through, and the story tour is the one that watches them; it needs no save
        /// either. A first word that names no tour (beatshow and epicreview name none here) is
        /// logged, and nothing runs.
        /// </remarks>
        private IEnumerator Tour()
        {
            Directory.CreateDirectory(TourDir);
            // The story tour answers its prompt with AutoPlay's AnswerPrompt, which shoots into
            // AutoPlay's folder.
            Directory.CreateDirectory(AutoDir);
            string logPath = TourDir + "log.txt";
            string flag = File.ReadAllText(TourFlag);
            string[] words = flag.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string word = words.Length > 0 ? words[0] : "story";
            TourLog(logPath, "tour start: " + (words.Length > 0 ? string.Join(" ", words) : "(no word) story"));
            // As in AutoPlay, warnings, errors and exceptions from anywhere go into the tour's log.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Warning)
                    File.AppendAllText(logPath, type + ": " + msg + "\n" + stack + "\n");
            };
            IEnumerator run = TourNamed(word, words, flag, logPath);
            if (run == null)
            {
                TourLog(logPath, "tour: no tour is named '" + word + "'");
                yield break;
            }
            yield return run;
            TourLog(logPath, "tour done: " + word);
        }

        /// <summary>The tour a word names, with its options from the flag's words; null for none.</summary>
        private IEnumerator TourNamed(string word, string[] words, string flag, string logPath)
        {
            // "filmreel:a,b" names the film reel and its filter in one word.
            if (word.StartsWith("filmreel", StringComparison.Ordinal)) return FilmReelTour(logPath, flag);
            switch (word)
            {
                case "assets": return AssetsTour(logPath);
                case "byzroute": return ByzRoute(logPath);
                case "byzdrop": return ByzDrop(logPath);
                case "byzhall": return ByzHall(logPath);
                case "byzdoor": return ByzDoor(logPath);
                case "tunyes": return ByzTunnel(logPath, true);
                case "tunno": return ByzTunnel(logPath, false);
                case "byzomen": return ByzOmen(logPath);
                case "byzpath": return ByzPath(logPath);
                case "byzwalk": return ByzWalk(logPath);
                case "byzridge": return ByzRidge(logPath);
                case "byzcrack": return ByzCrack(logPath);
                case "byzcrackview": return ByzCrackView(logPath);
                case "nergalcourt": return NergalCourtTour(logPath);
                case "queenlair": return QueenLairTour(logPath);
                case "dragonsheet": return DragonSheetTour(logPath);
                case "gemcall": return GemCallTour(logPath);
                case "film": return FilmReelTour(logPath, flag);
                case "tavernprobe": return TavernProbeTour(logPath);
                case "stairs88": return Stairs88Tour(logPath);
                case "putbody88": return PutBody88Tour(logPath);
                case "pocket88": return Pocket88Tour(logPath);
                case "chest88": return Chest88Tour(logPath);
                case "forestfight": return ForestFightTour(logPath);
                case "newfoes": return NewFoesTour(logPath);
                case "foefloor": return FoeFloorTour(logPath);
                case "viewat": return ViewAtTour(logPath, flag);
                case "skelcage": return SkelCage(logPath);
                case "idleview": return IdleView(logPath);
                case "signaudit": return SignAudit(logPath);
                case "passageaudit": return PassageAudit(logPath);
                case "showcase": return Showcase(logPath);
                case "crowdview": return CrowdView(logPath);
                case "fightend": return FightEnd(logPath);
                case "shipuser": return ShipUser(logPath);
                case "castdemo": return CastDemo(logPath);
                case "approachview": return ApproachView(logPath);
                case "faceview": return FaceView(logPath);
                case "walkview": return WalkView(logPath);
                case "houndview": return HoundView(logPath);
                case "npcdrop": return NpcDrop(logPath);
                case "foeview": return FoeView(logPath);
                case "npcview": return NpcView(logPath);
                case "heal": return HealTour(logPath);
                case "shop": return ShopTour(logPath);
                case "shipall": return ShipAllTour(logPath);
                case "shipback": return ShipBackTour(logPath);
                case "tavernall": return TavernAllTour(logPath);
                case "sky":
                {
                    List<int> ids = TourNumbers(words);
                    // With no ids asked for, every map of the file is shown.
                    if (ids.Count == 0) foreach (MapData m in file.maps) ids.Add(m.id);
                    return SkyTour(logPath, ids);
                }
                case "story": return StoryTour(logPath);
                case "ship": return TourShip(logPath);
                case "slab": return TourSlab(logPath);
                case "streets":
                {
                    List<int> ids = TourNumbers(words);
                    return TourStreets(ids.Count > 0 ? ids[0] : map.id, logPath);
                }
                case "sun": return TourSun(logPath);
                case "reach": return TourReach(logPath);
                case "firetest": return FireTestTour(logPath);
                case "marrow": return MarrowTour(logPath);
                default: return null;
            }
        }

        /// <summary>The numbers among the words after the first, in order.</summary>
        private static List<int> TourNumbers(string[] words)
        {
            var numbers = new List<int>();
            for (int i = 1; i < words.Length; i++)
                if (int.TryParse(words[i], out int n)) numbers.Add(n);
            return numbers;
        }

        /// <summary>
        /// The tour of the quest with Marrow on map 71: the walk to him, his offer and its fight,
        /// the reward, then the tavern's script run up to its volunteers. Its body is MarrowTourRun.
        /// </summary>
        private IEnumerator MarrowTour(string logPath)
        {
            return new MarrowTourRun(0) { owner = this, logPath = logPath };
        }

        /// <summary>Saves the next rendered frame as a PNG at path, like Shot, creating its folder.</summary>
        private IEnumerator ShotTo(string path)
        {
            // As in Shot: the whole frame, interface included, is there only at the end of it.
            yield return new WaitForEndOfFrame();
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            shot.Apply();
            // Tours shoot into folders of their own (signs/, show/) and the self-test may shoot
            // before any tour made the Tour folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, shot.EncodeToPNG());
            Destroy(shot);
        }

        /// <summary>
        /// Puts the party on cell (x, y) facing facing (0 to 3), the camera there at once. No
        /// event of the cell runs: tours that want it walk onto the cell or run it themselves.
        /// </summary>
        private void Pose(int x, int y, int facing)
        {
            // A walk still under way would carry the party off the cell again.
            walkDirs.Clear();
            walkTarget = null;
            resumeTarget = null;
            gx = x;
            gy = y;
            dir = facing;
            targetYaw = yaw = facing * 90f;
            targetPos = EyePos(gx, gy);
            // Snapped, not glided: tours shoot right after posing, often with the game paused.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Reveal();
        }

        /// <summary>Lets the game run for seconds of real time, so it also passes while paused.</summary>
        private IEnumerator TourSettle(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
        }

        /// <summary>Appends one line to a tour's log.</summary>
        private static void TourLog(string logPath, string text)
        {
            AppendLog(logPath, text);
        }

        /// <summary>
        /// The note with where the party stands and what the game is doing, on one line: map,
        /// cell, facing, state, the last message and any script text.
        /// </summary>
        private string TourStatus(string note)
        {
            return note + ": map " + map.id + " at " + gx + "," + gy + " dir " + dir + " state " + state
                + " last [" + (log.Count > 0 ? log[log.Count - 1] : "") + "] text ["
                + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', '|') : "") + "]";
        }
    }
}
