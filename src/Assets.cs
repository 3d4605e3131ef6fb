/*
 * Turns the plug-in's files into Unity objects. WAV bytes become AudioClips, PNG files become
 * textures and sprites, numbers are pulled from json text by key, and the line-based .psm format
 * becomes GameObjects with meshes and HDRP Lit materials. Textures pass through a path-keyed
 * cache, so every material and icon naming one file shares one texture. MakeMaterial records each
 * transparent material with its colour in Glass. FixTransparency reads that record later, once the
 * prefabs in PastelScrapPlugin.Prefabs exist and the full item list is known, and swaps those
 * materials for tinted copies of another item's transparent material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Aldara.PastelScrap
{
    // Loads the files in the Assets folder: WAV sounds, PNG textures and icons, item json values and
    // .psm models, and builds their materials.
    internal static class Assets
    {
        /// <summary>
        /// Keyed by the path string exactly as built, so two spellings of one file load it twice;
        /// nothing is ever removed here.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        // Materials made from a transparent part, with the part's own colour and alpha.
        static readonly Dictionary<Material, Color> Glass = new Dictionary<Material, Color>();

        // Reads a RIFF/WAVE file: PCM of 8, 16, 24 or 32 bits, or 32-bit float, any channel count.
        internal static AudioClip LoadWav(string path)
        {
            // Chunk walking starts at offset 12, just past "RIFF", the four-byte RIFF size (which
            // is never checked) and "WAVE".
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException(path + ": not a RIFF/WAVE file");
            // These stay zero until a fmt chunk is read, so a data chunk that comes before fmt
            // fails the format check as 0/0 bits.
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, pos);
                int size = BitConverter.ToInt32(b, pos + 4), at = pos + 8;
                if (size < 0 || at + size > b.Length) throw new InvalidDataException(path + ": chunk " + id + " runs past the end");
                if (id == "fmt ")
                {
                    // Fields are read at fixed offsets: format 0, channels 2, sample rate 4 and
                    // bits per sample 14. The byte rate and block align between them are not used,
                    // so the sample width comes from the bit depth alone.
                    if (size < 16) throw new InvalidDataException(path + ": short fmt chunk");
                    format = BitConverter.ToUInt16(b, at);
                    channels = BitConverter.ToUInt16(b, at + 2);
                    rate = BitConverter.ToInt32(b, at + 4);
                    bits = BitConverter.ToUInt16(b, at + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format at the start of its sub-format.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, at + 24);
                }
                else if (id == "data")
                {
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                    if (!pcm && !(format == 3 && bits == 32)) throw new InvalidDataException(path + ": unsupported format " + format + "/" + bits + " bits");
                    if (channels < 1 || rate < 1) throw new InvalidDataException(path + ": bad channel count or rate");
                    // Integer division drops a trailing partial frame. Example: 16-bit stereo with
                    // a 1002-byte data chunk gives width 2, frames 1002 / 4 = 250, and 500 floats.
                    int width = bits / 8, frames = size / (width * channels);
                    var data = new float[frames * channels];
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Samples are interleaved across channels, so sample i sits i * width
                        // bytes into the chunk whatever its channel.
                        int p = at + i * width;
                        // Every format is scaled to about -1..1. 8-bit is unsigned with 128 as
                        // silence, so 0 gives -1 and 255 gives 0.9921875. 24-bit is built
                        // little-endian with the top byte cast through sbyte to carry the sign, so
                        // bytes 00 00 80 give -8388608 and then -1. Float samples are taken
                        // unchanged.
                        data[i] = format == 3 ? BitConverter.ToSingle(b, p)
                            : bits == 8 ? (b[p] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, p) / 32768f
                            : bits == 24 ? ((b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(b, p) / 2147483648f;
                    }
                    // The length passed is frames per channel, and false makes the clip hold all
                    // its samples rather than stream. Only the first data chunk is used, since the
                    // method returns here.
                    AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                // Chunks are padded to an even size.
                pos = at + size + (size & 1);
            }
            // Reached when the chunks run out with no data chunk; a fmt chunk that declared zero
            // channels is also reported as a missing fmt chunk.
            throw new InvalidDataException(path + (channels == 0 ? ": no fmt chunk" : ": no data chunk"));
        }

        /// <summary>
        /// When fewer than four bytes remain, the tag is empty and matches none of the ids it is
        /// compared with.
        /// </summary>
        static string Tag(byte[] b, int at) => at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";

        /// <summary>
        /// The file name is resolved against PastelScrapPlugin.AssetDir, and that combined path is
        /// the cache key.
        /// </summary>
        internal static Texture2D LoadTexPublic(string fileName) => LoadTex(Path.Combine(PastelScrapPlugin.AssetDir, fileName));

        // One texture per path, shared by every material and icon that names it.
        static Texture2D LoadTex(string path)
        {
            if (Textures.TryGetValue(path, out Texture2D cached)) return cached;
            // LoadImage replaces the 2x2 placeholder size with the image's own size.
            var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
            // A file that fails to decode throws before it is cached, so a later call reads it
            // again; a missing file throws from ReadAllBytes.
            if (!tex.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException(path + ": not an image");
            Textures[path] = tex;
            return tex;
        }

        // The value after "key": a number, or an array of three for JsonVec. A missing key or json
        // gives zero.
        internal static Vector3 JsonVec(string json, string key)
        {
            // Fewer than three numbers, as in "[1, 2]", give the zero vector rather than a partial
            // one.
            float[] n = JsonNumbers(json, key);
            return n.Length >= 3 ? new Vector3(n[0], n[1], n[2]) : Vector3.zero;
        }

        internal static float JsonFloat(string json, string key)
        {
            float[] n = JsonNumbers(json, key);
            return n.Length >= 1 ? n[0] : 0f;
        }

        static float[] JsonNumbers(string json, string key)
        {
            // A plain text search, not a json parser: the first quoted key anywhere wins, even one
            // inside a nested object or a string value.
            int at = string.IsNullOrEmpty(json) ? -1 : json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (at < 0) return new float[0];
            // IndexOf gives -1 when no colon follows, which the +1 turns into 0 for the check
            // below.
            at = json.IndexOf(':', at) + 1;
            if (at <= 0) return new float[0];
            while (at < json.Length && char.IsWhiteSpace(json[at])) at++;
            // An array ends at the first ']', any other value at the next comma or closing brace.
            // Example: in {"size": [1.5, 2, 3], "value": 40}, "size" takes "[1.5, 2, 3", which is
            // trimmed and split into 1.5, 2 and 3, while "value" takes "40".
            int end = at < json.Length && json[at] == '[' ? json.IndexOf(']', at) : json.IndexOfAny(new[] { ',', '}' }, at);
            if (end < 0) end = json.Length;
            var values = new List<float>();
            // Pieces that don't parse are skipped, so "[1, x, 3]" gives two numbers and JsonVec
            // then returns zero; a quoted number fails too. The invariant culture makes '.' the
            // decimal point on every system.
            foreach (string s in json.Substring(at, end - at).Trim('[', ']', ' ').Split(','))
                if (float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values.Add(f);
            return values.ToArray();
        }

        // Reads a .psm model: group name to its parts, each a GameObject with a MeshFilter and a
        // MeshRenderer. Parts before the first group are under "". Nothing is created until the
        // whole file has read without error.
        internal static Dictionary<string, List<GameObject>> LoadModel(string path)
        {
            // Each line's first word picks a record: g names the group for later parts, o starts a
            // part, m sets its material, v adds a vertex with an optional uv, and f adds a
            // triangle. Blank and # lines are skipped. The m, v and f records go to the last o
            // read.
            string[] lines = File.ReadAllLines(path);
            var parts = new List<Part>();
            string group = "";
            Part part = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (w[0])
                    {
                        // The group name is the rest of the line, so it may hold spaces, and it
                        // applies to every later o until the next g.
                        case "g": group = line.Substring(1).Trim(); break;
                        // The assignment inside Add makes the new part the current one for the m,
                        // v and f lines that follow.
                        case "o": parts.Add(part = new Part { Group = group, Name = line.Substring(1).Trim() }); break;
                        // The words are kept and parsed only when the GameObjects are built: 1-4
                        // are colour with alpha, 5 metallic, 6 smoothness, 7 transparent and 8
                        // double-sided (each on only for "1"), 9 emission, then the optional 10
                        // texture file, 11 normal map file and 12 normal scale. A second m line
                        // replaces the first.
                        case "m": Need(part, w, 10).Material = w; break;
                        case "v":
                            Need(part, w, 4).Vertices.Add(new Vector3(Num(w[1]), Num(w[2]), Num(w[3])));
                            // A vertex without uv gets (0, 0), so Uv keeps the same length as
                            // Vertices, which the Mesh needs.
                            part.Uv.Add(w.Length >= 6 ? new Vector2(Num(w[4]), Num(w[5])) : new Vector2(0f, 0f));
                            break;
                        case "f":
                            Need(part, w, 4);
                            for (int k = 1; k <= 3; k++)
                            {
                                // Indices are zero-based and count only the vertices of the
                                // current part read so far, so a face must come after its v lines.
                                // After three v lines, "f 0 1 2" is accepted and "f 1 2 3" is not.
                                // Words past the third index are ignored.
                                int v = int.Parse(w[k], CultureInfo.InvariantCulture);
                                if (v < 0 || v >= part.Vertices.Count) throw new FormatException("vertex " + v + " is not in part " + part.Name);
                                part.Triangles.Add(v);
                            }
                            break;
                        default: throw new FormatException("unknown record '" + w[0] + "'");
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // Parse errors get the path and the 1-based line number, so an error on the
                    // fifth line reads "path:5: message". Other exceptions pass through unchanged.
                    throw new FormatException(path + ":" + (i + 1) + ": " + e.Message);
                }
            }

            var model = new Dictionary<string, List<GameObject>>();
            foreach (Part p in parts)
            {
                var go = new GameObject(p.Name);
                // The file carries no normals, so they are computed from the triangles.
                var mesh = new Mesh { name = p.Name, vertices = p.Vertices.ToArray(), uv = p.Uv.ToArray(), triangles = p.Triangles.ToArray() };
                mesh.RecalculateNormals();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                // A part with no m line gets an opaque, single-sided white material with
                // smoothness 0.5, no metal, no texture or emission, and normal scale 1.
                string[] m = p.Material;
                go.AddComponent<MeshRenderer>().sharedMaterial = m == null
                    ? MakeMaterial(p.Name, Color.white, 0f, 0.5f, false, false, "", 0f, "", 1f)
                    : MakeMaterial(p.Name, new Color(Num(m[1]), Num(m[2]), Num(m[3]), Num(m[4])), Num(m[5]), Num(m[6]), m[7] == "1", m[8] == "1",
                        m.Length > 10 ? m[10] : "", Num(m[9]), m.Length > 11 ? m[11] : "", m.Length > 12 ? Num(m[12]) : 1f);
                // Parts join their group's list in file order; a group named twice in the file
                // gathers both runs of parts.
                if (!model.TryGetValue(p.Group, out var list)) model[p.Group] = list = new List<GameObject>();
                list.Add(go);
            }
            return model;
        }

        /// <summary>
        /// One part as read from the file, kept as plain lists so that no Unity object exists until
        /// reading succeeds.
        /// </summary>
        sealed class Part
        {
            public string Group, Name;
            public string[] Material;
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
        }

        /// <summary>
        /// The count includes the record word itself, so v with count 4 needs three values. A
        /// record before any o fails here.
        /// </summary>
        static Part Need(Part part, string[] w, int count)
        {
            if (part == null) throw new FormatException("'" + w[0] + "' before the first part");
            if (w.Length < count) throw new FormatException("'" + w[0] + "' needs " + (count - 1) + " values");
            return part;
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same on every system; bad text throws
        /// FormatException, which the read loop tags with the line.
        /// </summary>
        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // An opaque lit material of the pipeline. A transparent one is remembered as glass for
        // FixTransparency.
        internal static Material MakeMaterial(string name, Color color, float metallic, float smoothness, bool transparent, bool doubleSided,
            string texture, float emission, string normalMap, float normalScale)
        {
            var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_DoubleSidedEnable", doubleSided ? 1f : 0f);
            if (!string.IsNullOrEmpty(texture)) m.SetTexture("_BaseColorMap", LoadTexPublic(texture));
            // Emission scales the base colour, alpha included, so 0 turns it off and (1, 0.5, 0,
            // 1) at emission 2 gives (2, 1, 0, 2).
            m.SetColor("_EmissiveColor", color * emission);
            if (!string.IsNullOrEmpty(normalMap))
            {
                m.SetTexture("_NormalMap", LoadTexPublic(normalMap));
                m.SetFloat("_NormalScale", normalScale);
            }
            // The material stays opaque here; only FixTransparency makes glass transparent, by
            // replacing the material on the prefabs.
            if (transparent) Glass[m] = color;
            return m;
        }

        // The bounds of every mesh under root, inactive parts included, in root's local space, each
        // axis at least minSize.
        internal static Bounds LocalBounds(Transform root, float minSize)
        {
            // The any flag makes the first corner start the box, so the origin isn't enclosed
            // unless a mesh reaches it.
            bool any = false;
            var b = new Bounds();
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // Mesh bounds are in the mesh's own space, so all eight corners are carried into
                // root's space. The bits of c pick each axis's sign: c = 5 gives +x, -y, +z. Under
                // rotation the box can be larger than the mesh needs, but it always holds it.
                for (int c = 0; c < 8; c++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) b = new Bounds(p, Vector3.zero);
                    else b.Encapsulate(p);
                    any = true;
                }
            }
            // With no meshes the box stays at root's origin with zero size and becomes a cube of
            // side minSize. A flat mesh of height 0 with minSize 0.1 gets a y size of 0.1 and
            // keeps its centre.
            Vector3 s = b.size;
            b.size = new Vector3(Mathf.Max(s.x, minSize), Mathf.Max(s.y, minSize), Mathf.Max(s.z, minSize));
            return b;
        }

        // A Sprite over the whole PNG, or null after a warning when it cannot be read.
        internal static Sprite LoadIcon(string path)
        {
            try
            {
                // Shares the texture cache with materials, and the pivot is the sprite's centre.
                // Any failure, a missing file included, is caught below.
                Texture2D tex = LoadTex(path);
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                PastelScrapPlugin.Log.LogWarning("icon " + Path.GetFileName(path) + ": " + e.Message);
                return null;
            }
        }

        // With GlassTransparent on, every glass part of our items gets a copy of the first
        // transparent material (queue 3000 or above) on another item, tinted to the part's colour.
        internal static void FixTransparency(List<Item> all)
        {
            if (!PastelScrapPlugin.GlassTransparent.Value || Glass.Count == 0) return;
            Material donor = null;
            foreach (Item it in all)
            {
                // Our own prefabs and items without a prefab are skipped, so the donor comes from
                // another item; the first one found in list order wins.
                if (it == null || it.spawnPrefab == null || PastelScrapPlugin.Prefabs.Contains(it.spawnPrefab)) continue;
                foreach (Renderer r in it.spawnPrefab.GetComponentsInChildren<Renderer>(true))
                    if (r.sharedMaterial != null && r.sharedMaterial.renderQueue >= 3000) { donor = r.sharedMaterial; break; }
                if (donor != null) break;
            }
            if (donor == null) { PastelScrapPlugin.Log.LogWarning("no transparent material to copy, glass stays opaque"); return; }
            // One copy per original material, so renderers that shared a material keep sharing its
            // glass copy.
            var tinted = new Dictionary<Material, Material>();
            foreach (GameObject prefab in PastelScrapPlugin.Prefabs)
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial == null || !Glass.TryGetValue(r.sharedMaterial, out Color c)) continue;
                    if (!tinted.TryGetValue(r.sharedMaterial, out Material m))
                    {
                        // The copy keeps the donor's shader and settings; only its colour and name
                        // change.
                        m = new Material(donor) { name = r.sharedMaterial.name + " (glass)" };
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                        m.color = c;
                        tinted[r.sharedMaterial] = m;
                    }
                    // Only the first material slot is looked at. The prefab itself changes, so
                    // items spawned later get glass. The renderers then hold copies that aren't in
                    // Glass, so a second call swaps nothing.
                    r.sharedMaterial = m;
                }
        }
    }
}
