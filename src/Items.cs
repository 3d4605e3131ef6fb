/*
 * Defines interactive pastel items. Each one finds named child transforms in Start, reacts to
 * OnUse with a sound behind a cooldown or state guard, and animates itself frame by frame in
 * Update. The camera and candle build a point light at runtime. When the HD render pipeline type
 * resolves through reflection, they set its intensity on the additional light data; otherwise they
 * fall back to Light.intensity. PastelLooper is the base for toggled looping sounds: OnUse flips a
 * flag, and Update eases a 0..1 level that scales the loop volume and drives the subclass Animate.
 * The perfume spawns and tracks short-lived mist spheres, and the mug rescales itself and picks a
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Aldara.PastelScrap
{
    /// <summary>
    /// Flash item. A "FlashGlow" child is kept at near-zero scale and a runtime point light stays
    /// disabled until a use starts a 0.3 s brightness envelope.
    /// </summary>
    public sealed class PastelCamera : PastelUsable
    {
        private Transform _glow;
        private Light _light;
        private Component _hd;
        private PropertyInfo _hdIntensity;
        /// <summary>
        /// Time.time before which further uses are ignored.
        /// </summary>
        private float _next;
        private const float Dur = 0.3f;
        /// <summary>
        /// Seconds into the current flash; -1 means no flash is running and Update does nothing
        /// after the base call.
        /// </summary>
        private float _t = -1f;

        public override void Start()
        {
            base.Start();
            _glow = PastelProp.FindDeep(transform, "FlashGlow");
            if (_glow != null) _glow.localScale = Vector3.one * 0.0001f;
            try
            {
                // The light is parented beside the glow so it follows the model, 3 cm further
                // along local z; without a glow it sits at the item's origin.
                var go = new GameObject("PastelFlashLight");
                go.transform.SetParent(_glow != null ? _glow.parent : transform, false);
                if (_glow != null) go.transform.localPosition = _glow.localPosition + new Vector3(0f, 0f, 0.03f);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.range = 14f;
                _light.intensity = 0f;
                _light.color = new Color(1f, 0.98f, 0.94f);
                // Resolved by assembly-qualified name, so this is null when the HD pipeline
                // assembly is not loaded, and the plain Light path is used instead.
                var hdType = Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime");
                if (hdType != null)
                {
                    // Reuses the component if one already exists on the object, otherwise adds it.
                    _hd = go.GetComponent(hdType) ?? go.AddComponent(hdType);
                    _hdIntensity = hdType.GetProperty("intensity", BindingFlags.Instance | BindingFlags.Public);
                }
                _light.enabled = false;
            }
            catch (Exception e)
            {
                // A failure here is only logged; _light may stay null, and SetLight then does
                // nothing.
                PastelScrapPlugin.Log.LogWarning("camera light: " + e.Message);
            }
        }

        protected override void OnUse()
        {
            // With a 0.6 s cooldown and a 0.3 s flash, a new flash can only start after the
            // previous one has finished.
            if (Time.time < _next) return;
            _next = Time.time + 0.6f;
            Play(PastelScrapPlugin.Shutter, 1f);
            _t = 0f;
        }

        /// <summary>
        /// Maps the 0..1 level k to intensity: 60000*k through the HD property when available,
        /// otherwise 30*k on the Light, also used if the reflective set throws. Levels at or below
        /// 0.001 disable the light.
        /// </summary>
        private void SetLight(float k)
        {
            if (_light == null) return;
            _light.enabled = k > 0.001f;
            try
            {
                if (_hd != null && _hdIntensity != null) _hdIntensity.SetValue(_hd, 60000f * k);
                else _light.intensity = 30f * k;
            }
            catch
            {
                _light.intensity = 30f * k;
            }
        }

        public override void Update()
        {
            base.Update();
            if (_t < 0f) return;
            _t += Time.deltaTime;
            float k;
            // Envelope: 0 to 1.35 in the first 30 ms, settle to 1 by 0.1 s, then fade to 0 at 0.3
            // s. For example, _t = 0.2 gives Lerp(1, 0, 0.1/0.2) = 0.5. Lerp clamps, so frames
            // past Dur give 0.
            if (_t < 0.03f) k = Mathf.Lerp(0f, 1.35f, _t / 0.03f);
            else if (_t < 0.1f) k = Mathf.Lerp(1.35f, 1f, (_t - 0.03f) / 0.07f);
            else k = Mathf.Lerp(1f, 0f, (_t - 0.1f) / (Dur - 0.1f));
            // The glow uses the unclamped level, so it briefly grows to 1.35×; the light is
            // clamped to at most 1.
            if (_glow != null) _glow.localScale = Vector3.one * Mathf.Max(k, 0.0001f);
            SetLight(Mathf.Clamp01(k));
            if (_t >= Dur)
            {
                _t = -1f;
                if (_glow != null) _glow.localScale = Vector3.one * 0.0001f;
                SetLight(0f);
            }
        }
    }

    /// <summary>
    /// Toaster with a state machine: 0 idle, 1 lever down and toasting, 2 toast popping up. The
    /// bread starts a pale mix and browns back toward its material's own colour.
    /// </summary>
    public sealed class PastelToaster : PastelUsable
    {
        private Transform _lever;
        private Transform _toasts;
        private Vector3 _leverUp;
        /// <summary>
        /// Resting toast position, raised by Poke above the authored position.
        /// </summary>
        private Vector3 _toastUp;
        private Renderer[] _bread;
        private Color[] _golden;
        private int _state;
        private float _t;
        private const float ToastTime = 2f;
        private const float Poke = 0.026f;

        private static readonly Color Pale = new Color(0.98f, 0.93f, 0.8f);

        public override void Start()
        {
            base.Start();
            _lever = PastelProp.FindDeep(transform, "Lever");
            _toasts = PastelProp.FindDeep(transform, "Toasts");
            if (_lever != null) _leverUp = _lever.localPosition;
            if (_toasts != null)
            {
                _toastUp = _toasts.localPosition + Vector3.up * Poke;
                _toasts.localPosition = _toastUp;
                // Renderer.material gives each renderer its own material instance, so tinting here
                // does not change the shared asset.
                _bread = _toasts.GetComponentsInChildren<Renderer>();
                _golden = new Color[_bread.Length];
                for (int i = 0; i < _bread.Length; i++)
                {
                    var mat = _bread[i].material;
                    // The authored colour is stored as the fully toasted target; the bread is
                    // shown 60% of the way toward Pale.
                    _golden[i] = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : mat.color;
                    SetCol(mat, Color.Lerp(_golden[i], Pale, 0.6f));
                }
            }
        }

        /// <summary>
        /// Writes both the _BaseColor property, when the shader has it, and Material.color, so
        /// either kind of shader shows the tint.
        /// </summary>
        private static void SetCol(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            m.color = c;
        }

        protected override void OnUse()
        {
            // Presses are ignored until the previous cycle has fully returned to idle.
            if (_state != 0) return;
            _state = 1;
            _t = 0f;
            Play(PastelScrapPlugin.Lever, 0.9f);
        }

        public override void Update()
        {
            base.Update();
            if (_lever == null || _toasts == null) return;
            if (_state == 1)
            {
                _t += Time.deltaTime;
                // Over 0.15 s the lever sinks 6 cm and the toast 7 cm, then both hold there.
                float press = Mathf.Clamp01(_t / 0.15f);
                _lever.localPosition = _leverUp + Vector3.down * 0.06f * press;
                _toasts.localPosition = _toastUp + Vector3.down * 0.07f * press;
                // Each cycle recomputes from toast = 0, so a second press starts again from the
                // pale mix and browns over ToastTime (2 s).
                float toast = Mathf.Clamp01(_t / ToastTime);
                for (int i = 0; i < _bread.Length; i++)
                    SetCol(_bread[i].material, Color.Lerp(Color.Lerp(_golden[i], Pale, 0.6f), _golden[i], toast));
                if (_t >= ToastTime)
                {
                    _state = 2;
                    _t = 0f;
                    Play(PastelScrapPlugin.Ding, 1f);
                }
            }
            else if (_state == 2)
            {
                _t += Time.deltaTime;
                float d;
                // Pop offsets relative to the resting position: from -0.07 (the pressed depth) up
                // to +0.03 by 0.08 s, back to -0.006 by 0.22 s, and settled at 0 by 0.32 s. For
                // example, _t = 0.04 gives d = -0.02.
                if (_t < 0.08f) d = Mathf.Lerp(-0.07f, 0.03f, _t / 0.08f);
                else if (_t < 0.22f) d = Mathf.Lerp(0.03f, -0.006f, (_t - 0.08f) / 0.14f);
                else if (_t < 0.32f) d = Mathf.Lerp(-0.006f, 0f, (_t - 0.22f) / 0.1f);
                else
                {
                    d = 0f;
                    // Returning to state 0 re-enables OnUse.
                    _state = 0;
                }
                _toasts.localPosition = _toastUp + Vector3.up * d;
                // The lever springs back up over the first 0.1 s of the pop.
                _lever.localPosition = _leverUp + Vector3.down * 0.06f * Mathf.Clamp01(1f - _t / 0.1f);
            }
        }
    }

    /// <summary>
    /// Spray bottle. Each use spawns 44 unparented sphere objects that drift, swell and shrink
    /// away, tracked in _mist until they expire.
    /// </summary>
    public sealed class PastelPerfume : PastelUsable
    {
        /// <summary>
        /// Shared by all perfume instances and created lazily on the first puff.
        /// </summary>
        private static Material _mat;
        private static Mesh _sphere;
        private float _next;
        /// <summary>
        /// Local height of the nozzle above the item origin.
        /// </summary>
        private float _top;
        private readonly List<Mist> _mist = new List<Mist>();

        private sealed class Mist
        {
            public Transform T;
            public Vector3 V;
            public float Age;
            public float Life;
            public float Size;
        }

        public override void Start()
        {
            base.Start();
            var box = GetComponent<BoxCollider>();
            // The nozzle sits at 42% of the box collider height, or 0.15 when there is no box.
            _top = box != null ? box.size.y * 0.42f : 0.15f;
        }

        protected override void OnUse()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.45f;
            Play(PastelScrapPlugin.Spray, 0.8f);
            // The spray sound has already played; a failure while spawning mist is only logged.
            try
            {
                Puff();
            }
            catch (Exception e)
            {
                PastelScrapPlugin.Log.LogWarning("perfume mist: " + e.Message);
            }
        }

        private void Puff()
        {
            if (_mat == null)
                _mat = Assets.MakeMaterial("PerfumeMist", new Color(1f, 0.88f, 0.94f, 1f), 0f, 0.1f, false, false, "", 0.02f, "", 1f);
            if (_sphere == null)
            {
                // A temporary primitive supplies the built-in sphere mesh and is then destroyed,
                // so its collider never stays in the scene.
                var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _sphere = prim.GetComponent<MeshFilter>().sharedMesh;
                Destroy(prim);
            }
            var origin = transform.position + transform.up * _top;
            var dir = transform.forward;
            // When held, the mist aims along the player's camera, tilted up by 0.15 before
            // normalising, and starts 5 cm in front.
            if (playerHeldBy != null && playerHeldBy.gameplayCamera != null)
            {
                dir = playerHeldBy.gameplayCamera.transform.forward + Vector3.up * 0.15f;
                origin += playerHeldBy.gameplayCamera.transform.forward * 0.05f;
            }
            dir.Normalize();
            // Seeded from UseSeed, so a given seed always produces the same puff pattern.
            var rng = new System.Random(UseSeed);
            // Uniform float in [lo, hi).
            Func<float, float, float> range = (lo, hi) => lo + (float)rng.NextDouble() * (hi - lo);
            // Rejection sampling: random points in the cube are redrawn until they fall inside the
            // unit sphere (about 52% accepted), then scaled to the radius.
            Func<float, Vector3> inBall = rad =>
            {
                Vector3 v;
                do
                {
                    v = new Vector3(range(-1f, 1f), range(-1f, 1f), range(-1f, 1f));
                } while (v.sqrMagnitude > 1f);
                return v * rad;
            };
            for (int i = 0; i < 44; i++)
            {
                var go = new GameObject("PerfumeMist");
                go.AddComponent<MeshFilter>().sharedMesh = _sphere;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                go.transform.position = origin + inBall(0.01f);
                var spread = inBall(0.28f);
                // Speed is 1.4–2.6 along a direction jittered by up to 0.28. A negative Age delays
                // each puff by up to 80 ms, and each lasts 0.7–1.1 s.
                var m = new Mist
                {
                    T = go.transform,
                    V = (dir + spread).normalized * range(1.4f, 2.6f),
                    Age = -range(0f, 0.08f),
                    Life = range(0.7f, 1.1f),
                    Size = range(0.01f, 0.022f)
                };
                // Zero scale keeps a puff invisible until its delay ends and Update sizes it.
                go.transform.localScale = Vector3.zero;
                _mist.Add(m);
            }
        }

        public override void Update()
        {
            base.Update();
            // Iterating backwards lets RemoveAt run without skipping entries.
            for (int i = _mist.Count - 1; i >= 0; i--)
            {
                var m = _mist[i];
                // Puffs destroyed elsewhere are dropped from tracking.
                if (m.T == null) { _mist.RemoveAt(i); continue; }
                m.Age += Time.deltaTime;
                if (m.Age < 0f) continue;
                float f = m.Age / m.Life;
                if (f >= 1f) { Destroy(m.T.gameObject); _mist.RemoveAt(i); continue; }
                // Exponential drag keeps about 4% of the speed per second (e^-3.2), plus a slow
                // upward drift of 0.12 per second squared.
                m.V *= Mathf.Exp(-3.2f * Time.deltaTime);
                m.V += Vector3.up * 0.12f * Time.deltaTime;
                m.T.position += m.V * Time.deltaTime;
                // Size swells from 0.6× to 1.6× with the square root of the life fraction while 1
                // - f² shrinks it. At f = 0.5: grow ≈ 1.307, vis = 0.75, so scale ≈ 0.98 × Size.
                float grow = Mathf.Lerp(0.6f, 1.6f, Mathf.Sqrt(f));
                float vis = 1f - f * f;
                m.T.localScale = Vector3.one * m.Size * grow * vis;
            }
        }

        /// <summary>
        /// Puffs are not children of the item, so they are destroyed explicitly here.
        /// </summary>
        public override void OnDestroy()
        {
            foreach (var m in _mist) if (m.T != null) Destroy(m.T.gameObject);
            _mist.Clear();
            base.OnDestroy();
        }
    }

    /// <summary>
    /// Base for items that toggle a looping 3D sound. K eases toward 1 when on and 0 when off, and
    /// scales both the volume and the subclass animation.
    /// </summary>
    public abstract class PastelLooper : PastelUsable
    {
        protected AudioSource LoopSrc;
        protected bool On;
        protected float K;

        protected abstract AudioClip LoopClip { get; }
        protected abstract void Animate(float k, float dt);
        protected virtual float LoopVolume => 0.55f;
        /// <summary>
        /// Change in K per second; the default 2.5 gives a full fade in 0.4 s.
        /// </summary>
        protected virtual float Ease => 2.5f;

        public override void Start()
        {
            base.Start();
            // The source is created in Start with zero volume, so LoopClip must already be loaded
            // by then or the loop never plays.
            LoopSrc = gameObject.AddComponent<AudioSource>();
            LoopSrc.playOnAwake = false;
            LoopSrc.loop = true;
            // Fully 3D, fading linearly from 1 m to silence at 18 m.
            LoopSrc.spatialBlend = 1f;
            LoopSrc.minDistance = 1f;
            LoopSrc.maxDistance = 18f;
            LoopSrc.rolloffMode = AudioRolloffMode.Linear;
            LoopSrc.clip = LoopClip;
            LoopSrc.volume = 0f;
        }

        protected override void OnUse()
        {
            // Playback starts only when switching on; switching off lets K fade out before Update
            // stops the source.
            On = !On;
            if (On && LoopSrc != null && LoopSrc.clip != null && !LoopSrc.isPlaying) LoopSrc.Play();
        }

        public override void PocketItem()
        {
            base.PocketItem();
            // Pocketing switches the item off, but the fade-out still runs.
            On = false;
        }

        public override void Update()
        {
            base.Update();
            K = Mathf.MoveTowards(K, On ? 1f : 0f, Time.deltaTime * Ease);
            if (LoopSrc != null)
            {
                LoopSrc.volume = LoopVolume * K;
                // The source is stopped only once fully silent; switching back on before then
                // keeps the same playback running.
                if (!On && K <= 0f && LoopSrc.isPlaying) LoopSrc.Stop();
            }
            // Animate is called every frame, including at K = 0, and the subclasses return early
            // there.
            Animate(K, Time.deltaTime);
        }
    }

    /// <summary>
    /// Three flakes named "Snow0".."Snow2" spin about y at their own rates and bob 4 mm, all scaled
    /// by the fade level.
    /// </summary>
    public sealed class PastelSnowGlobe : PastelLooper
    {
        private float _t;
        private readonly Transform[] _flakes = new Transform[3];
        private readonly Vector3[] _p0 = new Vector3[3];
        private readonly float[] _ang = new float[3];
        /// <summary>
        /// Degrees per second; the negative value spins that flake the other way.
        /// </summary>
        private static readonly float[] Speed = { 70f, -50f, 110f };

        protected override AudioClip LoopClip => PastelScrapPlugin.Jingle;
        protected override float LoopVolume => 0.5f;
        protected override float Ease => 3f;

        public override void Start()
        {
            base.Start();
            for (int i = 0; i < 3; i++)
            {
                _flakes[i] = PastelProp.FindDeep(transform, "Snow" + i);
                if (_flakes[i] != null) _p0[i] = _flakes[i].localPosition;
            }
        }

        protected override void Animate(float k, float dt)
        {
            if (k <= 0f) return;
            // The bob phase advances by k × dt, so the bobbing slows as the globe fades.
            _t += dt * k;
            for (int i = 0; i < 3; i++)
            {
                if (_flakes[i] == null) continue;
                _ang[i] += Speed[i] * k * dt;
                _flakes[i].localRotation = Quaternion.Euler(0f, _ang[i], 0f);
                // The 1.7 rad phase offset per index keeps the flakes out of step.
                _flakes[i].localPosition = _p0[i] + Vector3.up * (0.004f * Mathf.Sin(_t * 2.1f + i * 1.7f) * k);
            }
        }
    }

    /// <summary>
    /// Fan whose "Blades" child spins about local z. Its slow Ease of 0.9 gives about 1.1 s to
    /// reach full speed.
    /// </summary>
    public sealed class PastelFan : PastelLooper
    {
        private Transform _blades;
        private float _ang;

        protected override AudioClip LoopClip => PastelScrapPlugin.FanLoop;
        protected override float LoopVolume => 0.45f;
        protected override float Ease => 0.9f;

        public override void Start()
        {
            base.Start();
            _blades = PastelProp.FindDeep(transform, "Blades");
        }

        protected override void Animate(float k, float dt)
        {
            if (_blades == null || k <= 0f) return;
            // The rate is 1500 × k² degrees per second, so spin-up starts gently: k = 0.5 gives
            // 375 °/s.
            _ang += 1500f * k * k * dt;
            _blades.localRotation = Quaternion.Euler(0f, 0f, _ang);
        }
    }

    /// <summary>
    /// Music box: "Stage" turns +55 °/s about y and "Key" turns -40 °/s about x, both scaled by the
    /// fade level.
    /// </summary>
    public sealed class PastelMusicBox : PastelLooper
    {
        private Transform _stage;
        private Transform _key;
        private float _stageAng;
        private float _keyAng;

        protected override AudioClip LoopClip => PastelScrapPlugin.Lullaby;
        protected override float LoopVolume => 0.55f;
        protected override float Ease => 3f;

        public override void Start()
        {
            base.Start();
            _stage = PastelProp.FindDeep(transform, "Stage");
            _key = PastelProp.FindDeep(transform, "Key");
        }

        protected override void Animate(float k, float dt)
        {
            if (k <= 0f) return;
            _stageAng += 55f * k * dt;
            _keyAng -= 40f * k * dt;
            if (_stage != null) _stage.localRotation = Quaternion.Euler(0f, _stageAng, 0f);
            if (_key != null) _key.localRotation = Quaternion.Euler(_keyAng, 0f, 0f);
        }
    }

    /// <summary>
    /// Switch item with two modes chosen in Start: a "FlameOn" child makes it a candle with a
    /// flickering point light, otherwise a "ScreenOn" child makes a screen that scales open. _k is
    /// the eased 0..1 level.
    /// </summary>
    public sealed class PastelToggle : PastelUsable
    {
        private Transform _onPart;
        private bool _on;
        private bool _flame;
        private float _k;
        private float _t;
        private float _next;
        private Light _light;
        private Component _hd;
        private PropertyInfo _hdIntensity;

        public override void Start()
        {
            base.Start();
            _onPart = PastelProp.FindDeep(transform, "FlameOn");
            // Candle mode holds only when FlameOn exists; the ScreenOn lookup never sets it.
            _flame = _onPart != null;
            if (_onPart == null) _onPart = PastelProp.FindDeep(transform, "ScreenOn");
            if (_onPart != null) _onPart.localScale = Vector3.one * 0.0001f;
            if (_flame && _onPart != null)
            {
                try
                {
                    var go = new GameObject("PastelCandleLight");
                    go.transform.SetParent(_onPart.parent, false);
                    go.transform.localPosition = _onPart.localPosition + new Vector3(0f, 0.012f, 0f);
                    _light = go.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.range = 2.5f;
                    _light.intensity = 0f;
                    _light.color = new Color(1f, 0.72f, 0.42f);
                    var hdType = Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime");
                    if (hdType != null)
                    {
                        _hd = go.GetComponent(hdType) ?? go.AddComponent(hdType);
                        _hdIntensity = hdType.GetProperty("intensity", BindingFlags.Instance | BindingFlags.Public);
                    }
                    _light.enabled = false;
                }
                catch (Exception e)
                {
                    PastelScrapPlugin.Log.LogWarning("candle light: " + e.Message);
                }
            }
        }

        protected override void OnUse()
        {
            if (Time.time < _next) return;
            // A 0.25 s debounce between toggles.
            _next = Time.time + 0.25f;
            _on = !_on;
            if (_flame)
            {
                Play(_on ? PastelScrapPlugin.CandleOn : PastelScrapPlugin.CandleOff, 0.7f);
                return;
            }
            Play(_on ? PastelScrapPlugin.TamaOn : PastelScrapPlugin.TamaOff, 0.45f);
        }

        public override void PocketItem()
        {
            base.PocketItem();
            // Only the candle goes out when pocketed; a screen keeps its state.
            if (_flame) _on = false;
        }

        /// <summary>
        /// Candle light: 220*k through the HD property, or 1.2*k on the Light, disabled below 0.01.
        /// Flicker can push k to about 1.115.
        /// </summary>
        private void SetLight(float k)
        {
            if (_light == null) return;
            _light.enabled = k > 0.01f;
            try
            {
                if (_hd != null && _hdIntensity != null) _hdIntensity.SetValue(_hd, 220f * k);
                else _light.intensity = 1.2f * k;
            }
            catch
            {
                _light.intensity = 1.2f * k;
            }
        }

        public override void Update()
        {
            base.Update();
            // With neither child found, there is nothing to animate.
            if (_onPart == null) return;
            _t += Time.deltaTime;
            if (_flame)
            {
                // Ignites at 9 per second (about 0.11 s) and goes out at 7 per second (about 0.14
                // s).
                _k = Mathf.MoveTowards(_k, _on ? 1f : 0f, Time.deltaTime * (_on ? 9f : 7f));
                // Three sine waves at unrelated rates sum to at most ±0.115, avoiding an obvious
                // repeat.
                float flicker = Mathf.Sin(_t * 13.7f) * 0.05f + Mathf.Sin(_t * 23.3f) * 0.035f + Mathf.Sin(_t * 5.1f) * 0.03f;
                // While igniting, the flame overshoots by 1 + 0.25 × sin(kπ), peaking at k = 0.5
                // with s = 0.625. Once lit, or while going out, s equals k.
                float s = _k <= 0f ? 0.0001f : _k * (_on && _k < 1f ? 1f + 0.25f * Mathf.Sin(_k * Mathf.PI) : 1f);
                // Flicker stretches the height and squashes the width by half as much; the y floor
                // keeps the scale non-zero.
                _onPart.localScale = new Vector3(s * (1f - flicker * 0.5f), Mathf.Max(0.0001f, s * (1f + flicker)), s * (1f - flicker * 0.5f));
                // The flame sways up to 4° on x and z, scaled by the level.
                _onPart.localRotation = Quaternion.Euler(Mathf.Sin(_t * 3.3f) * 4f * _k, 0f, Mathf.Sin(_t * 2.7f) * 4f * _k);
                SetLight(_k * (1f + flicker));
                return;
            }
            // The screen opens in about 0.07 s. Its height follows k², so it opens wider before
            // taller: k = 0.5 gives 0.5 wide by 0.25 tall.
            _k = Mathf.MoveTowards(_k, _on ? 1f : 0f, Time.deltaTime * 14f);
            float w = Mathf.Max(0.0001f, _k);
            _onPart.localScale = new Vector3(w, Mathf.Max(0.0001f, _k * _k), w);
        }
    }

    /// <summary>
    /// Gumball machine: a use starts a 2.8 s sequence in which the crank turns once and a ball
    /// rolls out. _t = -1 means idle.
    /// </summary>
    public sealed class PastelGumball : PastelUsable
    {
        private Transform _crank;
        private Transform _ball;
        private Vector3 _ball0;
        private float _next;
        private float _t = -1f;

        public override void Start()
        {
            base.Start();
            _crank = PastelProp.FindDeep(transform, "Crank");
            _ball = PastelProp.FindDeep(transform, "DropBall");
            if (_ball != null)
            {
                _ball0 = _ball.localPosition;
                _ball.localScale = Vector3.one * 0.0001f;
            }
        }

        protected override void OnUse()
        {
            if (Time.time < _next) return;
            // The 1.8 s cooldown is shorter than the 2.8 s sequence, so a use after 1.8 s restarts
            // the sequence from 0.
            _next = Time.time + 1.8f;
            _t = 0f;
            Play(PastelScrapPlugin.GumballTurn, 0.9f);
        }

        public override void Update()
        {
            base.Update();
            if (_t < 0f) return;
            _t += Time.deltaTime;
            if (_crank != null)
                _crank.localRotation = Quaternion.Euler(0f, 0f, -360f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / 0.9f)));
            if (_ball != null)
            {
                // The ball stays hidden until 1.25 s, then over 0.25 s drops 5 mm and rolls 1.5 cm
                // along z. Its bounce of up to 3 mm decays as |sin| over two half-waves; for
                // example, roll = 0.25 gives 1 × 0.75 × 0.003 = 0.00225.
                if (_t < 1.25f)
                {
                    _ball.localScale = Vector3.one * 0.0001f;
                }
                else
                {
                    float roll = Mathf.Clamp01((_t - 1.25f) / 0.25f);
                    float bounce = Mathf.Abs(Mathf.Sin(roll * Mathf.PI * 2f)) * (1f - roll) * 0.003f;
                    _ball.localScale = Vector3.one;
                    _ball.localPosition = _ball0 + new Vector3(0f, -0.005f + bounce, 0.015f * roll);
                }
            }
            // Hides the ball and restores the crank and ball to their start poses.
            if (_t > 2.8f)
            {
                _t = -1f;
                if (_ball != null)
                {
                    _ball.localScale = Vector3.one * 0.0001f;
                    _ball.localPosition = _ball0;
                }
                if (_crank != null) _crank.localRotation = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Mug that rescales its model and collider by a plugin ratio, then textures and tints its
    /// parts by picking one entry from the plugin's lists.
    /// </summary>
    public sealed class PastelMug : PastelProp
    {
        public override void Start()
        {
            float ratio = PastelScrapPlugin.MugRatio();
            // Rescaling is skipped when the ratio is within 0.001 of 1.
            if (Mathf.Abs(ratio - 1f) > 0.001f)
            {
                var model = transform.Find("Model");
                if (model != null)
                {
                    // Scaling the position as well keeps the model's offset proportional to its
                    // new size.
                    model.localScale *= ratio;
                    model.localPosition *= ratio;
                }
                var box = GetComponent<BoxCollider>();
                if (box != null)
                {
                    box.size *= ratio;
                    box.center *= ratio;
                }
            }
            base.Start();
            var tex = PastelScrapPlugin.MugTex;
            var colors = PastelScrapPlugin.MugColors;
            // Without textures the mug keeps its authored look.
            if (tex == null || tex.Length == 0) return;
            int pick;
            try
            {
                // Spawned mugs pick by NetworkObjectId modulo the count (id 13 with 5 textures
                // gives 3), so every peer sees the same choice. Unspawned mugs, or a throwing id
                // read, pick randomly.
                pick = IsSpawned ? (int)(NetworkObjectId % (ulong)tex.Length) : UnityEngine.Random.Range(0, tex.Length);
            }
            catch
            {
                pick = UnityEngine.Random.Range(0, tex.Length);
            }
            // The tint comes from the same index, or white when there are fewer colours than
            // textures.
            var tint = pick < colors.Length ? colors[pick] : Color.white;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // Renderers are matched by object name: "Body" gets the texture, "Plain" the tint,
                // and "Foot" the tint darkened to 92%.
                string part = r.gameObject.name;
                if (part == "Body")
                {
                    var mat = r.material;
                    mat.mainTexture = tex[pick];
                    // HD Lit shaders read _BaseColorMap rather than mainTexture, so both are set.
                    if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex[pick]);
                }
                else if (part == "Plain")
                {
                    var mat = r.material;
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                    mat.color = tint;
                }
                else if (part == "Foot")
                {
                    var mat = r.material;
                    var foot = tint * 0.92f;
                    // Multiplying a Color also scales alpha, so alpha is restored to 1.
                    foot.a = 1f;
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", foot);
                    mat.color = foot;
                }
            }
        }
    }
}
