/*
 * Declares the per-instance state that the methods of the Game MonoBehaviour share: the current
 * map index and party, the message log, combat turn data, camera and lighting values for scripted
 * scenes, save-slot and character-creation buffers, and the map, trap and quest bookkeeping. None
 * of it is static, so each Game component carries its own copy, set up by these initializers when
 * the component is constructed. Almost every collection is readonly, so code can clear and refill
 * it in place but cannot replace it with a new instance.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private int mapIndex = 1;
        /// <summary>
        /// The initializer calls Hero.StartingParty() each time the component is constructed,
        /// before any Unity message such as Awake runs.
        /// </summary>
        private Hero[] party = Hero.StartingParty();
        /// <summary>
        /// Being readonly, the list can only be emptied in place, for example with Clear; assigning
        /// a new list is a compile error.
        /// </summary>
        private readonly List<string> log = new List<string>();
        /// <summary>
        /// Unlike the collections around it this set is not readonly, so it can be replaced
        /// wholesale as well as cleared.
        /// </summary>
        private HashSet<int> seenEvents = new HashSet<int>();
        private readonly List<Monster> foes = new List<Monster>();
        private readonly Dictionary<int, int> mapLocalFlags = new Dictionary<int, int>();
        /// <summary>
        /// Each inner set must be created and stored under its key before an id can be added to it,
        /// because the outer dictionary starts empty.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> shownSecrets = new Dictionary<int, HashSet<int>>();
        private string stepGroup = "step_stone";
        private int ambushDistMap = -1;
        private int hopFrom = -1;
        private int hopTo = -1;
        private int hopVal = -1;
        private int hopPlaces = -1;
        private int hintCell = -1;
        private int hintMap = -1;
        private string bannerText = "";
        /// <summary>
        /// Time.time starts at 0, so at launch this start time already lies at least 99 seconds in
        /// the past; -9, -10 and -100 below work the same way with smaller or larger margins.
        /// </summary>
        private float bannerStart = -99f;
        private float cineDim = 1f;
        private float cineFov = 72f;
        private float cineBodyH = 16f;
        /// <summary>
        /// Starts equal to cineFov at 72, so the two agree until one of them is assigned.
        /// </summary>
        private float cineFovNow = 72f;
        private Quaternion cineRot = Quaternion.identity;
        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so this colour is fully opaque.
        /// </summary>
        private Color cineTextColor = new Color(0.97f, 0.92f, 0.9f);
        private readonly List<Material> cineMats = new List<Material>();
        private readonly List<Color> cineMatOrig = new List<Color>();
        private string chartNote = "";
        /// <summary>
        /// The only concurrent collection here, so string arrays can be enqueued from a thread
        /// other than Unity's main thread without a lock, and dequeued with TryDequeue.
        /// </summary>
        private readonly ConcurrentQueue<string[]> chestNotices = new ConcurrentQueue<string[]>();
        private float chestNoticedAt = -9f;
        private readonly Dictionary<string, List<StashItem>> chestStash = new Dictionary<string, List<StashItem>>();
        /// <summary>
        /// An empty array rather than null, so Length reads 0 and a foreach runs zero times before
        /// anything is assigned.
        /// </summary>
        private int[] order = new int[0];
        private int actor = -1;
        private int invest = 1;
        private readonly List<FoeActor> actors = new List<FoeActor>();
        /// <summary>
        /// Fixed at eight slots; any index of 8 or more throws IndexOutOfRangeException.
        /// </summary>
        private readonly float[] heroFlash = new float[8];
        private readonly List<Floater> floaters = new List<Floater>();
        private float foeK = 1f;
        /// <summary>
        /// An instance field initializer cannot read instance members, so FoeDepth, like BaseFov
        /// below, must be a constant or static member.
        /// </summary>
        private float stageDepth = FoeDepth;
        private int stageCapacity = 3;
        private readonly List<Vector2> plateSpots = new List<Vector2>();
        private readonly List<Renderer> hiddenOccluders = new List<Renderer>();
        private float combatFov = BaseFov;
        private string fightTrack = "combat";
        private string allyName = "";
        private string allyFx = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
        private readonly Dictionary<Hero, SummonBody> summonBodies = new Dictionary<Hero, SummonBody>();
        private int respawnMapId = -1;
        private readonly List<CouncilLeaf> councilLeaves = new List<CouncilLeaf>();
        private int crackDistMap = -1;
        private string filmName = "";
        private Quaternion filmRot = Quaternion.identity;
        private float filmFov = 60f;
        private float filmFovNow = 60f;
        private float filmEase = 2.2f;
        private readonly List<Light> filmFlicker = new List<Light>();
        private readonly List<float> filmFlickerBase = new List<float>();
        private readonly List<GameObject> filmLoose = new List<GameObject>();
        private readonly List<Vector3> partyLine = new List<Vector3>();
        private readonly List<Vector3> partyCol = new List<Vector3>();
        private readonly List<Transform> filmBoxes = new List<Transform>();
        private Quaternion partyRot = Quaternion.identity;
        private float filmBoxesAt = -100f;
        /// <summary>
        /// An enumerator returned by an iterator method cannot be reset, so storing a factory lets
        /// each run request a new IEnumerator instead of reusing a finished one.
        /// </summary>
        private readonly Dictionary<string, Func<IEnumerator>> films = new Dictionary<string, Func<IEnumerator>>();
        private float reelInT0 = -100f;
        private int cameFromMap = -1;
        private readonly List<Light> templePurple = new List<Light>();
        private readonly List<ParticleSystem> templeCandles = new List<ParticleSystem>();
        private float caveDim = 1f;
        private Color caveTint = Color.white;
        /// <summary>
        /// Starts unsignaled, so Wait blocks until Set is called; after that it stays signaled, and
        /// further waits return at once until Reset.
        /// </summary>
        private readonly ManualResetEventSlim scriptFilmDone = new ManualResetEventSlim(false);
        private readonly Queue<Beat> cardQueue = new Queue<Beat>();
        private float finaleFlashAt = -99f;
        private int lastFinalCell = -1;
        private readonly List<Renderer> finaleTrailRunes = new List<Renderer>();
        private readonly List<GemSoldier> gemArmy = new List<GemSoldier>();
        private readonly List<Material> gemNamtarMats = new List<Material>();
        private string gemCapText = "";
        private readonly Dictionary<string, GameObject> hallCast = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, FoeModel> hallModels = new Dictionary<string, FoeModel>();
        /// <summary>
        /// A readonly Vector3, so neither the whole value nor a single component such as x can be
        /// assigned; hallHoldPos below has no such restriction.
        /// </summary>
        private readonly Vector3 hallPark = new Vector3(0f, 1.65f, 3.5f);
        private readonly Dictionary<string, Speaker> hallSpeakers = new Dictionary<string, Speaker>();
        private Vector3 hallHoldPos = new Vector3(0f, 3f, 6f);
        private Vector3 hallHoldLook = new Vector3(0f, 0f, 11.9f);
        private readonly List<int> walkDirs = new List<int>();
        private readonly HashSet<Place> sealedPlaces = new HashSet<Place>();
        private int hotGx = -1;
        private int hotGy = -1;
        private int hotDir = -1;
        private int hotMap = -1;
        private bool hotDirty = true;
        private int splashMap = -1;
        private readonly Dictionary<int, int> storyToggle = new Dictionary<int, int>();
        /// <summary>
        /// Iterates in ascending order and ignores an id that is added a second time.
        /// </summary>
        private readonly SortedSet<int> parasRead = new SortedSet<int>();
        private string manualNote = "";
        private readonly List<NergalBat> nergalBats = new List<NergalBat>();
        private readonly List<NergalFolk> nergalFolk = new List<NergalFolk>();
        private Vector3 nergalDragonScale = Vector3.one;
        private readonly List<Renderer> nergalHidden = new List<Renderer>();
        private readonly List<GameObject> nergalStatic = new List<GameObject>();
        private int nergalPixelLights = -1;
        private int nextOmenStep = -1;
        private int lastOmen = -1;
        private readonly Vector3 pitOrigin = new Vector3(6000f, 0f, 6000f);
        private readonly Dictionary<string, int> pitTalkIdx = new Dictionary<string, int>();
        private float pitEscapeAt = -1f;
        private readonly List<Light> pitBraziers = new List<Light>();
        private readonly List<ParticleSystem> pitFlames = new List<ParticleSystem>();
        private readonly List<float> pitFlameRate = new List<float>();
        private readonly List<Scenery.Folk> pitFolk = new List<Scenery.Folk>();
        private readonly List<Vector3> pitFolkPos = new List<Vector3>();
        private float pitGlowMul = 1f;
        private bool pitStorm = true;
        private readonly List<GameObject> pitAssetFx = new List<GameObject>();
        /// <summary>
        /// The only public field, so other types can read and modify the list's contents, though
        /// readonly still stops them from replacing the list.
        /// </summary>
        public readonly List<Place> places = new List<Place>();
        private readonly HashSet<int> holeCells = new HashSet<int>();
        /// <summary>
        /// Its indexer throws KeyNotFoundException for a cell with no entry, so a lookup that may
        /// miss needs TryGetValue.
        /// </summary>
        private readonly Dictionary<int, Place> placeAt = new Dictionary<int, Place>();
        private readonly List<Place> quietPlaces = new List<Place>();
        private readonly List<QueenHatch> queenBrood = new List<QueenHatch>();
        private readonly List<GameObject> queenStatic = new List<GameObject>();
        private readonly List<Renderer> queenHidden = new List<Renderer>();
        private int queenPixelLights = -1;
        private readonly Vector3 queenPark = new Vector3(0f, 1.65f, -9f);
        private readonly Dictionary<string, int> questStage = new Dictionary<string, int>();
        private readonly Dictionary<int, string> questFolk = new Dictionary<int, string>();
        private int questLastCell = -1;
        /// <summary>
        /// The tuple elements are named, so entries can be read as thief and victim instead of
        /// Item1 and Item2.
        /// </summary>
        private readonly List<(FoeModel thief, FoeModel victim)> ridgeDuels = new List<(FoeModel thief, FoeModel victim)>();
        private string newName = "";
        /// <summary>
        /// The array reference is readonly but its elements are not; all four start at 10 and can
        /// each be changed.
        /// </summary>
        private readonly int[] newAttr = new int[] { 10, 10, 10, 10 };
        private readonly Dictionary<Skill, int> newSkill = new Dictionary<Skill, int>();
        /// <summary>
        /// A newly created bool[,] has every cell false, so a map's grid reads as entirely unmarked
        /// until cells are set.
        /// </summary>
        private readonly Dictionary<int, bool[,]> exploredByMap = new Dictionary<int, bool[,]>();
        private string slotNote = "";
        /// <summary>
        /// Four entries, each holding SaveData's default value until it is filled.
        /// </summary>
        private readonly SaveData[] slotInfo = new SaveData[4];
        private int confirmSlot = -1;
        private string typedLine = "";
        private readonly Dictionary<string, byte[]> itemTemplates = new Dictionary<string, byte[]>();
        private readonly HashSet<Item> carriedBefore = new HashSet<Item>();
        private int ksLastPend = -1;
        private int shopAsks = -1;
        private string lastFlash = "";
        private float lastFlashAt = -10f;
        private float scriptTop = 250f;
        private readonly List<ParaLink> paraLinks = new List<ParaLink>();
        private int ksAnyFrame = -1;
        private readonly Dictionary<string, Speaker> speakers = new Dictionary<string, Speaker>();
        private readonly List<CellChange> cellChanges = new List<CellChange>();
        private readonly Dictionary<int, SeaPlan> seaPlans = new Dictionary<int, SeaPlan>();
        private int seaPlansAt = -1;
        private int edgeAt = -1;
        private readonly List<StoneStatue> clanDwarves = new List<StoneStatue>();
        private readonly HashSet<string> beatsSeen = new HashSet<string>();
        private readonly List<TavernSeat> tavernSeats = new List<TavernSeat>();
        private readonly Dictionary<int, int> trapCells = new Dictionary<int, int>();
        /// <summary>
        /// Like shownSecrets, the inner set for a map must exist before any cell can be added under
        /// that key.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> sensedTraps = new Dictionary<int, HashSet<int>>();
        private readonly List<GameObject> trapMarks = new List<GameObject>();
    }
}
