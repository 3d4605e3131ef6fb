// The host program's look at an item: its Item values, collider and scan node, then its tree with
// lights, audio and materials; and its textures written as PNG files.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Game
{
    static class Show
    {
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        static string N(Object o) => !o ? "none" : o.name.Length > 0 ? o.name : "unnamed";

        public static void Item(GrabbableObject g, TextWriter o)
        {
            var it = g.itemProperties;
            o.WriteLine(it.itemName + " (" + it.name + ") value $" + g.scrapValue + ", range " + it.minValue + "-" + it.maxValue + ", weight " + F(it.weight));
            o.WriteLine("rest " + it.restingRotation + ", rotation offset " + it.rotationOffset + ", position offset " + it.positionOffset
                + ", vertical offset " + F(it.verticalOffset) + ", floor y offset " + it.floorYOffset);
            o.WriteLine("icon " + (it.itemIcon ? it.itemIcon.name : "none") + ", tooltips " + string.Join(" | ", it.toolTips ?? new string[0])
                + ", sounds grab " + N(it.grabSFX) + ", drop " + N(it.dropSFX) + ", pocket " + N(it.pocketSFX));
            var box = g.GetComponent<BoxCollider>();
            var node = g.GetComponentInChildren<ScanNodeProperties>(true);
            o.WriteLine("collider center " + box.center + " size " + box.size + ", scan node \"" + node.headerText + "\" \"" + node.subText + "\"");
            Tree(g.transform, "", o);
        }

        static void Tree(Transform t, string indent, TextWriter o)
        {
            o.WriteLine(indent + t.name + (t.gameObject.activeSelf ? "" : " (inactive)") + " pos " + t.localPosition
                + " rot " + t.localRotation.eulerAngles + " scale " + t.localScale);
            foreach (var l in t.GetComponents<Light>())
                o.WriteLine(indent + "  light " + l.type + (l.enabled ? " on" : " off") + ", intensity " + F(l.intensity));
            foreach (var a in t.GetComponents<AudioSource>())
                o.WriteLine(indent + "  audio " + N(a.clip) + (a.isPlaying ? " playing" : "") + ", volume " + F(a.volume) + ", last one-shot " + N(a.lastOneShot));
            foreach (var r in t.GetComponents<Renderer>())
            {
                var m = r.sharedMaterial;
                o.WriteLine(indent + "  material " + m.name + " colour " + m.color + ", texture " + N(m.mainTexture) + ", queue " + m.renderQueue);
            }
            foreach (Transform c in t) Tree(c, indent + "  ", o);
        }

        public static List<string> Png(GrabbableObject g, string file)
        {
            var files = new List<string>();
            var textures = g.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial?.mainTexture as Texture2D).Where(t => t).Distinct();
            foreach (var tex in textures)
            {
                string path = files.Count == 0 ? file : Path.ChangeExtension(file, null) + "-" + (files.Count + 1) + ".png";
                File.WriteAllBytes(path, tex.EncodeToPNG());
                files.Add(path);
            }
            return files;
        }
    }
}
