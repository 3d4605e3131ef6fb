/*
 * Joins three Peers, a server and two clients, over a real port, with the console captured. One
 * test checks that a use made on a client reaches every peer once, carrying the same seed. It then
 * checks that a use sent back to the peer that made it is not run again, and that a client missing
 * an object ignores messages for it without logging anything about sync.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static PastelScrap.Tests.Peer;

namespace PastelScrap.Tests
{
    public class SyncTests
    {
        // Runs frames on every peer until the condition holds.
        static void Until(Peer[] peers, Func<bool> done)
        {
            // Runs at most 1000 rounds of one frame per peer plus a 2 ms sleep, then asserts, so a
            // condition that never holds fails the test.
            for (int i = 0; i < 1000 && !done(); i++)
            {
                foreach (var p in peers) p.Host.Frame();
                Thread.Sleep(2);
            }
            Assert.True(done());
        }

        static dynamic Item(Peer p, int n) => p.Host.Spawned()[n];

        [Fact]
        public void AUseReachesEveryOtherPeerOnceWithItsSeed()
        {
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try
            {
                var server = new Peer(lone: false);
                // Port 0 asks for any free port; clients join on the port StartServer returns.
                int port = server.Host.Net.StartServer(0);
                var c1 = new Peer(lone: false);
                c1.Host.Net.StartClient(1UL, port);
                var c2 = new Peer(lone: false);
                c2.Host.Net.StartClient(2UL, port);
                var peers = new[] { server, c1, c2 };
                // Three connected ids are the server's own plus the two clients'.
                Until(peers, () => server.Host.Net.ConnectedClientsIds.Count == 3);
                server.Run("spawn GameConsole");
                server.Run("spawn FlipPhone");
                Until(peers, () => peers.All(p => p.Host.Spawned().Count == 2));
                // Every peer must see network ids 1 and 2 in spawn order, so Item(p, 0) is the
                // console and Item(p, 1) is the phone on all three.
                Assert.All(peers, p => Assert.Equal(new ulong[] { 1, 2 }, ((System.Collections.IEnumerable)p.Host.Spawned()).Cast<dynamic>().Select(g => (ulong)g.NetworkObjectId)));

                c1.Run("grab 1");
                c1.Run("click");
                Until(peers, () => peers.All(p => (bool)Field(Item(p, 0), "_on")));
                int seed = (int)Field(Item(c1, 0), "UseSeed");
                // Thirty more frames on every peer leave time for any repeated delivery, after
                // which the console must still be on with the original seed.
                for (int i = 0; i < 30; i++) foreach (var p in peers) p.Host.Frame();
                Assert.All(peers, p => Assert.True((bool)Field(Item(p, 0), "_on") && (int)Field(Item(p, 0), "UseSeed") == seed));

                // A use that comes back to the peer that made it is not run again.
                var stubs = server.LoadFromAssemblyName(new System.Reflection.AssemblyName("Stubs"));
                var writerType = stubs.GetType("Unity.Netcode.FastBufferWriter");
                // The writer is built from the server's own Stubs assembly because each Peer's
                // load context has its own copies of those types. A writer from the test's context
                // would not match the server's method.
                var w = Activator.CreateInstance(writerType, 32, Enum.ToObject(stubs.GetType("Unity.Collections.Allocator"), 1), -1);
                // The payload is a ulong, an int and a ulong, each written with WriteValueSafe
                // made generic for its runtime type.
                foreach (object v in new object[] { 1UL, 5, 1UL })
                    writerType.GetMethod("WriteValueSafe").MakeGenericMethod(v.GetType()).Invoke(w, new[] { v });
                // The message goes to client 1, the peer that made the earlier use, which must
                // still have its console on afterwards.
                server.Host.Net.CustomMessagingManager.SendNamedMessage("PastelScrap.Props.Use", 1UL, (dynamic)w);
                for (int i = 0; i < 30; i++) { foreach (var p in peers) p.Host.Frame(); Thread.Sleep(2); }
                Assert.True((bool)Field(Item(c1, 0), "_on"));

                // A client that no longer has the phone drops the message for it.
                c2.Host.Net.SpawnManager.SpawnedObjects.Remove(2UL);
                server.Run("grab 2");
                server.Run("click");
                Until(peers, () => (bool)Field(Item(c1, 1), "_open"));
                Assert.True((bool)Field(Item(server, 1), "_open"));
                // Nothing written to the console during the test may mention sync, including the
                // message c2 had to drop.
                Assert.DoesNotContain("sync", log.ToString());
            }
            finally { Console.SetOut(stdout); }
        }
    }
}
