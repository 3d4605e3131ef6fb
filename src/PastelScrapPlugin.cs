/*
 * Adds a set of custom scrap items to the game through LethalLib when the plugin loads, and wires
 * up their held-item behavior while the game runs. Awake loads optional sounds and mug textures,
 * then passes each entry of the static Defs table to Register. Register builds a network prefab
 * with a model hierarchy, collider, audio source and scan node, creates an Item, attaches a
 * component chosen by Kind, and registers the item as scrap. Vanilla items are only reachable once
 * StartOfRound exists, so Update keeps calling TryPatchSfx until it can borrow grab, pocket and
 * drop sounds from named vanilla items, and MugRatio sizes the mug against the vanilla one on
 * first successful use. Update also sends each fresh left click to the held item's
 * IPastelUse.LocalUse.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Aldara.PastelScrap
{
    [BepInPlugin("sellaria.cozyitems", "Cozy Items", "2.0.2")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class PastelScrapPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static state shared across the plugin: Awake and Register fill it, and it is internal so
        /// other classes of the plugin can read it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string AssetDir;
        /// <summary>
        /// Bound in Awake under the "Visual" section with a default of true.
        /// </summary>
        internal static ConfigEntry<bool> GlassTransparent;
        /// <summary>
        /// Stays null until TryPatchSfx finds a flashlight prefab with a non-empty flashlightClips
        /// array.
        /// </summary>
        internal static AudioClip FlipClip;
        /// <summary>
        /// Each clip is null when its file failed to load in TryWav, so any code that plays these
        /// must tolerate null.
        /// </summary>
        internal static AudioClip ConsoleOn, ConsoleOff, Ding, Shutter, Lever, Spray, Jingle, Lullaby, GumballTurn, FanLoop, TamaOn, TamaOff, CandleOn, CandleOff;
        /// <summary>
        /// Filled by LoadMugVariants; a variant whose load throws is skipped, so there can be fewer
        /// than six entries.
        /// </summary>
        internal static Texture2D[] MugTex;
        internal static Color[] MugColors;
        /// <summary>
        /// Set by Register only for the Kind.Mug entry; both stay null if that entry failed, and
        /// MugRatio then returns 1.
        /// </summary>
        internal static GameObject MugPrefab;
        internal static Item MugItem;

        void Awake()
        {
            // Assigned first because TryWav, LoadMugVariants and Register all log through it.
            Log = Logger;
            GlassTransparent = Config.Bind("Visual", "GlassTransparent", true,
                "Render glass parts (slippers, perfume, clock cover) as transparent. Set false if they look wrong.");
            // Every asset path below is joined onto this folder next to the plugin DLL, so it must
            // be set before any load.
            AssetDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");

            // A missing or broken sound file leaves its clip null and logs a warning; it never
            // stops the plugin from loading.
            ConsoleOn = TryWav("Console_On.wav"); ConsoleOff = TryWav("Console_Off.wav");
            Ding = TryWav("Toaster_Ding.wav"); Shutter = TryWav("Camera_Shutter.wav");
            Lever = TryWav("Toaster_Lever.wav"); Spray = TryWav("Perfume_Spray.wav");
            Jingle = TryWav("SnowGlobe_JingleBells.wav"); Lullaby = TryWav("MusicBox_Lullaby.wav");
            GumballTurn = TryWav("Gumball_Turn.wav"); FanLoop = TryWav("Fan_Loop.wav");
            TamaOn = TryWav("Tama_On.wav"); TamaOff = TryWav("Tama_Off.wav");
            CandleOn = TryWav("Candle_On.wav"); CandleOff = TryWav("Candle_Off.wav");

            // Fills MugTex and MugColors; this step does not depend on the Defs loop below.
            LoadMugVariants();
            // Each Def is registered in its own try, so a broken asset drops only that item;
            // Prefabs.Count in the log line therefore counts only the items that succeeded.
            foreach (Def d in Defs)
                try { Register(d); }
                catch (System.Exception e) { Log.LogError("PastelScrap: failed to create " + d.Id + ": " + e); }
            Log.LogInfo("Cozy Items " + Info.Metadata.Version + " loaded: " + Prefabs.Count + " scrap items.");
        }

        /// <summary>
        /// Wraps Assets.LoadWav so any exception becomes a logged warning and a null result.
        /// </summary>
        static AudioClip TryWav(string f)
        {
            try { return Assets.LoadWav(Path.Combine(AssetDir, f)); }
            catch (System.Exception e) { Log.LogWarning("sound " + f + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Builds the mug variant arrays. For each of the six names it loads
        /// CherryMug_&lt;name&gt;.png and reads the color stored under that name in
        /// CherryMug_colors.json.
        /// </summary>
        static void LoadMugVariants()
        {
            string[] names = { "Pink", "Mint", "Lavender", "Butter", "Sky", "Cream" };
            List<Texture2D> texs = new List<Texture2D>();
            List<Color> cols = new List<Color>();
            string json = "";
            // A read failure is ignored; json stays empty and each variant's color lookup runs
            // against that.
            try { json = File.ReadAllText(Path.Combine(AssetDir, "CherryMug_colors.json")); } catch { }

            foreach (string n in names)
            {
                // Texture and color share one try, so an exception in either step skips the rest
                // of that variant and logs a warning.
                try
                {
                    texs.Add(Assets.LoadTexPublic("CherryMug_" + n + ".png"));
                    Vector3 c = Assets.JsonVec(json, n);
                    // Only x, y and z come from the JSON vector; alpha is always 1.
                    cols.Add(new Color(c.x, c.y, c.z, 1f));
                }
                catch (System.Exception e) { Log.LogWarning("mug variant " + n + ": " + e.Message); }
            }
            MugTex = texs.ToArray();
            MugColors = cols.ToArray();
        }

        /// <summary>
        /// Builds one scrap item from a Def. The order matters: the model hierarchy must be
        /// complete before its bounds are measured, and those bounds then size the collider and
        /// give the resting vertical offset. Any exception here is caught by Awake's per-Def catch.
        /// </summary>
        void Register(Def d)
        {
            // The "PastelScrap_" + Id name is also used for item.name below.
            GameObject prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("PastelScrap_" + d.Id);
            prefab.layer = 6;
            var net = prefab.GetComponent<NetworkObject>();
            // Turns off Netcode's automatic parent syncing and keeps the object alive when its
            // owner disconnects.
            if (net != null) { net.AutoObjectParentSync = false; net.DontDestroyWithOwner = true; }
            // Assigning a tag that the project does not define throws, so the failure is swallowed
            // and the prefab is still built.
            try { prefab.tag = "PhysicsProp"; } catch { }

            // All mesh parts hang under this Model child, so d.Scale applies to them uniformly and
            // the whole model can be recentered as a unit later.
            GameObject model = new GameObject("Model");
            model.transform.SetParent(prefab.transform, false);
            model.transform.localScale = Vector3.one * d.Scale;

            // Stays null for every Kind except Phone; it is handed to PastelPhone in the switch
            // below.
            Transform lidPivot = null;
            // Maps each group name to its list of part objects. The Phone branch indexes "Base"
            // and "Lid" directly, so a model without those keys throws and the item is skipped.
            var parts = Assets.LoadModel(Path.Combine(AssetDir, d.File + ".psm"));
            if (d.Kind == Kind.Phone)
            {
                // FlipPhone.json supplies pivotZ, the hinge position along Z, and lbHalf, which
                // raises Body by that amount on Y.
                string j = File.ReadAllText(Path.Combine(AssetDir, "FlipPhone.json"));
                float pivotZ = Assets.JsonFloat(j, "pivotZ"), half = Assets.JsonFloat(j, "lbHalf");
                GameObject body = new GameObject("Body");
                body.transform.SetParent(model.transform, false);
                body.transform.localPosition = new Vector3(0f, half, 0f);
                foreach (GameObject go in parts["Base"]) go.transform.SetParent(body.transform, false);
                GameObject pivot = new GameObject("LidPivot");
                pivot.transform.SetParent(body.transform, false);
                pivot.transform.localPosition = new Vector3(0f, 0f, pivotZ);
                // The lid starts rotated to PastelPhone.ClosedAngle about X, so a freshly spawned
                // phone appears closed.
                pivot.transform.localRotation = Quaternion.AngleAxis(PastelPhone.ClosedAngle, Vector3.right);
                foreach (GameObject go in parts["Lid"]) go.transform.SetParent(pivot.transform, false);
                lidPivot = pivot.transform;
            }
            else
            {
                // Optional per-group offsets; when the file is missing, json is empty and each
                // offset is read from that.
                string mp = Path.Combine(AssetDir, d.File + ".json");
                string json = File.Exists(mp) ? File.ReadAllText(mp) : "";
                foreach (var kv in parts)
                {
                    Transform parent = model.transform;
                    // Parts in the unnamed group go straight under Model. Each named group gets
                    // its own child at its JSON offset, so later code can find it by name.
                    if (kv.Key != "")
                    {
                        GameObject sub = new GameObject(kv.Key);
                        sub.transform.SetParent(model.transform, false);
                        sub.transform.localPosition = Assets.JsonVec(json, kv.Key);
                        parent = sub.transform;
                    }
                    foreach (GameObject go in kv.Value) go.transform.SetParent(parent, false);
                }
                // Parts hidden until an effect runs
                foreach (string h in new[] { "FlashGlow", "DropBall", "FlameOn" })
                {
                    // Find searches only direct children of Model, which is where named groups
                    // were placed; models without these groups are unaffected.
                    Transform hp = model.transform.Find(h);
                    // Shrunk to a near-zero scale rather than deactivated.
                    if (hp != null) hp.localScale = Vector3.one * 0.0001f;
                }
            }

            // Bounds are measured in prefab-local space with the scaled model attached. Shifting
            // Model by the center puts the geometry's middle at the prefab origin; for example, a
            // center of (0, 0.1, 0) moves Model down by 0.1. Zeroing b.center keeps b consistent
            // with that shift.
            Bounds b = Assets.LocalBounds(prefab.transform, 0.01f);
            model.transform.localPosition -= b.center;
            b.center = Vector3.zero;

            // The true argument includes inactive children, so every part ends up on layer 6.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 6;

            // The solid collider matches the recentered bounds exactly, which is why its center is
            // zero.
            BoxCollider col = prefab.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size = b.size;
            col.isTrigger = false;

            // The source is fully 3D, with linear falloff between 1 and 20 units; it does not play
            // on awake.
            AudioSource au = prefab.AddComponent<AudioSource>();
            au.playOnAwake = false;
            au.spatialBlend = 1f;
            au.minDistance = 1f;
            au.maxDistance = 20f;
            au.rolloffMode = AudioRolloffMode.Linear;

            // The scan node is a separate child with its own small collider. Its header shows the
            // item's display name.
            GameObject scan = new GameObject("ScanNode");
            scan.transform.SetParent(prefab.transform, false);
            scan.layer = 22;
            BoxCollider sc = scan.AddComponent<BoxCollider>();
            sc.size = Vector3.one * 0.4f;
            sc.isTrigger = false;
            ScanNodeProperties node = scan.AddComponent<ScanNodeProperties>();
            node.maxRange = 13;
            node.minRange = 1;
            node.requiresLineOfSight = true;
            node.headerText = d.Display;
            node.subText = "Value: ";
            node.nodeType = 2;
            node.creatureScanID = -1;

            // The Item is created at runtime, with a value range of Min to Max and weight from the
            // Def.
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "PastelScrap_" + d.Id;
            item.itemName = d.Display;
            item.isScrap = true;
            item.minValue = d.Min;
            item.maxValue = d.Max;
            item.weight = d.Weight;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.itemSpawnsOnGround = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.isConductiveMetal = false;
            item.allowDroppingAheadOfPlayer = true;
            item.restingRotation = d.Rest;
            try
            {
                // floorYOffset is set by reflection as int or float, whichever type the field
                // turns out to be, and skipped if the field does not exist. It is 90 minus
                // FrontYaw, so the default FrontYaw of 0 gives 90 and GlassPumps (-90) gives 180.
                System.Reflection.FieldInfo fy = typeof(Item).GetField("floorYOffset");
                if (fy != null)
                {
                    float floorYOffset = 90f - d.FrontYaw;
                    if (fy.FieldType == typeof(int)) fy.SetValue(item, (int)floorYOffset);
                    else if (fy.FieldType == typeof(float)) fy.SetValue(item, floorYOffset);
                }
            }
            catch { }
            item.rotationOffset = d.RotOff;
            item.positionOffset = d.PosOff;
            // Picks the bounds half-extent along the axis that points up at the resting rotation,
            // with a 1 degree tolerance. Rest.x near 90 or 270 uses z, so the headsets with
            // (90,0,0) use extents.z. Rest.z near ±90 or 270 uses x, as for the Umbrella's
            // (0,0,90). Everything else, such as (0,0,0), uses y.
            item.verticalOffset = Mathf.Abs(d.Rest.x - 90f) < 1f || Mathf.Abs(d.Rest.x - 270f) < 1f ? b.extents.z :
                                   Mathf.Abs(Mathf.Abs(d.Rest.z) - 90f) < 1f || Mathf.Abs(d.Rest.z - 270f) < 1f ? b.extents.x : b.extents.y;
            item.itemIcon = Assets.LoadIcon(Path.Combine(AssetDir, d.File + "_icon.png"));

            // Sound donors are stored by name because vanilla items are not available yet;
            // TryPatchSfx resolves index 0 as grab and index 1 as drop.
            SfxTargets.Add(new KeyValuePair<Item, string[]>(item, new[] { d.Grab, d.Drop }));
            // Only items with a Tip get a tooltip and have syncUseFunction cleared.
            if (d.Tip != null) { item.syncUseFunction = false; item.toolTips = new[] { d.Tip }; }
            item.spawnPrefab = prefab;

            GrabbableObject comp;
            // Chooses the behavior component by Kind; any Kind not listed, including Prop, gets a
            // plain PastelProp.
            switch (d.Kind)
            {
                case Kind.Phone: PastelPhone ph = prefab.AddComponent<PastelPhone>(); ph.LidPivot = lidPivot; comp = ph; break;
                case Kind.Console: comp = prefab.AddComponent<PastelConsole>(); break;
                case Kind.Camera: comp = prefab.AddComponent<PastelCamera>(); break;
                case Kind.Toaster: comp = prefab.AddComponent<PastelToaster>(); break;
                case Kind.Perfume: comp = prefab.AddComponent<PastelPerfume>(); break;
                case Kind.SnowGlobe: comp = prefab.AddComponent<PastelSnowGlobe>(); break;
                case Kind.Gumball: comp = prefab.AddComponent<PastelGumball>(); break;
                case Kind.Fan: comp = prefab.AddComponent<PastelFan>(); break;
                case Kind.MusicBox: comp = prefab.AddComponent<PastelMusicBox>(); break;
                case Kind.Toggle: comp = prefab.AddComponent<PastelToggle>(); break;
                // The mug also records its prefab and item so MugRatio can later resize it.
                case Kind.Mug: comp = prefab.AddComponent<PastelMug>(); MugPrefab = prefab; MugItem = item; break;
                default: comp = prefab.AddComponent<PastelProp>(); break;
            }
            comp.itemProperties = item;
            ((PastelProp)comp).FrontYaw = d.FrontYaw;
            comp.grabbable = true;
            comp.grabbableToEnemies = true;
            comp.isInFactory = true;
            // Uses the first MeshRenderer found among the prefab's children.
            comp.mainObjectRenderer = prefab.GetComponentInChildren<MeshRenderer>();

            // Registered on every level type, with d.Rarity as its spawn weight; the prefab joins
            // Prefabs only after this succeeds.
            LethalLib.Modules.Items.RegisterScrap(item, d.Rarity, Levels.LevelTypes.All);
            Prefabs.Add(prefab);
        }

        /// <summary>
        /// Holds only prefabs whose Register call completed.
        /// </summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// A value of -1 means the mug ratio has not been computed yet; any value above 0 is the
        /// cached result.
        /// </summary>
        static float _mugRatio = -1f;
        /// <summary>
        /// Each entry pairs an Item with its pipe-separated grab and drop donor names.
        /// </summary>
        static readonly List<KeyValuePair<Item, string[]>> SfxTargets = new List<KeyValuePair<Item, string[]>>();

        /// <summary>
        /// Returns the scale that matches our mug to the vanilla one. While StartOfRound, its item
        /// list or MugPrefab is missing, it returns 1 without caching, so a later call can try
        /// again.
        /// </summary>
        internal static float MugRatio()
        {
            if (_mugRatio > 0f) return _mugRatio;
            if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null || MugPrefab == null) return 1f;
            // The cache is set to 1 before the real work, so a missing mug, a rejected ratio or an
            // exception all fix the result at 1 with no retry.
            _mugRatio = 1f;
            try
            {
                Item mug = null;
                // Takes the first vanilla item named "Mug" or "Coffee mug" (case-insensitive) that
                // has a prefab and is not our own mug.
                foreach (Item it in StartOfRound.Instance.allItemsList.itemsList)
                    if (it != null && it.spawnPrefab != null && it != MugItem && (
                        string.Equals(it.itemName, "Mug", System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(it.itemName, "Coffee mug", System.StringComparison.OrdinalIgnoreCase)))
                    { mug = it; break; }
                if (mug == null) { Log.LogWarning("vanilla Mug not found, keeping mug size"); return _mugRatio; }
                Transform vt = mug.spawnPrefab.transform;
                Bounds vb = Assets.LocalBounds(vt, 1e-6f);
                Vector3 vs = vb.size;
                vs.Scale(vt.lossyScale);
                Bounds ob = Assets.LocalBounds(MugPrefab.transform, 0.01f);
                Vector3 os = ob.size;
                float vv = Mathf.Abs(vs.x * vs.y * vs.z), ov = Mathf.Abs(os.x * os.y * os.z);
                // The ratio is the cube root of the volume ratio. For example, a vanilla box of
                // 0.2³ = 0.008 against ours at 0.4³ = 0.064 gives 0.125^(1/3) = 0.5. When either
                // volume is near zero, it falls back to comparing the largest dimensions.
                float ratio = (vv > 1e-9f && ov > 1e-9f) ? Mathf.Pow(vv / ov, 1f / 3f) :
                    Mathf.Max(vs.x, Mathf.Max(vs.y, vs.z)) / Mathf.Max(os.x, Mathf.Max(os.y, os.z));
                // Ratios that are NaN or outside 0.2 to 4 are rejected, which leaves the cached 1.
                if (float.IsNaN(ratio) || ratio < 0.2f || ratio > 4f) { Log.LogWarning("mug ratio out of range " + ratio); return _mugRatio; }
                _mugRatio = ratio;
                // This runs at most once, because the cached value short-circuits every later
                // call, so verticalOffset is never scaled twice.
                if (MugItem != null) MugItem.verticalOffset *= ratio;
                Log.LogDebug("Mug matched to vanilla: vanilla " + vs + " ours " + os + " ratio " + ratio);
            }
            catch (System.Exception e) { Log.LogWarning("mug size: " + e.Message); }
            return _mugRatio;
        }

        /// <summary>
        /// Set at the start of the single pass, so TryPatchSfx does its work once even if a later
        /// step throws.
        /// </summary>
        bool _sfxDone;
        void TryPatchSfx()
        {
            // Update calls this every frame; it does nothing until the vanilla item list exists,
            // and nothing after its single pass.
            if (_sfxDone || StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return;
            _sfxDone = true;
            List<Item> all = StartOfRound.Instance.allItemsList.itemsList;

            // Tries each pipe-separated name in order and returns the first item that matches it,
            // ignoring case, so name order sets the priority. For example, "Hairdryer|Hair
            // dryer|Remote" returns Hairdryer if present, otherwise Hair dryer, otherwise Remote.
            Item Find(string names)
            {
                foreach (string n in names.Split('|'))
                    foreach (Item it in all)
                        if (it != null && string.Equals(it.itemName, n, System.StringComparison.OrdinalIgnoreCase)) return it;
                return null;
            }

            // A failure in the transparency pass is logged and does not block the sound patching
            // below.
            try { Assets.FixTransparency(all); }
            catch (System.Exception e) { Log.LogWarning("glass fix: " + e.Message); }

            foreach (var entry in SfxTargets)
            {
                Item donor = Find(entry.Value[0]), rel = Find(entry.Value[1]);
                // The pocket sound falls back to the donor's grab sound when the donor has no
                // pocket sound of its own.
                if (donor != null) { entry.Key.grabSFX = donor.grabSFX; entry.Key.pocketSFX = donor.pocketSFX != null ? donor.pocketSFX : donor.grabSFX; }
                if (rel != null) entry.Key.dropSFX = rel.dropSFX;
                Log.LogDebug("SFX for " + entry.Key.itemName + ": " + (donor != null ? donor.itemName : "none") + " / " + (rel != null ? rel.itemName : "none"));
            }
            // Takes the first clip from the first MonoBehaviour on the flashlight prefab that has
            // a public flashlightClips field holding a non-empty AudioClip array.
            Item fl = Find("Flashlight|Pro-flashlight");
            if (fl != null && fl.spawnPrefab != null)
                foreach (MonoBehaviour mb in fl.spawnPrefab.GetComponents<MonoBehaviour>())
                {
                    var f = mb.GetType().GetField("flashlightClips");
                    if (f != null && f.GetValue(mb) is AudioClip[] cs && cs.Length > 0) { FlipClip = cs[0]; break; }
                }
        }

        /// <summary>
        /// Runs every frame: it retries the one-time patch, ticks CozyNet, and handles clicks for
        /// the held item.
        /// </summary>
        void Update()
        {
            TryPatchSfx();
            CozyNet.Tick();
            var mouse = Mouse.current;
            PlayerControllerB pc = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Reads the raw mouse, and wasPressedThisFrame fires once per press, not while the
            // button is held.
            if (mouse != null && pc != null && mouse.leftButton.wasPressedThisFrame)
            {
                GrabbableObject held = pc.currentlyHeldObjectServer;
                IPastelUse pu = held as IPastelUse;
                // Fires only when the held object implements IPastelUse and is not pocketed.
                if (pu != null && !held.isPocketed) pu.LocalUse();
            }
        }

        /// <summary>
        /// One entry per item. Min and Max set the value range, Rarity is the spawn weight, and
        /// Grab and Drop list vanilla item names in priority order for borrowed sounds. Rest is the
        /// resting rotation and drives verticalOffset, RotOff and PosOff set the held pose, and
        /// Kind defaults to Prop.
        /// </summary>
        static readonly Def[] Defs =
        {
            new Def { Id = "LightPinkHeadset", Display = "Pink Headset", File = "LightPinkHeadset", Min = 60, Max = 110, Rarity = 30, Weight = 1.05f, Scale = 2.2f,
                      Grab = "Hairdryer|Hair dryer|Remote", Drop = "Hairdryer|Hair dryer|Remote", Rest = new Vector3(90, 0, 0), RotOff = new Vector3(0, 90, 0), PosOff = new Vector3(0, 0.02f, -0.05f) },
            new Def { Id = "LightBlueHeadset", Display = "Blue Headset", File = "LightBlueHeadset", Min = 60, Max = 110, Rarity = 30, Weight = 1.05f, Scale = 2.2f,
                      Grab = "Hairdryer|Hair dryer|Remote", Drop = "Hairdryer|Hair dryer|Remote", Rest = new Vector3(90, 0, 0), RotOff = new Vector3(0, 90, 0), PosOff = new Vector3(0, 0.02f, -0.05f) },
            new Def { Id = "GlassPumps", Display = "Glass Slippers", File = "GlassPumps", Min = 90, Max = 170, Rarity = 22, Weight = 1.08f, Scale = 2.7f, FrontYaw = -90f,
                      Grab = "Perfume bottle|Flask|Jar", Drop = "Perfume bottle|Flask|Jar", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(-155, -175, 70), PosOff = new Vector3(0, 0.03f, -0.06f) },

            new Def { Id = "FlipPhone", Display = "Flip Phone", File = "FlipPhone", Min = 70, Max = 130, Rarity = 26, Weight = 1.02f, Scale = 3f, Kind = Kind.Phone, Tip = "Open / Close : [LMB]",
                      Grab = "Remote|Cell phone", Drop = "Remote|Cell phone", Rest = new Vector3(270, 0, 0), RotOff = new Vector3(90, 180, 85), PosOff = new Vector3(0, 0.05f, -0.045f) },
            new Def { Id = "GameConsole", Display = "Pastel Game Console", File = "GameConsole", Min = 80, Max = 140, Rarity = 26, Weight = 1.04f, Scale = 3f, Kind = Kind.Console, Tip = "Power : [LMB]",
                      Grab = "Remote|Cell phone", Drop = "Remote|Cell phone", Rest = new Vector3(270, 0, 0), RotOff = new Vector3(62, 90, 0), PosOff = new Vector3(0, 0.08f, -0.07f) },
            new Def { Id = "DigitalCamera", Display = "Pink Digital Camera", File = "DigitalCamera", Min = 90, Max = 160, Rarity = 24, Weight = 1.05f, Scale = 3f, Kind = Kind.Camera, Tip = "Take photo : [LMB]",
                      Grab = "Remote|Cell phone", Drop = "Remote|Cell phone", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(-50, -90, 0), PosOff = new Vector3(0, 0.09f, -0.08f) },
            new Def { Id = "PerfumeBottle", Display = "Perfume Bottle", File = "PerfumeBottle", Min = 80, Max = 140, Rarity = 26, Weight = 1.03f, Scale = 3f, Kind = Kind.Perfume, Tip = "Spray : [LMB]",
                      Grab = "Perfume bottle|Flask", Drop = "Perfume bottle|Flask", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(50, 90, 0), PosOff = new Vector3(0, 0.08f, -0.06f) },
            new Def { Id = "AlarmClock", Display = "Alarm Clock", File = "AlarmClock", Min = 50, Max = 100, Rarity = 28, Weight = 1.06f, Scale = 2.6f,
                      Grab = "Clock|Alarm clock|Old phone|Remote", Drop = "Clock|Alarm clock|Old phone|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(50, 90, 0), PosOff = new Vector3(0, 0.09f, -0.07f) },
            new Def { Id = "Toaster", Display = "Mint Toaster", File = "Toaster", Min = 100, Max = 180, Rarity = 20, Weight = 1.18f, Scale = 1.6f, Kind = Kind.Toaster, Tip = "Toast : [LMB]",
                      Grab = "Hairdryer|Hair dryer|Cash register", Drop = "Hairdryer|Hair dryer|Cash register", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(88, 90, 0), PosOff = new Vector3(0, 0.15f, -0.08f) },
            new Def { Id = "CherryMug", Display = "Cherry Mug", File = "CherryMug", Min = 40, Max = 80, Rarity = 30, Weight = 1.03f, Scale = 3.4f, Kind = Kind.Mug,
                      Grab = "Mug|Coffee mug|Flask", Drop = "Mug|Coffee mug|Flask", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(-50, -90, 0), PosOff = new Vector3(0, 0.08f, -0.07f) },
            new Def { Id = "SnowGlobe", Display = "Snow Globe", File = "SnowGlobe", Min = 90, Max = 170, Rarity = 22, Weight = 1.06f, Scale = 3.4f, Kind = Kind.SnowGlobe, Tip = "Music + snow : [LMB]",
                      Grab = "Flask|Jar of pickles", Drop = "Flask|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(88, 90, 0), PosOff = new Vector3(0, 0.13f, -0.09f) },
            new Def { Id = "GumballMachine", Display = "Gumball Machine", File = "GumballMachine", Min = 80, Max = 150, Rarity = 22, Weight = 1.14f, Scale = 2.2f, Kind = Kind.Gumball, Tip = "Turn the knob : [LMB]",
                      Grab = "Cash register|Hairdryer|Hair dryer", Drop = "Cash register|Hairdryer|Hair dryer", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(95, 90, 0), PosOff = new Vector3(0.11f, 0.25f, -0.1f) },
            new Def { Id = "TeddyBear", Display = "Teddy Bear", File = "TeddyBear", Min = 50, Max = 110, Rarity = 28, Weight = 1.03f, Scale = 3f,
                      Grab = "Toy cube|Remote", Drop = "Toy cube|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(88, 90, 0), PosOff = new Vector3(0, 0.17f, -0.1f) },
            new Def { Id = "MiniFan", Display = "Mini Fan", File = "MiniFan", Min = 60, Max = 120, Rarity = 24, Weight = 1.07f, Scale = 2.8f, Kind = Kind.Fan, Tip = "Power : [LMB]",
                      Grab = "Hairdryer|Hair dryer|Remote", Drop = "Hairdryer|Hair dryer|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(88, 90, 0), PosOff = new Vector3(0, 0.18f, -0.1f) },
            new Def { Id = "PearlJewelryBox", Display = "Pearl Jewelry Box", File = "PearlJewelryBox", Min = 110, Max = 200, Rarity = 18, Weight = 1.05f, Scale = 2.8f,
                      Grab = "Jar of pickles|Toy cube|Remote", Drop = "Jar of pickles|Toy cube|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(88, 90, 0), PosOff = new Vector3(0, 0.16f, -0.1f) },
            new Def { Id = "MusicBox", Display = "Music Box", File = "MusicBox", Min = 100, Max = 180, Rarity = 20, Weight = 1.08f, Scale = 3f, Kind = Kind.MusicBox, Tip = "Play / Stop : [LMB]",
                      Grab = "Toy cube|Remote", Drop = "Toy cube|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(88, 90, 0), PosOff = new Vector3(0.075f, 0.195f, -0.1f) },
            new Def { Id = "MechKeyboard", Display = "Mechanical Keyboard", File = "MechKeyboard", Min = 60, Max = 120, Rarity = 22, Weight = 1.06f, Scale = 2.3f,
                      Grab = "Remote|Toy cube", Drop = "Remote|Toy cube", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(95, 90, 0), PosOff = new Vector3(0.07f, 0.24f, -0.14f) },
            new Def { Id = "Gamepad", Display = "Gamepad", File = "Gamepad", Min = 50, Max = 100, Rarity = 24, Weight = 1.03f, Scale = 3f,
                      Grab = "Remote|Toy cube", Drop = "Remote|Toy cube", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(100, 90, 0), PosOff = new Vector3(0.06f, 0.18f, -0.1f) },
            new Def { Id = "HairDryer", Display = "Hair Dryer", File = "HairDryer", Min = 60, Max = 120, Rarity = 22, Weight = 1.06f, Scale = 2.8f,
                      Grab = "Hairdryer|Hair dryer", Drop = "Hairdryer|Hair dryer", Rest = new Vector3(90, 0, 0), RotOff = new Vector3(-180, -180, 105), PosOff = new Vector3(-0.03f, 0.134f, -0.02f) },
            new Def { Id = "FlatIron", Display = "Hair Straightener", File = "FlatIron", Min = 50, Max = 110, Rarity = 22, Weight = 1.04f, Scale = 2f,
                      Grab = "Hairdryer|Hair dryer|Remote", Drop = "Hairdryer|Hair dryer|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(-180, -180, 90), PosOff = new Vector3(-0.03f, 0.11f, 0.09f) },
            new Def { Id = "StrawberryCake", Display = "Strawberry Cake", File = "StrawberryCake", Min = 70, Max = 140, Rarity = 20, Weight = 1.05f, Scale = 3.4f,
                      Grab = "Toy cube|Jar of pickles", Drop = "Toy cube|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(0.07f, 0.2f, -0.1f) },
            new Def { Id = "MilkCarton", Display = "Milk Carton", File = "MilkCarton", Min = 30, Max = 70, Rarity = 30, Weight = 1.04f, Scale = 2.8f,
                      Grab = "Toy cube|Jar of pickles", Drop = "Toy cube|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(75, 90, 0), PosOff = new Vector3(0.1f, 0.2f, -0.09f) },
            new Def { Id = "GlassOfMilk", Display = "Glass of Milk", File = "GlassOfMilk", Min = 30, Max = 70, Rarity = 28, Weight = 1.03f, Scale = 2.6f,
                      Grab = "Jar of pickles|Flask", Drop = "Jar of pickles|Flask", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(75, 90, 0), PosOff = new Vector3(0.09f, 0.18f, -0.09f) },
            new Def { Id = "WaterBottle", Display = "Water Bottle", File = "WaterBottle", Min = 20, Max = 60, Rarity = 32, Weight = 1.02f, Scale = 2.8f,
                      Grab = "Flask|Jar of pickles", Drop = "Flask|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(75, 90, 0), PosOff = new Vector3(0.1f, 0.19f, -0.09f) },
            new Def { Id = "OrangeJuiceBox", Display = "Orange Juice", File = "OrangeJuiceBox", Min = 20, Max = 60, Rarity = 32, Weight = 1.02f, Scale = 2.6f,
                      Grab = "Toy cube|Jar of pickles", Drop = "Toy cube|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(75, 90, 0), PosOff = new Vector3(0.09f, 0.18f, -0.09f) },
            new Def { Id = "Apple", Display = "Apple", File = "Apple", Min = 20, Max = 50, Rarity = 34, Weight = 1.02f, Scale = 3.4f,
                      Grab = "Toy cube|Jar of pickles", Drop = "Toy cube|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(75, 90, 0), PosOff = new Vector3(0.05f, 0.14f, -0.08f) },
            new Def { Id = "CupRamen", Display = "Cup Ramen", File = "CupRamen", Min = 30, Max = 70, Rarity = 30, Weight = 1.02f, Scale = 2.8f,
                      Grab = "Toy cube|Jar of pickles", Drop = "Toy cube|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(0.06f, 0.16f, -0.09f) },
            new Def { Id = "WateringCan", Display = "Watering Can", File = "WateringCan", Min = 40, Max = 90, Rarity = 26, Weight = 1.06f, Scale = 2.6f,
                      Grab = "Flask|Jar of pickles", Drop = "Flask|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(0, 0.188f, -0.275f) },
            new Def { Id = "PiggyBank", Display = "Piggy Bank", File = "PiggyBank", Min = 80, Max = 160, Rarity = 22, Weight = 1.08f, Scale = 3f,
                      Grab = "Jar of pickles|Toy cube", Drop = "Jar of pickles|Toy cube", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(-0.022f, 0.266f, -0.09f) },
            new Def { Id = "Umbrella", Display = "Umbrella", File = "Umbrella", Min = 40, Max = 90, Rarity = 26, Weight = 1.04f, Scale = 1.25f,
                      Grab = "Remote|Toy cube", Drop = "Remote|Toy cube", Rest = new Vector3(0, 0, 90), RotOff = new Vector3(72, 90, 0), PosOff = new Vector3(0.456f, 0.312f, 0.03f) },
            new Def { Id = "JamJar", Display = "Strawberry Jam", File = "JamJar", Min = 30, Max = 70, Rarity = 30, Weight = 1.04f, Scale = 3.2f,
                      Grab = "Jar of pickles|Flask", Drop = "Jar of pickles|Flask", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(0.013f, 0.188f, -0.09f) },
            new Def { Id = "Tamagotchi", Display = "Tamagotchi", File = "Tamagotchi", Min = 70, Max = 130, Rarity = 24, Weight = 1.02f, Scale = 3.4f, Kind = Kind.Toggle, Tip = "Power : [LMB]",
                      Grab = "Remote|Cell phone", Drop = "Remote|Cell phone", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(76, 90, 0), PosOff = new Vector3(0.12f, 0.144f, -0.03f) },
            new Def { Id = "FlowerVase", Display = "Flower Vase", File = "FlowerVase", Min = 60, Max = 120, Rarity = 24, Weight = 1.06f, Scale = 2f,
                      Grab = "Flask|Jar of pickles", Drop = "Flask|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(76, 90, 0), PosOff = new Vector3(0.146f, 0.218f, 0f) },
            new Def { Id = "DessertPlate", Display = "Dessert Plate", File = "DessertPlate", Min = 50, Max = 110, Rarity = 24, Weight = 1.04f, Scale = 2.8f,
                      Grab = "Toy cube|Jar of pickles", Drop = "Toy cube|Jar of pickles", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(74, 90, -10), PosOff = new Vector3(0.04f, 0.174f, -0.2f) },
            new Def { Id = "FirstAidKit", Display = "First Aid Kit", File = "FirstAidKit", Min = 50, Max = 100, Rarity = 26, Weight = 1.06f, Scale = 2.6f,
                      Grab = "Toy cube|Remote", Drop = "Toy cube|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(0.034f, 0.167f, -0.235f) },
            new Def { Id = "Toothbrush", Display = "Toothbrush", File = "Toothbrush", Min = 10, Max = 40, Rarity = 32, Weight = 1.01f, Scale = 2f,
                      Grab = "Remote|Toy cube", Drop = "Remote|Toy cube", Rest = new Vector3(0, 0, 90), RotOff = new Vector3(72, 90, 0), PosOff = new Vector3(0.086f, 0.116f, 0.02f) },
            new Def { Id = "Toolbox", Display = "Small Toolbox", File = "Toolbox", Min = 60, Max = 120, Rarity = 24, Weight = 1.1f, Scale = 2.2f,
                      Grab = "Toy cube|Cash register", Drop = "Toy cube|Cash register", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(78, 90, 0), PosOff = new Vector3(0.005f, 0.172f, -0.235f) },
            new Def { Id = "MiniVacuum", Display = "Mini Vacuum", File = "MiniVacuum", Min = 60, Max = 120, Rarity = 22, Weight = 1.08f, Scale = 2.6f,
                      Grab = "Hairdryer|Hair dryer|Remote", Drop = "Hairdryer|Hair dryer|Remote", Rest = new Vector3(0, 0, 90), RotOff = new Vector3(74, 90, 0), PosOff = new Vector3(0.115f, 0.205f, -0.05f) },
            new Def { Id = "HairBrush", Display = "Hair Brush", File = "HairBrush", Min = 20, Max = 60, Rarity = 30, Weight = 1.02f, Scale = 2f,
                      Grab = "Remote|Toy cube", Drop = "Remote|Toy cube", Rest = new Vector3(0, 0, 90), RotOff = new Vector3(72, 90, 0), PosOff = new Vector3(0.074f, 0.156f, 0.02f) },
            new Def { Id = "CandleWarmer", Display = "Candle Warmer", File = "CandleWarmer", Min = 50, Max = 110, Rarity = 24, Weight = 1.05f, Scale = 3.4f, Kind = Kind.Toggle, Tip = "Light / Blow out : [LMB]",
                      Grab = "Jar of pickles|Flask", Drop = "Jar of pickles|Flask", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(80, 90, 0), PosOff = new Vector3(-0.015f, 0.214f, -0.09f) },
            new Def { Id = "PhotoFrame", Display = "Photo Frame", File = "PhotoFrame", Min = 40, Max = 90, Rarity = 28, Weight = 1.04f, Scale = 2.8f,
                      Grab = "Toy cube|Remote", Drop = "Toy cube|Remote", Rest = new Vector3(0, 0, 0), RotOff = new Vector3(76, 90, 0), PosOff = new Vector3(0.041f, 0.217f, -0.185f) },
        };

        /// <summary>
        /// Plain data for one item, read only by Register. FrontYaw defaults to 0, which gives a
        /// floorYOffset of 90.
        /// </summary>
        sealed class Def
        {
            public string Id, Display, File, Tip;
            public int Min, Max, Rarity;
            public float Weight, Scale;
            public string Grab, Drop;
            public Kind Kind;
            public Vector3 Rest, RotOff, PosOff;
            public float FrontYaw = 0f;
        }
    }

    // Which component Register gives an item; Prop, the Def default, is a plain prop.
    enum Kind { Prop, Phone, Console, Camera, Toaster, Perfume, SnowGlobe, Gumball, Fan, MusicBox, Toggle, Mug }
}
