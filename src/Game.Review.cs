/*
 * Loads a save and optionally moves the party to cells named in the tour flag file. It then floods
 * the map from the party's cell to find every walkable cell. It appends the result to a log: a
 * character grid, each reachable event cell, each special edge, and each place with its
 * reachability. Finally it takes a screenshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    // Tour check: loads the quicksave, optionally poses the party where the tour flag says, then logs which cells,
    // edges and places the party can reach from there and takes a screenshot.
    public partial class Game : MonoBehaviour
    {
        IEnumerator TourReach(string logPath)
        {
            // Each call reopens the log file and appends one line.
            void Log(string line) { File.AppendAllText(logPath, line + "\n"); }

            // The default save path strips "AutoPlay/saves" from the persistent data path. The
            // user-profile save replaces it only if that file exists.
            string savePath = Path.Combine(Application.persistentDataPath.Replace("AutoPlay/saves", ""), "quicksave.json");
            string gameSave = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData/LocalLow/DefaultCompany/Dragon Wars/quicksave.json");
            if (File.Exists(gameSave)) savePath = gameSave;
            // The word "slot3" in the flag file picks save3.json beside the user-profile
            // quicksave, whether or not that file exists.
            if (File.ReadAllText(TourFlag).Contains("slot3")) savePath = gameSave.Replace("quicksave.json", "save3.json");
            this.state = State.Explore;
            this.SetPaused(false);
            this.ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(savePath)));
            yield return new WaitForSecondsRealtime(2.5f);

            // The flag file is split on spaces. The second and third words are read as x and y,
            // for example "reach 12 7" poses the party at 12,7 with its current facing. Otherwise
            // the party stays where the save put it.
            string[] words = File.ReadAllText(TourFlag).Trim().Split(' ');
            int px, py;
            if (words.Length >= 3 && int.TryParse(words[1], out px) && int.TryParse(words[2], out py))
            {
                this.Pose(px, py, this.dir);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            Log("reach: map " + this.map.id + " party at " + this.gx + "," + this.gy + " facing " + this.dir + " (save " + savePath + ")");
            // Logs six flags of group 153 as 0 or 1, plus register 187.
            var flags = new StringBuilder("reach flags (153):");
            foreach (int f in new int[] { 33, 34, 35, 36, 109, 110 })
                flags.Append(" " + f + "=" + (this.vm.GetFlag(f, 153) ? 1 : 0));
            flags.Append("  R187=" + this.vm.R[187]);
            Log(flags.ToString());

            // A breadth-first flood over the grid. Cells are marked when queued, so each is
            // counted once, and the count includes the start cell.
            bool[,] seen = new bool[this.map.width, this.map.height];
            var queue = new Queue<Vector2Int>();
            queue.Enqueue(new Vector2Int(this.gx, this.gy));
            seen[this.gx, this.gy] = true;
            int count = 0;
            while (queue.Count > 0)
            {
                Vector2Int p = queue.Dequeue();
                count++;
                for (int d = 0; d < 4; d++)
                {
                    int nx = p.x + Dx[d];
                    int ny = p.y + Dy[d];
                    // On wrapping maps, steps off one side re-enter on the other. For example,
                    // with width 16, nx=-1 becomes 15.
                    if (this.map.Wraps)
                    {
                        nx = (nx + this.map.width) % this.map.width;
                        ny = (ny + this.map.height) % this.map.height;
                    }
                    // Blocked is asked from the current cell in direction d, so walls are judged
                    // from the side being left.
                    if (nx >= 0 && ny >= 0 && nx < this.map.width && ny < this.map.height && !seen[nx, ny] && !this.Blocked(p.x, p.y, d))
                    {
                        seen[nx, ny] = true;
                        queue.Enqueue(new Vector2Int(nx, ny));
                    }
                }
            }
            Log("reach: " + count + " cells can be walked to");

            for (int y = 0; y < this.map.height; y++)
            {
                var row = new StringBuilder("reach " + y.ToString("00") + " ");
                for (int x = 0; x < this.map.width; x++)
                    row.Append(x == this.gx && y == this.gy ? 'P' : seen[x, y] ? (this.map.Byte2(x, y) != 0 ? 'e' : 'R') : '#');
                Log(row.ToString());
            }

            string[] sides = { "north", "east", "south", "west" };
            for (int y = 0; y < this.map.height; y++)
            {
                for (int x = 0; x < this.map.width; x++)
                {
                    if (!seen[x, y]) continue;
                    if (this.map.Byte2(x, y) != 0)
                        Log("reach event cell " + x + "," + y + " event " + this.map.Byte2(x, y));
                    for (int d = 0; d < 4; d++)
                    {
                        int edge = this.Edge(x, y, d);
                        int nx = x + Dx[d];
                        int ny = y + Dy[d];
                        bool inside = nx >= 0 && ny >= 0 && nx < this.map.width && ny < this.map.height;
                        // Only edges of type 2 or higher are logged. The neighbour test does not
                        // wrap, so on a wrapping map an edge across the border is reported as
                        // leading out.
                        if (edge >= 2)
                            Log("reach edge type " + edge + " at " + x + "," + y + " " + sides[d] + " blocked=" + this.Blocked(x, y, d)
                                + (inside && seen[nx, ny] ? " (both sides reachable)" : " (leads out of this ground)"));
                    }
                }
            }
            foreach (Place place in this.places)
                Log("reach place " + place.x + "," + place.y + " kind " + place.kind + " '" + place.label + "' "
                    + (seen[place.x, place.y] ? "REACHABLE" : "not reachable") + (this.sealedPlaces.Contains(place) ? " sealed" : ""));
            // The screenshot is taken after every log line is written.
            yield return this.ShotTo("E:/Unity/DragonWars/Tour/reach.png");
        }
    }
}
