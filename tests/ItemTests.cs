/*
 * Drives single items through the shared World fixture. Each test spawns an item, runs a frame and
 * grabs it. It then runs the actions "click", "drop" and "pocket" and waits given seconds. Results
 * are read from transforms, lights, materials, audio sources and, through Peer.Field, private
 * fields. Every test starts by calling Drop on the world, and several assert on timings, so the
 * waits and their order are part of what is checked.
 */
using System;
using System.Collections;
using System.Linq;
using Aldara.PastelScrap;
using UnityEngine;
using Xunit;
using static PastelScrap.Tests.Peer;

namespace PastelScrap.Tests
{
    [Collection("world")]
    public class ItemTests
    {
        readonly World _w;
        public ItemTests(World w) { _w = w; w.Drop(); }

        /// <summary>
        /// One frame runs between Spawn and Grab, so the item has been through a frame before it is
        /// held.
        /// </summary>
        GrabbableObject InHand(string id)
        {
            var g = _w.Host.Spawn(id);
            _w.Host.Frame();
            _w.Host.Grab(g);
            return g;
        }

        /// <summary>
        /// Passing true includes inactive children, so hidden parts such as ScreenOn are found.
        /// First throws when no part has that name.
        /// </summary>
        static Transform Part(GrabbableObject g, string name) => g.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        /// <summary>
        /// Reads the stub's lastOneShot on the item's first AudioSource, or gives null when nothing
        /// was played.
        /// </summary>
        static string LastSound(GrabbableObject g) => g.GetComponent<AudioSource>().lastOneShot?.name;

        [Fact]
        public void ThePhoneLidEasesOpenAndShutAndClosesOnDrop()
        {
            var phone = InHand("FlipPhone");
            float Lid() => PlayTests.Lid(phone);
            // The angle passes through 40..120 at 0.1 s and settles at 15 within a second. The
            // second click takes it to ±180. A third click followed by a drop must still leave it
            // at ±180.
            _w.Run("click");
            _w.Wait(0.1f);
            Assert.InRange(Lid(), 40f, 120f);
            _w.Wait(1f);
            Assert.Equal(15f, Lid(), 1);
            _w.Run("click");
            _w.Wait(1f);
            Assert.Equal(180f, Math.Abs(Lid()), 1);
            _w.Run("click");
            _w.Run("drop");
            _w.Wait(1f);
            Assert.Equal(180f, Math.Abs(Lid()), 1);
        }

        [Fact]
        public void TheConsolePlaysGameZeroThenAnotherGame()
        {
            var console = InHand("GameConsole");
            var screen = Part(console, "ScreenOn");
            Assert.False(screen.gameObject.activeSelf);
            _w.Run("click");
            Assert.True(screen.gameObject.activeSelf);
            // Field gives the private _game boxed, so it is compared with a boxed 0.
            Assert.Equal(0, Field(console, "_game"));
            Assert.Equal("Console_On", LastSound(console));
            // The boot screen comes first.
            var tex = (Texture2D)Part(console, "Screen").GetComponent<Renderer>().sharedMaterial.mainTexture;
            // A green of 214 in the first pixel marks the boot image. The same Texture2D object
            // must hold a different image 1.5 s later.
            Assert.Equal((byte)214, tex.GetPixels32()[0].g);
            _w.Wait(1.5f);
            Assert.NotEqual((byte)214, tex.GetPixels32()[0].g);
            _w.Run("click");
            Assert.False(screen.gameObject.activeSelf);
            // last starts at 0 because the first game was 0. Each pass turns the console on,
            // expects a game different from the previous one, then turns it off.
            int last = 0;
            for (int i = 0; i < 4; i++)
            {
                _w.Run("click");
                int game = (int)Field(console, "_game");
                Assert.NotEqual(last, game);
                last = game;
                _w.Run("click");
            }
        }

        [Fact]
        public void TheCameraFlashRisesFadesAndCoolsDown()
        {
            var camera = InHand("DigitalCamera");
            var glow = Part(camera, "FlashGlow");
            var light = camera.GetComponentInChildren<Light>(true);
            _w.Run("click");
            // After 0.02 s the glow is over 1 and the light is on. After 0.3 s more, both are
            // gone. A click right then leaves the glow at zero for a frame, while one 0.3 s later
            // lights it again.
            _w.Wait(0.02f);
            Assert.True(glow.localScale.x > 1f && light.enabled);
            _w.Wait(0.3f);
            Assert.True(glow.localScale.x < 0.001f && !light.enabled);
            _w.Run("click");
            _w.Host.Frame();
            Assert.True(glow.localScale.x < 0.001f);
            _w.Wait(0.3f);
            _w.Run("click");
            _w.Host.Frame();
            Assert.True(glow.localScale.x > 0.1f);
        }

        [Fact]
        public void TheToasterPressesBrownsDingsAndPops()
        {
            var toaster = InHand("Toaster");
            var lever = Part(toaster, "Lever");
            var toasts = Part(toaster, "Toasts");
            // Reading material replaces the shared material with the renderer's own copy, so both
            // properties then name that copy, and the toaster's browning reaches bread.
            var bread = toasts.GetComponentInChildren<Renderer>().material;
            Vector3 leverUp = lever.localPosition, toastUp = toasts.localPosition;
            Color pale = bread.color;
            _w.Run("click");
            _w.Wait(0.3f);
            // The lever sinks 0.06 and the toasts 0.07 within 0.3 s. By 2.1 s the ding has played
            // and the blue channel has dropped. 0.05 s later the toasts are above their start, and
            // 0.4 s after that both are back.
            Assert.Equal(leverUp.y - 0.06f, lever.localPosition.y, 4);
            Assert.Equal(toastUp.y - 0.07f, toasts.localPosition.y, 4);
            _w.Wait(1.8f);
            Assert.Equal("Toaster_Ding", LastSound(toaster));
            Assert.True(bread.color.b < pale.b);
            _w.Wait(0.05f);
            Assert.True(toasts.localPosition.y > toastUp.y);
            _w.Wait(0.4f);
            Assert.Equal(toastUp.y, toasts.localPosition.y, 4);
            Assert.Equal(leverUp.y, lever.localPosition.y, 4);
        }

        [Fact]
        public void ThePerfumePuffs44MistsThatFade()
        {
            var perfume = InHand("PerfumeBottle");
            _w.Run("click");
            // _mist is a list of entries whose field T holds a Transform. After 1.3 s in all,
            // every transform compares equal to null and the list is empty.
            var mist = ((IList)Field(perfume, "_mist")).Cast<object>().Select(m => (Transform)Field(m, "T")).ToList();
            Assert.Equal(44, mist.Count);
            _w.Wait(0.5f);
            Assert.All(mist, t => Assert.True(t.localScale.x > 0f));
            _w.Wait(0.8f);
            Assert.All(mist, t => Assert.True(t == null));
            Assert.Empty((IList)Field(perfume, "_mist"));
        }

        [Fact]
        public void ALooperFadesItsSoundAndStopsWhenPocketed()
        {
            var fan = InHand("MiniFan");
            // The second AudioSource is the loop. Its volume is between 0.1 and 0.4 at 0.5 s and
            // reaches 0.45 by 1.5 s. After pocketing, it fades and stops within 1.5 s.
            var loop = fan.GetComponents<AudioSource>()[1];
            var blades = Part(fan, "Blades");
            _w.Run("click");
            _w.Wait(0.5f);
            Assert.True(loop.isPlaying && loop.volume > 0.1f && loop.volume < 0.4f);
            _w.Wait(1f);
            Assert.Equal(0.45f, loop.volume, 3);
            Assert.NotEqual(Quaternion.identity.ToString(), blades.localRotation.ToString());
            _w.Run("pocket");
            _w.Wait(0.5f);
            Assert.True(loop.isPlaying && loop.volume < 0.4f);
            _w.Wait(1f);
            Assert.False(loop.isPlaying);
        }

        [Fact]
        public void TheCandleGoesOutInThePocketAndTheScreenDoesNot()
        {
            var candle = InHand("CandleWarmer");
            var flame = Part(candle, "FlameOn");
            var light = candle.GetComponentInChildren<Light>(true);
            _w.Run("click");
            _w.Wait(0.5f);
            Assert.True(flame.localScale.y > 0.8f && light.enabled);
            // The query is lazy: the five frames run when Count enumerates it. More than one
            // distinct flame height means the flame changes frame to frame.
            var scales = Enumerable.Range(0, 5).Select(_ => { _w.Host.Frame(); return flame.localScale.y; }).Distinct();
            Assert.True(scales.Count() > 1);
            _w.Run("pocket");
            _w.Wait(0.5f);
            Assert.True(flame.localScale.y < 0.001f && !light.enabled);

            var tama = InHand("Tamagotchi");
            var screen = Part(tama, "ScreenOn");
            _w.Run("click");
            _w.Wait(0.5f);
            _w.Run("pocket");
            _w.Wait(0.5f);
            // The Tamagotchi screen keeps its full scale in the pocket.
            Assert.Equal(Vector3.one, screen.localScale);
        }

        [Fact]
        public void TheGumballTurnsDropsTheBallAndResets()
        {
            var gumball = InHand("GumballMachine");
            var crank = Part(gumball, "Crank");
            var ball = Part(gumball, "DropBall");
            Vector3 ball0 = ball.localPosition;
            _w.Run("click");
            _w.Wait(0.4f);
            // At 0.4 s the crank has turned and the ball is hidden. At 1.6 s the ball shows and
            // has moved forward in z. At 2.9 s the ball is hidden at its start and the crank is
            // back at identity.
            Assert.NotEqual(Quaternion.identity.ToString(), crank.localRotation.ToString());
            Assert.True(ball.localScale.x < 0.001f);
            _w.Wait(1.2f);
            Assert.Equal(Vector3.one, ball.localScale);
            Assert.True(ball.localPosition.z > ball0.z);
            _w.Wait(1.3f);
            Assert.True(ball.localScale.x < 0.001f && ball.localPosition == ball0);
            Assert.Equal(Quaternion.identity.ToString(), crank.localRotation.ToString());
        }

        [Fact]
        public void TheMugMatchesTheRoundsMugAndPicksItsDesignById()
        {
            string[] names = { "Pink", "Mint", "Lavender", "Butter", "Sky", "Cream" };
            var json = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(PastelScrapPlugin.AssetDir, "CherryMug_colors.json")));
            var colors = PastelScrapPlugin.MugColors;
            // With only two colours left, designs 0 and 1 take their JSON colour and designs 2 to
            // 5 must come out white.
            PastelScrapPlugin.MugColors = colors.Take(2).ToArray();
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    var mug = _w.Host.Spawn("CherryMug");
                    _w.Host.Frame();
                    var size = mug.GetComponent<BoxCollider>().size;
                    // Scaled evenly to the volume of the round's mug, a 0.12 cube.
                    Assert.Equal(0.12f * 0.12f * 0.12f, size.x * size.y * size.z, 6);
                    // The design is NetworkObjectId mod 6, so ids 7 and 13 both give "Mint".
                    int pick = (int)(mug.NetworkObjectId % 6);
                    var parts = mug.GetComponentsInChildren<Renderer>().ToDictionary(r => r.name, r => r.sharedMaterial);
                    Assert.Equal("CherryMug_" + names[pick], parts["Body"].mainTexture.name);
                    var rgb = json.RootElement.GetProperty(names[pick]).EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    Assert.Equal((pick < 2 ? new Color(rgb[0], rgb[1], rgb[2]) : Color.white).ToString(), parts["Plain"].color.ToString());
                }
            }
            finally { PastelScrapPlugin.MugColors = colors; }
        }
    }
}
