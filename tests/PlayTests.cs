/*
 * Plays items in the shared World's hand through host commands. The tests check that a click uses
 * the held item at most once, and not at all when the item is pocketed. They check that a dropped
 * item rests turned away from its holder and keeps that yaw, that an enemy's hold ends this, and
 * that an item spawned into the ship is parented to the elevator.
 */
using System;
using Aldara.PastelScrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PastelScrap.Tests
{
    [Collection("world")]
    public class PlayTests
    {
        readonly World _w;
        /// <summary>
        /// Every class in the collection shares one World, so each test starts by emptying the hand
        /// a previous test may have filled.
        /// </summary>
        public PlayTests(World w) { _w = w; w.Drop(); }

        // The lid's angle about its X axis.
        internal static float Lid(GrabbableObject phone)
        {
            var q = ((PastelPhone)phone).LidPivot.localRotation;
            // For a turn θ about X alone, the quaternion is (sin θ/2, 0, 0, cos θ/2), so
            // 2·atan2(x, w) gives θ back. For example, θ = 90° gives x = w ≈ 0.707 and 2 × 45° =
            // 90°.
            return (float)(2 * Math.Atan2(q.x, q.w) * 180 / Math.PI);
        }

        /// <summary>
        /// Smallest angular gap in degrees. The +540 keeps C#'s negative remainders positive: a =
        /// 10, b = 350 gives −340 + 540 = 200, then 200 − 180 = 20.
        /// </summary>
        static float Delta(float a, float b) => Math.Abs(((a - b) % 360 + 540) % 360 - 180);

        [Fact]
        public void AClickUsesTheItemInHandOncePerFrame()
        {
            var phone = _w.Host.Spawn("FlipPhone");
            _w.Host.Grab(phone);
            // The mouse and the game's ItemActivate both fire on this frame: one use opens the lid.
            _w.Run("click");
            _w.Wait(1f);
            // Assert.Equal on floats with precision 1 compares after rounding to one decimal
            // place.
            Assert.Equal(PastelPhone.OpenAngle, Lid(phone), 1);

            // Once pocketed, clicks must not toggle the lid, even when currentlyHeldObjectServer
            // is pointed at the phone, so it stays open.
            _w.Host.Pocket();
            _w.Run("click");
            // Nor when the game reports a pocketed item as the one held.
            _w.Host.Player.currentlyHeldObjectServer = phone;
            _w.Run("click");
            _w.Host.Player.currentlyHeldObjectServer = null;
            _w.Wait(1f);
            Assert.Equal(PastelPhone.OpenAngle, Lid(phone), 1);

            _w.Host.Grab(phone);
            var player = GameNetworkManager.Instance.localPlayerController;
            // With no local player controller, a click must log no error, and the lid still being
            // open a second later shows the click did not toggle it.
            GameNetworkManager.Instance.localPlayerController = null;
            try { Assert.DoesNotContain("[Error", _w.Run("click")); }
            finally { GameNetworkManager.Instance.localPlayerController = player; }
            _w.Wait(1f);
            Assert.Equal(PastelPhone.OpenAngle, Lid(phone), 1);
        }

        [Fact]
        public void ADroppedItemRestsFacingAwayFromItsHolder()
        {
            // frontYaw is the model's own facing offset, so the expected rest yaw is holder yaw +
            // 180 − frontYaw. A holder facing 30° would give 210° for the bear and 300° for the
            // pumps.
            foreach (var (id, frontYaw) in new[] { ("TeddyBear", 0f), ("GlassPumps", -90f) })
            {
                var g = _w.Host.Spawn(id);
                _w.Host.Grab(g);
                _w.Run("turn 30");
                _w.Host.Frame();
                float yaw = _w.Host.Player.transform.eulerAngles.y;
                _w.Host.Drop();
                _w.Wait(0.1f);
                Assert.True(Delta(g.transform.eulerAngles.y, yaw + 180f - frontYaw) < 0.1f, id + " " + g.transform.eulerAngles);
                // It keeps that rotation when something turns it.
                g.transform.rotation = Quaternion.Euler(0f, 5f, 40f);
                // One frame after being knocked to yaw 5 and roll 40, the item must be back on its
                // rest yaw with no roll.
                _w.Host.Frame();
                Assert.True(Delta(g.transform.eulerAngles.y, yaw + 180f - frontYaw) < 0.1f && Delta(g.transform.eulerAngles.z, 0f) < 0.1f);
            }

            // An enemy holding it clears the resting rotation for good.
            int n = _w.Host.Spawned().Count;
            _w.Run("enemy " + n);
            _w.Host.Frame();
            _w.Run("enemy " + n);
            var last = _w.Host.Spawned()[n - 1];
            last.transform.rotation = Quaternion.Euler(0f, 5f, 40f);
            _w.Wait(0.1f);
            // Comparing ToString forms matches the rotations up to the rounding of that format, so
            // the item keeps the rotation it was given.
            Assert.Equal(Quaternion.Euler(0f, 5f, 40f).ToString(), last.transform.rotation.ToString());

            var ship = _w.Host.Spawn("Apple", true);
            _w.Host.Frame();
            // The Apple, spawned with the flag set, must be parented to the ship's elevator
            // transform after one frame.
            Assert.Same(StartOfRound.Instance.elevatorTransform, ship.transform.parent);
        }
    }
}
