/*
 * World is the collection fixture shared by every class in the "world" collection. It holds one
 * Host in the tests' own load context, with the plug-in loaded, a round started, a server running,
 * and all console output collected in Log. Peer is a load context that gives a test a separate
 * Host with its own Game, Stubs, StbImage and plug-in assemblies, driven through dynamic calls.
 * Parallel runs are turned off because tests swap Console.Out and rewrite shared files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PastelScrap.Tests
{
    // One game for the tests of a collection: the plug-in loaded by the host program, a round started.
    public sealed class World
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Host Host;
        public readonly string LoadLog;

        public World()
        {
            // Console output is redirected before the Host exists so that the plug-in's load
            // messages land in Log.
            Console.SetOut(Log);
            Host = new Host(Log);
            Host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "PastelScrap.dll"));
            Host.Frames(3);
            Host.StartRound();
            Host.Net.StartServer();
            Host.Frame();
            // LoadLog snapshots everything written up to the first frame after the server starts.
            LoadLog = Log.ToString();
        }

        public string Run(string command)
        {
            // Remembering the builder's length lets Run return only what the command wrote.
            int at = Log.GetStringBuilder().Length;
            Host.Run(command);
            return Log.ToString().Substring(at);
        }

        /// <summary>
        /// Time is counted at 60 frames per second, so Wait(0.1f) runs 6 frames and Wait(1f) runs
        /// 60.
        /// </summary>
        public void Wait(float seconds) => Host.Frames((int)Math.Round(seconds * 60f));

        // Empties the player's hand before a test.
        public void Drop()
        {
            if (Host.Player.currentlyHeldObjectServer) Host.Drop();
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }

    // A host program of its own, with its own engine, network and plug-in, loaded in a load context
    // of its own; driven by name.
    public sealed class Peer : AssemblyLoadContext
    {
        readonly string _plugin;
        public readonly StringWriter Out = new StringWriter();
        public readonly dynamic Host;

        // A lone host unless the test joins it to others.
        public Peer(string pluginDll = null, bool lone = true)
        {
            // A null path means the built plug-in; tests pass a path from CopyPlugin when they
            // have changed its assets.
            _plugin = pluginDll ?? Path.Combine(AppContext.BaseDirectory, "PastelScrap.dll");
            // Host is resolved through this context, so it and everything it loads are kept apart
            // from World's Host and from other Peers.
            Host = Activator.CreateInstance(LoadFromAssemblyName(new AssemblyName("Game")).GetType("Game.Host"), (TextWriter)Out);
            Host.LoadPlugins(_plugin);
            Host.Frames(3);
            Host.StartRound();
            // Peers that will be joined are left without a server so the test can start a server
            // or client itself.
            if (lone) Host.Net.StartServer(null);
        }

        /// <summary>
        /// Reads a public or non-public static field from this context's copy of an assembly, for
        /// example StartOfRound.Instance in Stubs.
        /// </summary>
        public dynamic Static(string assembly, string type, string field) =>
            LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type).GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);

        protected override Assembly Load(AssemblyName name)
        {
            // PastelScrap always resolves to the chosen path, so a copied plug-in with changed
            // Assets is the one used.
            if (name.Name == "PastelScrap") return LoadFromAssemblyPath(_plugin);
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            // Game, Stubs and StbImage assemblies load fresh from the test folder. Returning null
            // for others falls back to the default context, which the Peer shares with the tests.
            return name.Name == "Game" || name.Name == "Stubs" || name.Name.StartsWith("StbImage") ? LoadFromAssemblyPath(path) : null;
        }

        public string Run(string command)
        {
            int at = Out.GetStringBuilder().Length;
            Host.Run(command);
            return Out.ToString().Substring(at);
        }

        // A copy of the plug-in and its Assets folder that a test may change.
        public static string CopyPlugin()
        {
            // A new GUID-named folder for each call keeps copies from different tests apart.
            string dir = Path.Combine(Path.GetTempPath(), "pastel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Assets"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "PastelScrap.dll"), Path.Combine(dir, "PastelScrap.dll"));
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets")))
                File.Copy(f, Path.Combine(dir, "Assets", Path.GetFileName(f)));
            return Path.Combine(dir, "PastelScrap.dll");
        }

        public static object Field(object o, string name)
        {
            // Walking base types with DeclaredOnly finds private fields declared on a base class,
            // which a lookup on the derived type alone misses. A name found nowhere throws
            // MissingFieldException.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }
    }
}
