using UnityEngine;

namespace Aldara.PastelScrap
{
    // Base for pastel props. On a drop the resting yaw is taken from the player who let go:
    // world yaw = holder.yaw + 180 - FrontYaw. It is kept while the item lies and cleared
    // when an enemy holds it.
    public class PastelProp : GrabbableObject
    {
        public float FrontYaw;  // held front direction in yaw, from the imported front
        bool _wasHeld;
        bool _haveYaw;
        GameNetcodeStuff.PlayerControllerB _holder;
        float _restYaw;  // world yaw for the lying item, set at the drop

        public override void Start()
        {
            base.Start();
            // A reliable rest rotation that does not depend on the game.
            var f = gameObject.GetComponent<PastelFacer>() ?? gameObject.AddComponent<PastelFacer>();
            f.Prop = this;

            // An item that starts in the ship room without a parent is parented to the
            // elevator so it moves with the ship.
            try
            {
                if (isInShipRoom && !isHeld && transform.parent == null
                    && StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null)
                    transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
            }
            catch { }
        }

        // Called by the facer. Returns a lying rotation that persists.
        internal bool TryRest(out Quaternion q)
        {
            q = Quaternion.identity;
            // Returning false leaves the engine's rotation in place while the item is held,
            // pocketed, or before its first drop.
            if (!_haveYaw || isHeld || isHeldByEnemy || isPocketed || itemProperties == null) return false;
            var r = itemProperties.restingRotation;
            q = Quaternion.Euler(r.x, _restYaw, r.z);
            return true;
        }

        public override void Update()
        {
            base.Update();
            if (isHeld && !isHeldByEnemy)
            {
                _wasHeld = true;
                if (playerHeldBy != null) _holder = playerHeldBy;
                return;
            }
            else if (_wasHeld)
            {
                _wasHeld = false;
                // An enemy taking the item does not set a resting yaw.
                if (_holder != null && !isHeldByEnemy)
                {
                    // The item lies facing away from the player who dropped it. For example,
                    // holder yaw 90 and FrontYaw 30 give a resting yaw of 90 + 180 - 30 = 240.
                    _restYaw = _holder.transform.eulerAngles.y + 180f - FrontYaw;
                    _haveYaw = true;
                }
                _holder = null;
            }

            // The same rule runs on every peer, so each applies the lying rotation itself.
            if (isHeldByEnemy) _haveYaw = false;
            else if (_haveYaw && !isPocketed && itemProperties != null)
            {
                var r = itemProperties.restingRotation;
                transform.rotation = Quaternion.Euler(r.x, _restYaw, r.z);
            }
        }

        protected static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            // Depth-first search. The first match in child order wins.
            foreach (Transform c in t) { var f = FindDeep(c, n); if (f != null) return f; }
            return null;
        }
    }

    // Runs after the engine positions the item and forces the lying rotation every frame,
    // on every peer.
    [DefaultExecutionOrder(32000)]
    public sealed class PastelFacer : MonoBehaviour
    {
        public PastelProp Prop;
        void LateUpdate()
        {
            // The high execution order makes this run after other LateUpdates, so this rotation is
            // the one that stays.
            if (Prop != null && Prop.TryRest(out var q)) transform.rotation = q;
        }
    }

    // Use sync for spawned items over a named Netcode message.
    // Any client sends to the server, the server fans out to the rest.
    internal static class CozyNet
    {
        const string Msg = "PastelScrap.Props.Use";
        static Unity.Netcode.CustomMessagingManager _reg;

        // Registers the handler once for each new messaging manager.
        public static void Tick()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // Clearing this means a manager that starts listening again gets its handler
                // registered again.
                _reg = null; return;
            }
            // The handler is registered only once per manager instance.
            if (ReferenceEquals(_reg, nm.CustomMessagingManager)) return;
            _reg = nm.CustomMessagingManager;
            _reg.RegisterNamedMessageHandler(Msg, OnMsg);
        }

        public static void Send(Unity.Netcode.NetworkObject no, int seed)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || no == null || !no.IsSpawned) return;
            // Registers the handler before the first send, so a reply or relay can be received.
            Tick();
            // The payload is 8 + 4 + 8 = 20 bytes, which fits in 32.
            using (var w = new Unity.Netcode.FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(no.NetworkObjectId);
                w.WriteValueSafe(seed);
                w.WriteValueSafe(nm.LocalClientId);
                // A server or host sends straight to every other client. A client sends only to
                // the server, client id 0, which then relays.
                if (nm.IsServer) ToClients(w, nm.LocalClientId);
                else nm.CustomMessagingManager.SendNamedMessage(Msg, 0UL, w, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        // Everyone except this id and the local peer.
        static void ToClients(Unity.Netcode.FastBufferWriter w, ulong except)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            var ids = new System.Collections.Generic.List<ulong>();
            foreach (var c in nm.ConnectedClientsIds)
                if (c != except && c != nm.LocalClientId) ids.Add(c);
            if (ids.Count > 0)
                nm.CustomMessagingManager.SendNamedMessage(Msg, ids, w, Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }

        static void OnMsg(ulong sender, Unity.Netcode.FastBufferReader r)
        {
            try
            {
                // The read order must match the write order in Send: id, seed, then the sender's
                // client id.
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int seed);
                r.ReadValueSafe(out ulong from);
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null) return;
                // The server relays a client's use to the other clients.
                if (nm.IsServer && sender != nm.LocalClientId)
                {
                    using (var w = new Unity.Netcode.FastBufferWriter(32, Unity.Collections.Allocator.Temp))
                    { w.WriteValueSafe(id); w.WriteValueSafe(seed); w.WriteValueSafe(from); ToClients(w, from); }
                }
                // The sender already ran the use itself.
                if (from == nm.LocalClientId) return;
                // An id that is no longer spawned, or whose object has no PastelUsable, is dropped
                // without error.
                if (nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)
                    && no != null && no.TryGetComponent(out PastelUsable u))
                    u.RemoteUse(seed);
            }
            catch (System.Exception e) { PastelScrapPlugin.Log.LogWarning("sync receive: " + e.Message); }
        }
    }

    // An item that the plug-in uses on a left click.
    public interface IPastelUse
    {
        void LocalUse();
    }

    // A pastel prop with a use action that is mirrored to the other peers.
    public abstract class PastelUsable : PastelProp, IPastelUse
    {
        protected AudioSource Audio;
        int _lastFrame = -1;            // guards against two uses in one frame
        protected int UseSeed = 1;      // seed of the last use, shared with the other peers

        public override void Start()
        {
            base.Start();
            Audio = GetComponent<AudioSource>();
        }

        // Runs the use locally at most once per frame with a fresh seed and sends it to the other peers.
        public void LocalUse()
        {
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;
            // The int overload excludes the upper bound, so the seed is in 1..int.MaxValue-1 and
            // never 0.
            UseSeed = Random.Range(1, int.MaxValue); OnUse();
            try { CozyNet.Send(NetworkObject, UseSeed); } catch (System.Exception e) { PastelScrapPlugin.Log.LogWarning("sync send: " + e.Message); }
        }

        internal void RemoteUse(int seed)
        {
            UseSeed = seed;
            try { OnUse(); } catch (System.Exception e) { PastelScrapPlugin.Log.LogWarning("sync use: " + e.Message); }
        }

        // Only the owner acts on the press edge and broadcasts the use.
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Only the owner sends, so one press is broadcast once. Other peers run it through
            // RemoteUse.
            if (buttonDown && IsOwner) LocalUse();
        }

        protected abstract void OnUse();
        protected void Play(AudioClip c, float vol = 1f) { if (Audio != null && c != null) Audio.PlayOneShot(c, vol); }
    }

    // Flip phone. Use toggles the lid, which eases between the closed and open angles on LidPivot.
    public sealed class PastelPhone : PastelUsable
    {
        public const float ClosedAngle = 180f, OpenAngle = 15f;
        public Transform LidPivot;
        private bool _open;
        private float _angle = ClosedAngle;

        public override void Start()
        {
            base.Start();
            if (LidPivot == null) LidPivot = FindDeep(transform, "LidPivot");
            Apply();
        }

        protected override void OnUse()
        {
            _open = !_open;
            Play(PastelScrapPlugin.FlipClip, 0.8f);
        }

        // A drop closes the lid.
        public override void DiscardItem() { base.DiscardItem(); _open = false; }

        public override void Update()
        {
            base.Update();
            // Exponential easing that does not depend on frame rate. At 60 fps each frame closes
            // about 18% of the gap, and after 0.25 s about 5% is left.
            _angle = Mathf.Lerp(_angle, _open ? OpenAngle : ClosedAngle, 1f - Mathf.Exp(-12f * Time.deltaTime));
            Apply();
        }
        // Rotates the lid about its local X axis.
        private void Apply()
        {
            if (LidPivot != null) LidPivot.localRotation = Quaternion.AngleAxis(_angle, Vector3.right);
        }
    }

    // Handheld console that plays small pixel games on its screen.
    // ScreenOn is hidden while the console is off.
    public sealed class PastelConsole : PastelUsable
    {
        private Transform _screen;
        private bool _on;
        private int _game = -1;                // chosen at each power on
        private int _powerCount;
        private System.Random _pick;
        private PixelGames _px;
        private float _acc;

        public override void Start()
        {
            base.Start();
            _screen = FindDeep(transform, "ScreenOn");
            // The console starts off, so its screen starts hidden.
            if (_screen != null) _screen.gameObject.SetActive(false);
            try
            {
                _px = new PixelGames();
                // Give the screen an unlit material showing the game texture, or, without the
                // unlit shader, put the texture on its lit material.
                if (_screen != null)
                    foreach (var r in _screen.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r.gameObject.name != "Screen") continue;
                        var unlit = Shader.Find("HDRP/Unlit");
                        if (unlit != null)
                        {
                            var m = new Material(unlit) { name = "PastelScrap_ConsoleScreen" };
                            if (m.HasProperty("_UnlitColorMap")) m.SetTexture("_UnlitColorMap", _px.Tex);
                            if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", Color.white);
                            m.mainTexture = _px.Tex;
                            r.material = m;
                            PastelScrapPlugin.Log.LogDebug("console screen: unlit");
                        }
                        else
                        {
                            // r.material returns this renderer's own instance, so the edits below
                            // do not touch the shared material.
                            var m = r.material;
                            m.mainTexture = _px.Tex;
                            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", _px.Tex);
                            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
                            if (m.HasProperty("_EmissiveColorMap"))
                            {
                                m.SetTexture("_EmissiveColorMap", _px.Tex);
                                // The HDRP keyword must be set for the emissive map to take
                                // effect.
                                m.EnableKeyword("_EMISSIVE_COLOR_MAP");
                                m.SetColor("_EmissiveColor", Color.white * 0.35f);
                            }
                            PastelScrapPlugin.Log.LogDebug("console screen: lit fallback");
                        }
                    }
            }
            catch (System.Exception e) { PastelScrapPlugin.Log.LogWarning("console screen: " + e.Message); _px = null; }
        }

        // A per item seed from its network id, so each console rotates its own game order.
        private int Seed()
        {
            // Overflow wraps instead of throwing. For example, id 1 gives 1 * 7919 + 17 = 7936.
            try { return unchecked((int)(NetworkObjectId * 7919UL + 17UL)); }
            catch { return 17; }
        }

        protected override void OnUse()
        {
            _on = !_on;
            if (_on)
            {
                // Six games: the first power on starts game 0, each later one picks another
                // game at random, never the same twice in a row.
                if (_pick == null) _pick = new System.Random(Seed());
                const int n = PixelGames.Count;
                // Next(n - 1) gives 0..4, so the step is 1..5 and never returns to the current
                // game. From game 2 the result is one of 3, 4, 5, 0 or 1.
                _game = _powerCount == 0 ? 0 : (_game + 1 + _pick.Next(n - 1)) % n;
                _powerCount++;
                // _powerCount is already incremented here, so each power on gets its own game
                // seed. Network id 1 gives 7936 + 31 = 7967 at the first power on and 7998 at the
                // second.
                if (_px != null) { _px.Begin(_game, Seed() + _powerCount * 31); _acc = 0f; }
            }
            if (_screen != null) _screen.gameObject.SetActive(_on);
            Play(_on ? PastelScrapPlugin.ConsoleOn : PastelScrapPlugin.ConsoleOff, 0.4f);
        }

        // 15 Hz, clock driven rather than frame driven, so a higher frame rate does not
        // speed the simulation. dt is clamped for hitches.
        public override void Update()
        {
            base.Update();
            if (!_on || _px == null) return;
            const float step = 1f / 15f;
            _acc += Time.deltaTime;
            if (_acc < step) return;
            // A 0.5 s hitch advances the game by only 0.2 s. Leftover time is discarded, not
            // carried over.
            float dt = Mathf.Min(_acc, 0.2f); _acc = 0f;
            // After an exception the game stays stopped on this item.
            try { _px.Step(dt); }
            catch (System.Exception e) { PastelScrapPlugin.Log.LogWarning("pixel game: " + e.Message); _px = null; }
        }
    }
}
