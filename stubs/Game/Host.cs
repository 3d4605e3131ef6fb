// Stand-in for the game and its mod loader: loads the [BepInPlugin] types of a plug-in DLL, runs the
// engine's frames, starts a round with a few of the game's own items, and plays one player who
// spawns, grabs, uses, pockets and drops scrap from typed commands. Not the game: no level, physics,
// enemies or interface beyond what the commands print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Game
{
    public sealed class Host
    {
        public const float FrameTime = 1f / 60f;
        const string ValueMessage = "Game.ScrapValue";
        // The loader counts the LethalLib stand-in as present.
        readonly HashSet<string> _loaded = new HashSet<string> { "evaisa.lethallib" };
        readonly List<GrabbableObject> _pockets = new List<GrabbableObject>();
        readonly TextWriter _out;
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        Transform _hand;
        public readonly NetworkManager Net = new NetworkManager();
        public PlayerControllerB Player { get; private set; }
        // When set, each frame waits for its turn at 60 frames a second.
        public bool RealTime;

        public Host(TextWriter output)
        {
            _out = output;
            GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Net.CustomMessagingManager.RegisterNamedMessageHandler(ValueMessage, (sender, r) =>
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int value);
                if (Net.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) SetValue(no.GetComponent<GrabbableObject>(), value);
            });
            Net.OnClientConnectedCallback += id => { foreach (var g in Spawned()) SendValue(id, g); };
        }

        // The mod loader's part: each plug-in type whose hard dependencies are present gets a
        // GameObject of its own; its Awake runs in AddComponent.
        public void LoadPlugins(string dll)
        {
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            // The plug-in joins the host's own load context, as it would join the game's.
            foreach (Type type in AssemblyLoadContext.GetLoadContext(GetType().Assembly).LoadFromAssemblyPath(Path.GetFullPath(dll)).GetTypes())
            {
                // Types are taken in the order GetTypes returns, with none of the dependency
                // sorting the BepInEx chainloader does. A plug-in whose hard dependency is a later
                // plug-in in the same DLL is therefore reported as missing it.
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !_loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    _out.WriteLine("[Error  :   BepInEx] Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                _out.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = dll };
                // Each plug-in gets a GameObject of its own in this stub, whereas BepInEx adds
                // every plug-in as a component of one shared manager object.
                new GameObject(meta.Name).AddComponent(type);
                _loaded.Add(meta.GUID);
            }
        }

        // The round: the game's own items, then the items LethalLib registered, and a local player.
        public void StartRound()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.elevatorTransform = new GameObject("Elevator").transform;
            round.elevatorTransform.position = new Vector3(0f, 0f, -8f);
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            round.allItemsList.itemsList.AddRange(GameItems.Create());
            round.allItemsList.itemsList.AddRange(LethalLib.Modules.Items.scrapItems.Select(s => s.item));
            StartOfRound.Instance = round;

            Player = new GameObject("Player").AddComponent<PlayerControllerB>();
            Player.gameObject.AddComponent<PlayerInput>();
            var cam = new GameObject("Camera");
            cam.transform.SetParent(Player.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Player.gameplayCamera = cam.AddComponent<Camera>();
            _hand = new GameObject("Hand").transform;
            _hand.SetParent(cam.transform, false);
            _hand.localPosition = new Vector3(0.3f, -0.4f, 0.5f);
            GameNetworkManager.Instance.localPlayerController = Player;
            _out.WriteLine("round started: " + round.allItemsList.itemsList.Count + " items in the list");
        }

        public void Frame()
        {
            if (RealTime)
            {
                var wait = TimeSpan.FromSeconds(Time.frameCount * FrameTime) - _clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            Net.Poll();
            Engine.Frame(FrameTime);
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // The spawned items in network id order; a command's item number counts from 1.
        public List<GrabbableObject> Spawned() => Net.SpawnManager.SpawnedObjects.OrderBy(kv => kv.Key)
            .Select(kv => kv.Value ? kv.Value.GetComponent<GrabbableObject>() : null).Where(g => g).ToList();

        public GrabbableObject Spawn(string id, bool ship = false)
        {
            if (!Net.IsServer) throw new InvalidOperationException("only the server spawns items");
            var scrap = LethalLib.Modules.Items.scrapItems.FirstOrDefault(s => string.Equals(s.item.spawnPrefab.name, "PastelScrap_" + id, StringComparison.OrdinalIgnoreCase));
            if (scrap == null) throw new ArgumentException("no registered item " + id);
            var go = Object.Instantiate(scrap.item.spawnPrefab);
            go.transform.position = Player.transform.position + Player.transform.forward * 1.5f + Vector3.up * scrap.item.verticalOffset;
            var g = go.GetComponent<GrabbableObject>();
            g.isInShipRoom = ship;
            go.GetComponent<NetworkObject>().Spawn();
            SetValue(g, UnityEngine.Random.Range(scrap.item.minValue, scrap.item.maxValue + 1));
            foreach (ulong c in Net.ConnectedClientsIds) if (c != Net.LocalClientId) SendValue(c, g);
            return g;
        }

        static void SetValue(GrabbableObject g, int value)
        {
            g.scrapValue = value;
            var node = g.GetComponentInChildren<ScanNodeProperties>();
            if (node) node.subText = "Value: $" + value;
        }

        void SendValue(ulong client, GrabbableObject g)
        {
            using (var w = new FastBufferWriter(12, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(g.NetworkObjectId);
                w.WriteValueSafe(g.scrapValue);
                Net.CustomMessagingManager.SendNamedMessage(ValueMessage, client, w);
            }
        }

        GrabbableObject Held => Player.currentlyHeldObjectServer;

        public void Grab(GrabbableObject g)
        {
            if (g.isHeldByEnemy || g.isHeld && g.playerHeldBy != Player) throw new InvalidOperationException("someone else holds it");
            if (Held == g) return;
            if (Held) Pocket();
            if (_pockets.Remove(g)) g.isPocketed = false;
            else
            {
                g.isHeld = true;
                g.playerHeldBy = Player;
                g.NetworkObject.OwnerClientId = Net.LocalClientId;
                g.transform.SetParent(_hand, false);
                g.transform.localPosition = g.itemProperties.positionOffset;
                g.transform.localRotation = Quaternion.Euler(g.itemProperties.rotationOffset);
            }
            Player.currentlyHeldObjectServer = g;
            Sound(g, g.itemProperties.grabSFX);
        }

        public void Pocket()
        {
            var g = Held ?? throw new InvalidOperationException("nothing in hand");
            g.isPocketed = true;
            g.PocketItem();
            _pockets.Add(g);
            Player.currentlyHeldObjectServer = null;
            Sound(g, g.itemProperties.pocketSFX);
        }

        public void Drop()
        {
            var g = Held ?? throw new InvalidOperationException("nothing in hand");
            g.DiscardItem();
            g.isHeld = false;
            g.playerHeldBy = null;
            Player.currentlyHeldObjectServer = null;
            g.transform.SetParent(g.isInShipRoom ? StartOfRound.Instance.elevatorTransform : null, true);
            g.transform.position = Player.transform.position + Player.transform.forward * 0.5f + Vector3.up * g.itemProperties.verticalOffset;
            Sound(g, g.itemProperties.dropSFX);
        }

        static void Sound(GrabbableObject g, AudioClip clip)
        {
            if (clip) g.GetComponent<AudioSource>()?.PlayOneShot(clip);
        }

        // Runs one command line and prints what it did.
        public void Run(string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                switch (w[0])
                {
                    case "spawn":
                        var s = Spawn(w[1], w.Length > 2 && w[2] == "ship");
                        _out.WriteLine("spawned #" + s.NetworkObjectId + " " + s.itemProperties.itemName + " $" + s.scrapValue + (s.isInShipRoom ? " in the ship" : ""));
                        break;
                    case "items":
                        var all = Spawned();
                        for (int i = 0; i < all.Count; i++)
                            _out.WriteLine((i + 1) + ". #" + all[i].NetworkObjectId + " " + all[i].itemProperties.itemName + " $" + all[i].scrapValue
                                + (all[i] == Held ? " held" : all[i].isPocketed ? " pocketed" : all[i].isHeldByEnemy ? " held by an enemy" : ""));
                        if (all.Count == 0) _out.WriteLine("no items");
                        break;
                    case "grab": Grab(Item(w)); _out.WriteLine("holding " + Held.itemProperties.itemName); break;
                    case "pocket": var p = Held; Pocket(); _out.WriteLine("pocketed " + p.itemProperties.itemName); break;
                    case "drop": var d = Held; Drop(); _out.WriteLine("dropped " + d.itemProperties.itemName + " at " + d.transform.position); break;
                    case "click":
                        Mouse.current.leftButton.PressNextFrame();
                        Frame();
                        _out.WriteLine(Held ? "clicked with " + Held.itemProperties.itemName : "clicked with nothing in hand");
                        break;
                    case "turn":
                        Player.transform.rotation = Quaternion.Euler(0f, Player.transform.eulerAngles.y + Num(w[1]), 0f);
                        _out.WriteLine("player yaw " + Player.transform.eulerAngles.y.ToString("F1", CultureInfo.InvariantCulture));
                        break;
                    case "enemy":
                        var e = Item(w);
                        if (e == Held) Drop();
                        e.isHeldByEnemy = !e.isHeldByEnemy;
                        _out.WriteLine(e.isHeldByEnemy ? "an enemy takes " + e.itemProperties.itemName : "the enemy lets " + e.itemProperties.itemName + " go");
                        break;
                    case "wait": Frames((int)Math.Round(Num(w[1]) * 60f)); _out.WriteLine("time " + Time.time.ToString("F2", CultureInfo.InvariantCulture)); break;
                    case "show": Show.Item(Item(w), _out); break;
                    case "png": foreach (string f in Show.Png(Item(w), w[2])) _out.WriteLine("wrote " + f); break;
                    default: _out.WriteLine("commands: spawn <Id> [ship], items, grab <n>, click, pocket, drop, turn <degrees>, enemy <n>, wait <seconds>, show <n>, png <n> <file>, quit"); break;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
            {
                _out.WriteLine(w[0] + ": " + (ex is IndexOutOfRangeException ? "missing argument" : ex.Message));
            }
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        GrabbableObject Item(string[] w)
        {
            var all = Spawned();
            int n = int.Parse(w[1], CultureInfo.InvariantCulture);
            if (n < 1 || n > all.Count) throw new ArgumentException("no item " + n);
            return all[n - 1];
        }
    }

    // The game's input: a left click of the local player uses the item in hand.
    sealed class PlayerInput : MonoBehaviour
    {
        void Update()
        {
            var player = GetComponent<PlayerControllerB>();
            var held = player.currentlyHeldObjectServer;
            if (GameNetworkManager.Instance.localPlayerController == player && Mouse.current.leftButton.wasPressedThisFrame && held && !held.isPocketed)
                held.ItemActivate(true, true);
        }
    }
}
