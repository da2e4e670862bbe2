/*
 * A single Unity component that creates itself after the first scene loads, holds the game's state
 * in fields, and in Awake sets up everything the first frame needs. Awake runs in a fixed order:
 * it loads and patches the map file and stops early if there are no maps, then prepares the
 * camera, torch and listener, names, travel and scripts, the solid UI textures, and the first map.
 * Only then does it read the command line to pick a startup coroutine. TopLevel and MapId report 0
 * on the title screen, and Shot writes the next rendered frame to a PNG.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private const string Intro = "Dragon Wars\n\nOceana is a drowning world of ten thousand islands, and the most fabled of them is Dilmun, the land where the sun sets. Your pilgrim barge glides into its ancient harbor with hopes running high - and the harbor officials arrest everyone aboard. One pilgrim in ten is taken to feed the dragons. The rest, your party among them, are stripped of everything and turned loose in the slums of Purgatory.\n\nNamtar, the Beast from the Pit, rules Dilmun and means to rule all Oceana. No one escapes Purgatory alive. Survive the slums, find the way out, and bring Namtar down.";
        private static readonly int[] Dx;
        private static readonly int[] Dy;

        /// <summary>
        /// Set to this instance in Awake before the map check, so it points here even when Awake
        /// disables the component for having no maps. If several Game objects ran Awake, the last
        /// one would win, but Boot only creates one when none exists.
        /// </summary>
        public static Game Current;

        /// <summary>
        /// Filled once in Awake from MapFile.Load and then patched by MapFixes.Apply. Awake
        /// requires at least one entry in file.maps to go on.
        /// </summary>
        private MapFile file;
        /// <summary>
        /// The live map. MapId reads its id, and a null value makes MapId report 0 just as the
        /// title state does.
        /// </summary>
        private MapData map;
        private GameObject dungeon;
        /// <summary>
        /// Either the scene's main camera or one Awake creates and tags, so later Camera.main
        /// lookups find it.
        /// </summary>
        private Camera cam;
        /// <summary>
        /// Parented to the camera in Awake, so the light travels and turns with the view.
        /// </summary>
        private Light torch;

        /// <summary>
        /// While this is State.Title, both TopLevel and MapId return 0 whatever the party or map
        /// hold.
        /// </summary>
        private State state;
        private int gx, gy, dir;
        private int steps;
        private int stepsSinceFight;
        private Vector3 targetPos;
        private float targetYaw;
        private float yaw;
        private bool[,] explored;
        private Texture2D miniTex;

        /// <summary>
        /// Of the textures on the next line, Awake builds white, shadeTex, redTex, panel, hpFill,
        /// mpFill and hpBack as solid colours.
        /// </summary>
        private GUIStyle title, body, small, bold, button, bar;
        private Texture2D shadeTex, redTex, white, panel, hpFill, mpFill, hpBack;
        private Texture2D stunFill;
        private GUIStyle tiny, floatStyle;
        private Vector2 logScroll;

        // Screenshot automation flag (written by Tools/auto_smoke.py, later Playwright in the web build)
        private const string AutoFlag = "E:/Unity/DragonWars/autoplay.flag";
        /// <summary>
        /// Shot appends the name and ".png" straight onto this string with no separator, so it must
        /// keep its trailing slash. File.WriteAllBytes throws if the folder does not exist.
        /// </summary>
        private const string AutoDir = "E:/Unity/DragonWars/AutoPlay/";
        private bool keepLocalFlags;

        private bool secretDoors;

        private const int MiniScale = 9, MiniPad = 9, MiniWall = 2;

        private State lastFolkState;    // last setting-up state, for the BACK button
        private float fade;
        private bool moveKeyGuard;    // a key that began a step must be released before the party steps again
        private int lastStepDir;      // direction of the step that key took
        private Light ambushLight;
        private bool ambushWarned;
        private float ambushStep;        // time of the ambusher's last closing step
        private int[,] ambushDist;       // BFS distance field from the party, shrine excepted
        private List<ArrangeSnapshot> arrangeUndo; // snapshots for arrange Undo
        private string sheetNote;                  // sheet status line: spell result last
        private float sheetNoteAt;                 // sheet note set time: clears on sheet reopen
        /// <summary>
        /// Holds the same count as ItemSlots below, 12, so the two stay in step only while both are
        /// edited together.
        /// </summary>
        private const int PackSize = 12;               // pack slots per character
        private static readonly GuideStep[] Guide;

        /// <summary>The furthest guide line with no way back.</summary>
        private const int GuideNoReturn = 10;

        private static readonly string[] AssistTips;

        private static readonly string[][] ItemHints;

        private static readonly CellHint[] CellHints;

        /// <summary>
        /// Static, so it outlives any single instance. Awake sets it from the presence of the
        /// -selftest argument on every start.
        /// </summary>
        private static bool selfTestRun;
        private bool firstRunOpen;
        private float fadeOut;
        private bool transferBusy;           // a Change-of-Equipment sequence owns the road
        private const float BannerLife = 3.4f;
        private float boonNext;
        /// <summary>
        /// volatile makes every read fetch the current value, so a write made on one thread is seen
        /// by another. The same holds for the other volatile fields here, which sit alongside the
        /// scriptThread field.
        /// </summary>
        private volatile bool queenWon;
        private const int QueenHoardGold = 1000;
        internal bool namtarSlain;
        private bool arenaOn;
        private Vector3 arenaSavedTarget;
        private float arenaSavedYaw;
        private int arenaSavedDir;
        private GameObject arenaQueen;
        private FoeModel arenaQueenFm;
        private float arenaQueenT;
        private Material arenaObsidian;
        private int arenaSession;
        private bool arenaCine;              // cutscene owns the camera (a fight is being set up)
        private bool arenaEntranceDone;      // the walk-in played this visit (replays skip it)
        private bool arenaSkip;              // the next walk-in is served cold (debug restage only)
        private bool arenaEntering;          // the walk-in still plays through a challenge prompt
        private bool cineEnding;             // the skip fade owns the farewell's exit
        private bool cineHush;               // fight voices mute behind the cutscene; prose owns the ear
        private bool cineHovering;           // she hovers in, steady (not the hurl's spin)
        private bool cineLookOverride;       // a stage look has the camera (chart still settles)
        private float arenaBars;             // letterbox height, eases to its mark during cutscenes
        private float cineStart;
        private float cineShake;
        private float cineRoll;              // Dutch tilt, radians
        private float cineVignette;
        private float cineStrobe;
        private float cineJitter;
        private float cineDark;
        private bool cineRotInit;
        private string cineName;
        private string cineText;
        private Transform cineBody;          // what the eyes track (grabbed body)
        private Vector3 cineCamPos;
        private Vector3 cineCamLook;
        private Vector3 cineHoverBase;
        private Vector3 cineLookAt;
        private AudioSource pitFurnace;      // the ledge's straining-iron drone
        private static Texture2D cineVigTex;
        private static readonly string[] NamtarLines;
        private bool arenaRiseSkip;
        private int riseCount;
        private static readonly UnityEngine.Color[] RiseTints;
        private static readonly string[] RiseCurses;

        private bool cellEscort;
        private bool cellSceneBusy;
        private bool prisonSceneDone;
        private int cellMode;
        private Light[] cellCorridorLights;
        private Transform cellDoor;
        private bool chartOpen;
        private Texture2D chartTex;
        private int[] chartDist;
        private Vector2Int chartFrom;
        /// <summary>
        /// static readonly fixes the reference, but the dictionary's contents can still change, and
        /// all instances share them for the life of the program.
        /// </summary>
        private static readonly Dictionary<string, float[]> stampCache;
        private static GUIStyle inkStyle;
        private static readonly UnityEngine.Color ChartInk;
        private float chartNoteUntil;
        private const char ChestEsc = '\u001B';
        private volatile bool chestToStore;
        private static readonly Chron[] Chronicle;
        private float chronNext;
        private Vector2 chronScroll;
        private Pending pending;
        private SpellDef spell;
        private int spellPower;
        private bool spellMenu;
        private bool sheetOpen;
        private int sheetHero;
        private int gold;
        private bool busy;
        private float shakeT;
        private const float FoeDepth = 2.9f;
        private float combatPitch;
        private bool stageLeft;
        private bool stageRight;
        private static readonly Vector3 CrouchOffset;
        /// <summary>
        /// Awake gives the camera this field of view at startup.
        /// </summary>
        private const float BaseFov = 72f;
        private float combatBack;
        private bool autoFight;
        private bool encounterPending;
        private List<List<MonsterType>> armyWaves;
        private List<MonsterType> forcedFoes;
        private int queenTurnsSinceDouble;
        private static SpellDef[] foeSpellbook;
        private bool armyFirstWalked;
        private int allyTurns;
        private int allyMax;
        private int respawnX;
        private int respawnY;
        private int respawnDir;
        private int spellPage;
        private bool itemMenu;
        private Item combatItem;
        private Item giveItem;
        private Item detailItem;
        private Item dropAsk;
        private static readonly (int, int, char)[] CouncilDoors;
        public static bool CouncilDoorForceShut;
        private Light crackLight;
        private bool crackWarned;
        private float crackStep;
        private int[,] crackDist;
        private const int DragonWarriorLife = 99;
        private const int DragonWarriorHealth = 90;
        private const int DragonWarriorStrike = 20;
        private const string DruidBye = "druidbye";
        private const string FastTestFlag = "E:/Unity/DragonWars/fasttest.flag";
        private const int FerryX = 21;
        private const int FerryY = 12;
        private const int FerryLandX = 22;
        private const int FerryLandY = 20;
        private static Transfer ferryTransfer;
        private static readonly string[] SpellIdNames;
        private const int ItemSpellAv = 5;
        private bool spellItemCharged;
        private Item castingItem;
        private float filmCapTilt;
        private bool filmOn;
        private bool filmStaged;
        private bool filmInHall;
        private bool filmSkipAll;
        private bool filmNext;
        private bool filmCutNow;
        private bool filmCapHold;
        private string filmCap;
        private string filmWho;
        private float filmCapT0;
        private GameObject filmRoot;
        private Vector3 filmBase;
        private Vector3 filmPos;
        private Vector3 filmLook;
        private float filmShake;
        private float filmBars;
        private float filmWhite;
        private float filmBlack;
        private Vector3 filmSavedTarget;
        private float filmSavedYaw;
        private int filmSavedDir;
        private static readonly string[] FilmHeroKeys;
        private List<GameObject> partyList;
        private float partyCol01;
        private float partyColSpots;
        private float partyHalf;
        private float partyCheckAt;
        private float partyWideSince;
        private bool partyNarrow;
        private GameObject filmBoxesRoot;
        private static readonly string[] FilmOrder;
        private static readonly string[] ReelOrder;
        private static readonly Dictionary<string, string> FilmTitles;
        private bool filmReel;
        private bool reelShow;
        private string reelCard;
        private string reelSaveJson;
        private float reelCardT0;
        private float reelFrozenT0;
        private Texture2D reelFrozen;
        private string reelZone;
        private static readonly Dictionary<string, string> ReelZones;
        private bool reelQuit;
        private bool reelNoSave;
        private bool filmPrimed;
        private string filmHero;
        private Material templeSunMat;
        private Material templeShaftMat;
        private GameObject templeCloth;
        private GameObject templeDark;
        private Light templeSun;
        private Light templeGold;
        private Transform templeDoorL;
        private Transform templeDoorR;
        private bool templeWon;
        private bool templeFightAsked;
        private static readonly string[] TempleCult;
        private string bootsCaster;
        private float cavePulse;
        private float caveDizzy;
        private float caveFace;
        private float shrineEyes;
        private volatile string scriptFilmWanted;
        private volatile bool scriptFilmPlayed;
        private const string RemainsName = "Namtar's Remains";
        private const int FinalMapId = 88;
        private const int FinalBattleMapId = 97;
        private static readonly FinalStation[] FinalStations;
        private const int FinalEdgeX = 20;
        private const int FinalEdgeY = 13;
        private bool finaleBusy;
        private bool creditsOpen;
        private float creditsStart;
        public bool finaleAuto;
        private GameObject carriedBody;
        private static readonly Vector2Int[] FinalRoute;
        private GameObject finaleTrail;
        private GameObject finalePortal;
        private Light finalePortalLight;
        private static readonly string[] CreditLines;
        private static MapData mapForFix;
        private GameObject gemQueen;
        private GameObject gemNamtar;
        private GameObject gemBeam;
        private GameObject gemBeamOuter;
        private GameObject gemPortal;
        private FoeModel gemQueenFm;
        private FoeModel gemNamtarFm;
        private Light gemLightning;
        private Light gemQueenLight;
        private Light gemNamtarLight;
        private ParticleSystem gemMouthFire;
        private ParticleSystem gemNamtarFire;
        private int gemBeat;
        private int gemStep;
        private int gemMeasure;
        private float gemBeatT0;
        private float gemSceneT0;
        private float gemNextBurst;
        private float gemNextFlash;
        private float gemQueenYaw;
        private float gemQueenPitch;
        private float gemBurn;
        private float gemRoutT0;
        private float gemGroundLift;
        private Vector3 gemQueenPos;
        private bool gemStarted;
        private bool gemMounted;
        private bool gemFinish;
        private bool gemEpilogue;
        private int gemShot;
        private float gemRetortT0;
        private const string GemRetortText = "Back in your hole, worm-mother! I caged your brood once and I will cage it again. Burn me, then: I have died before, and it never lasts!";
        private const string GemEpilogueText = "Silence. Then the black husk that was Namtar stirs. It lifts from the scorched earth, turning slowly, and is drawn up into the dark above the mountain. Where has he gone? Can anything still live in that? The portal at the edge of the plain still burns. Someone must go through and be sure.";
        private const float GemQueenH = 13f;
        private Vector3 gemLegStart;
        private Vector3 gemLandStart;
        private static readonly Vector3 GemNamtarAt;
        private static readonly Vector3 GemLandAt;
        private static readonly Vector3 GemStareCam;
        private AnimationClip gcFly;
        private AnimationClip gcHover;
        private AnimationClip gcLand;
        private AnimationClip gcTakeOff;
        private AnimationClip gcFire;
        private AnimationClip gcIdle;
        private AnimationClip gcAngry;
        private AnimationClip gcWalk;
        private Transform gemHead;
        private Vector3 gemHeadOff;
        private float gemCapT0;
        private float gemCloseT0;
        private bool gemCapClosable;
        private static readonly Vector3[] GemCams;
        private bool hallOn;
        private bool hallCine;
        private bool hallHold;
        private bool hallThreatDone;
        private bool hallRushPending;
        private int hallKind;
        private Transform hallDoorL;
        private Transform hallDoorR;
        private GameObject hallRoot;
        private bool helpOpen;
        private static readonly string[][] HelpKeys;
        private Place walkTarget;
        private Place hot;
        private int hotDist;
        private HashSet<int> splashEvents;
        private Place resumeTarget;
        private Place faceFor;
        private int resumeTries;
        private static readonly Vector3[] Dir3;
        private float pruneTimer;
        private float uiBlockedUntil;
        private const string IrkallaStageId = "irkalla";
        private bool irkallaScript;
        private bool irkallaWalking;
        private static readonly string[] IrkallaChains;
        private bool irkPrompted;
        private bool journalOpen;
        private int journalPage;
        private static readonly Dictionary<int, string> LandNames;
        private Vector2 storyScroll;
        private static readonly GuideStep MeetSlums;
        private static readonly Milestone[] Milestones;
        private static readonly MagicRoad[] MagicRoads;
        private int paraPicked;
        private bool paused;
        private bool optionsOpen;
        private bool confirmQuit;
        private float manualNoteUntil;
        private int optionsTab;
        private string[] defaultNames;
        private GUIStyle togStyle;
        private GameObject nergalDragon;
        private FoeModel nergalFm;
        private Vector3 nergalMouth;
        private Vector3 nergalDragonBase;
        private float nergalCheer;
        private bool nergalCheerOn;
        private bool nergalBusy;
        private bool nergalBitten;
        private bool nergalFightOn;
        private bool nergalSawCombat;
        private bool nergalSkip;
        private GameObject nergalVol;
        private Light nergalFlash;
        private Speaker nergalSpeaker;
        private float nergalBiteT0;
        private static readonly string[] OmensRoad;
        private static readonly string[] OmensShadow;
        private bool atkCustom;
        private int[] atkRank;
        private bool atkLoaded;
        private static readonly Regex SentenceEnd;
        private bool pitOn;
        private PitPhase pitPhase;
        private GameObject pitRoot;
        private GameObject pitSkyRoot;
        private GameObject pitAudioHost;
        private Vector3 pitPos;
        private float pitYaw;
        private float pitPitch;
        private float pitShake;
        private float pitStart;
        private float pitBlack;
        private bool pitNearRim;
        private bool pitThrown;
        private bool pitInLedge;
        private bool pitCursorLocked;
        private bool pitBodyFree;
        private float pitBars;
        private GameObject pitBody;
        private FoeModel pitBodyFm;
        private List<Material> pitBodyMats;
        private Light pitBodyLight;
        private string pitTalkName;
        private string pitTalkText;
        private float pitTalkUntil;
        public bool pitAutoThrow;
        private Material pitLavaMat;
        private Material pitStoneMat;
        private Material pitRockMat;
        private Material pitFloorMat;
        private Transform pitLavaA;
        private Transform pitLavaB;
        private Light pitGlow;
        private static Dictionary<string, float> pitTune;
        private static Texture2D pitBeamTex;
        private static Texture2D pitGlowTex;
        public int pitCleared;
        public int pitUnstuck;
        public int pitRemoved;
        private static Texture2D pitCloudTex;
        private float pitStorm01;
        private static readonly string[] PitNamed;
        private static readonly Dictionary<string, string[]> PitTalk;
        private static readonly string[] PitTalkCrowd;
        private AudioSource pitChant;
        private DwVm probeVm;
        private ProbeHost probe;
        private bool placesOpen;
        private static readonly string[] PersonWords;
        private static readonly string[] ObjectWords;
        private static readonly Regex PersonRx;
        private static readonly Regex ObjectRx;
        private static readonly Regex SpeechRx;
        private static readonly Regex SignRx;
        private static readonly Regex HoleRx;
        private static readonly Regex HiddenRx;
        private static readonly Dictionary<int, string> DestNames;
        private static readonly Regex TrapRx;
        private Dictionary<int, MapData> pristineMaps;
        private volatile bool townMap;
        private static readonly UnityEngine.Color[] KindColor;
        private static readonly string[] KindName;
        private const int QuestPlaceSub = 77;
        private GameObject queenBody;
        private FoeModel queenFm;
        private Vector3 queenMouth;
        private float queenBreath;
        private ParticleSystem queenSmoke;
        private bool queenFightOn;
        private bool queenSawCombat;
        private Speaker queenSpeaker;
        private bool queenPulling;
        private bool queenFightAsked;
        private bool queenOwnFight;
        private bool queenWonHandled;
        private bool queenRevisit;
        private QuestDlg questDlg;
        private System.Action afterVictory;
        private System.Action questFightNext;
        private bool reelKeep;
        private int reelAskShot;
        private float ridgeDuelNext;
        private int ridgeBeat;
        private const int StairSteps = 18;
        private const float LandingZ0 = 28.6f;
        private const float LandingZ1 = 40.6f;
        private RosterMode rosterMode;
        private Hero rosterPick;
        private bool rosterHub;
        private bool tavernMenuSeen;
        private bool createConfirm;
        private Vector2 newScroll;
        private int newHealth;
        private const int NewMin = 10;
        private const int NewMax = 20;
        private const int NewPool = 50;
        private const int NewSkillMax = 3;
        private static readonly int[] AttrCost;
        private static readonly Skill[] AllSkills;
        private static readonly string[] AttrNames;
        private static readonly string[] SuggestedNames;
        private bool slotsOpen;
        private bool slotsSave;
        private static string SaveDirOverride;
        private bool? hasSaves;
        private DwData dwData;
        private DwVm vm;
        private ScriptHost scriptHost;
        /// <summary>
        /// A separate thread. Fields it shares with the main loop must be read and written with
        /// that in mind, as the volatile ones are.
        /// </summary>
        private System.Threading.Thread scriptThread;
        private bool scriptFinishing;
        internal volatile int scriptFightGroup;
        private int scriptStepDir;
        /// <summary>
        /// With these values, ItemOff + ItemSlots * ItemSize = 236 + 12 * 23 = 236 + 276 = 512,
        /// which equals MemberSize. The last item slot therefore ends exactly at the member size,
        /// and changing any one of these constants breaks that fit.
        /// </summary>
        private const int MemberSize = 512;
        private const int GoldOff = 85;
        private const int ItemOff = 236;
        private const int ItemSize = 23;
        private const int ItemSlots = 12;
        private const int StatusOff = 76;
        private Dictionary<int, string> paragraphs;
        private static readonly UnityEngine.Color[] CompanionColors;
        private const int MaxParty = 7;
        private float ksPendSince;
        private Place scriptPlace;
        private int scriptArmedBefore;
        private Dictionary<string, KeyValuePair<long, List<string>>> shopSnap;
        private bool shopSaid;
        private int flashCount;
        private int paraOpen;
        private static readonly Regex ParaRef;
        private volatile bool cheerPending;
        private float scriptScroll;
        private static readonly Regex ShopLine;
        private static readonly Regex GoldLine;
        private static readonly Regex WhoHas;
        private static readonly SeaHub[] SeaHubs;
        private SeaHub seaLeg;
        private SeaHub seaLegTo;
        private string seaLead;
        private const int EdgeExitSub = 78;
        private int edgeX;
        private int edgeY;
        private int edgeD;
        private SpellDef detailSpell;
        private int sheetSpellPage;
        private int lightSteps;
        private int cloakSteps;
        private float lightBonus;
        private bool clanBuiltAwake;
        private static readonly int[][] ClanSpots;
        private static readonly Beat[] Beats;
        private Beat beat;
        private float beatStart;
        private bool beatOpenFlag;
        private bool beatReplay;
        private GUIStyle beatTitle;
        private GUIStyle beatText;
        private static string beatsTourWord;
        private float irkDiagT;
        private const int ShrineX = 13;
        private const int ShrineY = 4;
        private bool ritualBusy;
        private bool ritualDone;
        private float ritualDim;
        private float ritualFlash;
        private float ritualShake;
        private Transform tavernDoor;
        private float tavernIdle;
        private bool tavernScriptAsked;
        private static readonly Regex TavernNameRx;
        private const string TourFlag = "E:/Unity/DragonWars/tour.flag";
        private const string TourDir = "E:/Unity/DragonWars/Tour/";
        private bool tourHideHud;
        private string talkOutcome;
        private int assetShot;
        private static readonly int[][] UnreadCells;
        private static readonly object[][] EpicStops;
        private TransferFile travel;
        private Transfer pendingTransfer;
        private int pendingFacing;
        private static readonly (string, string, float, float, float)[] TunnelFormation;
        private static readonly Dictionary<string, int> spellActionIds;
        private Hero pendingSpellHero;
        private int pendingSpellCost;
        private SpellDef pendingSpell;
        private bool videoRun;
        private string pacedLog;
        private float pacedT0;
        private const string WarpFile = "E:/Unity/DragonWars/warp.txt";
        private bool warpClearNergal;
        private bool warpClearQueen;
        private bool warpGem;
        private string warpReel;

        /// <summary>
        /// Unity calls this static method by itself once the first scene has loaded, so no scene
        /// object is needed to start the game.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // The check keeps a single Game. When the scene already holds one, nothing is created
            // and that one's Awake does the setup.
            if (FindObjectOfType<Game>() == null)
                new GameObject("Dragon Wars").AddComponent<Game>();
        }

        /// <summary>Highest level in the party, or 0 outside the game.</summary>
        public int TopLevel
        {
            // The result starts at 0 and is raised only inside the game with a party present.
            get
            {
                int top = 0;
                if (state != State.Title && party != null)
                {
                    // Starting at 1 makes an empty party report 1, not 0. For levels 3, 7 and 5
                    // the loop keeps the larger value each time, giving 7.
                    top = 1;
                    foreach (Hero hero in party)
                        top = Mathf.Max(top, hero.level);
                }
                return top;
            }
        }

        /// <summary>The live map id, or 0 outside the game.</summary>
        public int MapId
        {
            get
            {
                // The title screen and a missing map both yield 0, so callers can treat 0 as "no
                // live map".
                if (state == State.Title || map == null)
                    return 0;
                return map.id;
            }
        }

        private void Awake()
        {
            // Cleared before anything else in Awake, ahead of the map load.
            Bestiary.Tune = null;
            Current = this;
            // Patching runs on the loaded file before the emptiness check below.
            file = MapFile.Load();
            MapFixes.Apply(file);
            // With no maps there is nothing to draw. Logging and setting enabled to false stop
            // Unity from calling this component's Update, and the return skips all the setup that
            // follows.
            if (file == null || file.maps == null || file.maps.Length == 0)
            {
                Debug.LogError("No maps found. Run Tools/export_dragonwars.py to create Assets/Resources/DragonWars/maps.json.");
                enabled = false;
                return;
            }

            // The existing main camera is reused when present. Otherwise one is built and tagged
            // MainCamera so that Camera.main resolves to it from then on.
            cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            // Solid-colour clearing with clip planes at 0.05 and 80 means anything nearer than
            // 0.05 or farther than 80 units from the camera is not drawn.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = BaseFov;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 80f;

            // Passing false to SetParent keeps the given local position, so the light sits 0.2
            // above and 0.2 ahead of the camera in its own space.
            var torchObject = new GameObject("Torch");
            torchObject.transform.SetParent(cam.transform, false);
            torchObject.transform.localPosition = new Vector3(0f, 0.2f, 0.2f);
            torch = torchObject.AddComponent<Light>();
            torch.type = LightType.Point;
            torch.range = 11f;
            torch.color = new UnityEngine.Color(1f, 0.78f, 0.5f);
            // A listener is added only when the camera has none, so a camera that already carries
            // one is left as it is.
            if (cam.GetComponent<AudioListener>() == null)
                cam.gameObject.AddComponent<AudioListener>();

            // These three loaders run before the first LoadMap call below, so whatever they set up
            // is in place when the map loads.
            LoadNames();
            LoadTravel();
            InitScripts();

            // FindObjectOfType returns only the first active MapViewer found. That one is switched
            // off while the game runs.
            MapViewer viewer = FindObjectOfType<MapViewer>();
            if (viewer != null)
                viewer.enabled = false;

            // Each texture is a single solid colour. The alpha values, 0.55 for shade, 0.8 for red
            // and 0.88 for panel, let the scene show through, while the bar fills are opaque.
            white = ProceduralArt.Solid(UnityEngine.Color.white);
            shadeTex = ProceduralArt.Solid(new UnityEngine.Color(0f, 0f, 0f, 0.55f));
            redTex = ProceduralArt.Solid(new UnityEngine.Color(0.15f, 0f, 0f, 0.8f));
            panel = ProceduralArt.Solid(new UnityEngine.Color(0.06f, 0.05f, 0.08f, 0.88f));
            hpFill = ProceduralArt.Solid(new UnityEngine.Color(0.8f, 0.2f, 0.2f));
            mpFill = ProceduralArt.Solid(new UnityEngine.Color(0.3f, 0.45f, 0.95f));
            hpBack = ProceduralArt.Solid(new UnityEngine.Color(0.15f, 0.12f, 0.14f));

            // The camera is placed at targetPos and turned by yaw alone right after the map load,
            // so the first frame starts from those values with a level view.
            LoadMap(mapIndex, -1, -1);
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // A flag counts only when it is a whole argument, because Array.IndexOf compares each
            // argument for an exact match.
            string[] args = System.Environment.GetCommandLineArgs();
            bool selfTest = System.Array.IndexOf(args, "-selftest") >= 0;
            selfTestRun = selfTest;
            // Setting AudioListener.volume to 0 silences all audio in the scene, and
            // Music.TestMute is raised alongside it.
            if (System.Array.IndexOf(args, "-mute") >= 0)
            {
                Music.TestMute = true;
                AudioListener.volume = 0f;
            }
            // Runs on every launch that gets this far, before any startup coroutine is chosen.
            VideoStart();
            // Both startup modes need -selftest together with their flag file. If both flag files
            // exist, only Tour starts, and the return also skips the -reel handling below.
            if (selfTest && File.Exists(TourFlag))
            {
                StartCoroutine(Tour());
                return;
            }
            if (selfTest && File.Exists(AutoFlag))
            {
                StartCoroutine(AutoPlay());
                return;
            }
            // The reel name is the argument after -reel, unless that argument is missing or starts
            // with "-". For example, "-reel intro -mute" gives "intro", while "-reel -mute" or a
            // trailing "-reel" gives null. When -reel appears twice, IndexOf uses the first one.
            if (System.Array.IndexOf(args, "-reel") >= 0)
            {
                int at = System.Array.IndexOf(args, "-reel");
                string reelName = at + 1 < args.Length && !args[at + 1].StartsWith("-") ? args[at + 1] : null;
                StartCoroutine(ReelFromLaunch(reelName));
            }
        }

        /// <summary>Saves the next rendered frame as a PNG in the autoplay folder.</summary>
        private IEnumerator Shot(string name)
        {
            // Waiting for the end of the frame lets rendering finish, so ReadPixels copies the
            // completed image from the active render target.
            yield return new WaitForEndOfFrame();
            // The texture is RGB24 with no mipmaps and matches the current screen size, so the
            // whole frame fits with no alpha channel.
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            // Apply pushes the read pixels into the texture before encoding.
            shot.Apply();
            // WriteAllBytes replaces any file of the same name, so repeating a shot name
            // overwrites the earlier image.
            File.WriteAllBytes(AutoDir + name + ".png", shot.EncodeToPNG());
            // The temporary texture is destroyed after every shot, so repeated captures do not
            // pile up textures in memory.
            Destroy(shot);
        }
    }
}
