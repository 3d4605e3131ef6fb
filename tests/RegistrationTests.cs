/*
 * Spawns registered items in the shared World and checks their set-up. Each box collider must be
 * centred and hold every mesh vertex, the vertical offset must come from the resting face, and
 * values and tooltips must match. Peers of their own are used where a test changes the round's
 * item list or the config file, so the shared World is untouched.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PastelScrap.Tests
{
    [Collection("world")]
    public class RegistrationTests
    {
        readonly World _w;
        public RegistrationTests(World w) { _w = w; }

        [Fact]
        public void ARegisteredItemFitsItsModelAndRestFace()
        {
            // axis picks the box half-extent that must equal the item's vertical offset: 2 is z
            // for the headset, 0 is x for the umbrella, and 1 is y for the toaster and pumps.
            foreach (var (id, axis) in new[] { ("LightPinkHeadset", 2), ("Umbrella", 0), ("Toaster", 1), ("GlassPumps", 1) })
            {
                var g = _w.Host.Spawn(id);
                var box = g.GetComponent<BoxCollider>();
                Assert.Equal(Vector3.zero, box.center);
                // Every corner of every mesh lies inside the collider.
                foreach (var mf in g.GetComponentsInChildren<MeshFilter>(true))
                    foreach (var v in mf.sharedMesh.vertices)
                    {
                        // Each vertex is carried through its child's transform into the item
                        // root's space, so child offsets and scales count toward the fit.
                        var p = g.transform.InverseTransformPoint(mf.transform.TransformPoint(v));
                        // The 1e-4 slack absorbs float rounding on faces lying exactly on the
                        // collider.
                        Assert.True(Mathf.Abs(p.x) <= box.size.x / 2 + 1e-4f && Mathf.Abs(p.y) <= box.size.y / 2 + 1e-4f && Mathf.Abs(p.z) <= box.size.z / 2 + 1e-4f, id + " " + p);
                    }
                var it = g.itemProperties;
                float[] half = { box.size.x / 2, box.size.y / 2, box.size.z / 2 };
                Assert.Equal(half[axis], it.verticalOffset, 4);
                // Every item here has a floorYOffset of 90 except GlassPumps, which has 180.
                Assert.Equal(id == "GlassPumps" ? 180 : 90, it.floorYOffset);
                Assert.InRange(g.scrapValue, it.minValue, it.maxValue);
            }
            var phone = _w.Host.Spawn("FlipPhone").itemProperties;
            Assert.Equal((70, 130), (phone.minValue, phone.maxValue));
            Assert.Equal(new[] { "Open / Close : [LMB]" }, phone.toolTips);
            Assert.False(phone.syncUseFunction);
            Assert.Null(_w.Host.Spawn("TeddyBear").itemProperties.toolTips);
        }

        [Fact]
        public void SoundsAreBorrowedFromTheFirstGameItemFound()
        {
            // A Peer of its own is used so removing Remote changes only this round's item list.
            var peer = new Peer();
            var list = peer.Static("Stubs", "StartOfRound", "Instance").allItemsList.itemsList;
            // The loop stops right after Remove, because continuing a foreach over a list just
            // changed would throw.
            foreach (var it in list) if (it.itemName == "Remote") { list.Remove(it); break; }
            peer.Host.Frame();
            // Spawned items are numbered 1 to 4 in this order by the show command.
            foreach (string id in new[] { "Toaster", "GumballMachine", "FlipPhone", "GlassPumps" }) peer.Run("spawn " + id);
            // The first name found wins; pocket falls back to the grab sound.
            Assert.Contains("sounds grab Hair dryer grab, drop Hair dryer drop, pocket Hair dryer grab", peer.Run("show 1"));
            Assert.Contains("sounds grab Cash register grab, drop Cash register drop, pocket Cash register pocket", peer.Run("show 2"));
            // With neither Remote nor Cell phone in the round, the phone keeps what it had.
            Assert.Contains("sounds grab none, drop none, pocket none", peer.Run("show 3"));
            Assert.Contains("sounds grab Perfume bottle grab", peer.Run("show 4"));
            peer.Run("grab 3");
            // Clicking the held phone must play the flashlight click as its one-shot.
            peer.Run("click");
            Assert.Contains("last one-shot Flashlight click", peer.Run("show 3"));
        }

        [Fact]
        public void GlassCopiesTheTransparentMaterialUnlessTurnedOff()
        {
            var glass = _w.Host.Spawn("GlassPumps").GetComponentsInChildren<Renderer>().Single(r => r.name == "Left").sharedMaterial;
            // 3000 is Unity's transparent render queue; the opaque geometry queue checked below is
            // 2000.
            Assert.Equal(3000, glass.renderQueue);
            Assert.Equal(new Color(0.8f, 0.9f, 1f, 0.4f).ToString(), glass.color.ToString());

            // The config is replaced with only GlassTransparent = false and restored in finally,
            // so later tests read the original settings.
            string cfg = Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "config", "sellaria.cozyitems.cfg");
            string before = File.ReadAllText(cfg);
            File.WriteAllText(cfg, "[Visual]\nGlassTransparent = false\n");
            try
            {
                // A new Peer reads the changed config when it loads, whereas the shared World
                // loaded before the change.
                var peer = new Peer();
                peer.Host.Frame();
                peer.Run("spawn GlassPumps");
                // With transparency off, the glass keeps its colour but has no texture and draws
                // in the opaque queue 2000.
                Assert.Contains("material Left colour RGBA(0.800, 0.900, 1.000, 0.400), texture none, queue 2000", peer.Run("show 1"));
            }
            finally { File.WriteAllText(cfg, before); }
        }
    }
}
