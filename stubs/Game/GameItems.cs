// Stand-in for a few of the game's own items, each with its own grab, drop and pocket sounds
// (silent clips) and a prefab that is not live in the world: the mug with a mesh, the flashlight with
// its clips, and a glass jar whose material is transparent.
using System.Collections.Generic;
using UnityEngine;

namespace Game
{
    public class FlashlightItem : GrabbableObject
    {
        public AudioClip[] flashlightClips;
    }

    static class GameItems
    {
        public static List<Item> Create() => new List<Item>
        {
            Make("Flashlight", 0.3f, 1f).WithFlashlight(),
            Make("Mug", 0.12f, 1f),
            Make("Perfume bottle", 0.1f, 1f),
            Make("Jar of pickles", 0.15f, 0.5f),
            Make("Remote", 0.1f, 1f),
            Make("Cash register", 0.4f, 1f),
            Make("Hair dryer", 0.2f, 1f, pocket: false),
            Make("Clock", 0.1f, 1f),
        };

        static Item Make(string name, float size, float alpha, bool pocket = true)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var part = new GameObject("Mesh");
            part.transform.SetParent(prefab.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = new[] { Vector3.one * -size / 2f, Vector3.one * size / 2f } };
            var material = new Material(Shader.Find("HDRP/Lit")) { name = name, color = new Color(0.8f, 0.8f, 0.8f, alpha) };
            // A transparent material of the pipeline draws in queue 3000.
            if (alpha < 1f) material.renderQueue = 3000;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.spawnPrefab = prefab;
            item.grabSFX = Clip(name + " grab");
            item.dropSFX = Clip(name + " drop");
            if (pocket) item.pocketSFX = Clip(name + " pocket");
            return item;
        }

        static Item WithFlashlight(this Item item)
        {
            item.spawnPrefab.AddComponent<FlashlightItem>().flashlightClips = new[] { Clip("Flashlight click"), Clip("Flashlight off") };
            return item;
        }

        static AudioClip Clip(string name) => AudioClip.Create(name, 2205, 1, 22050, false);
    }
}
