/*
 * Checks the Assets loader against files written into a temporary folder. WAV files are built byte
 * by byte for each sample format and their decoded samples are compared. Numbers are read from
 * JSON text by key. A text model format is loaded, with groups, objects, materials and errors that
 * name the line. Local bounds are measured over a small hierarchy. The World constructor argument
 * puts the class in the shared "world" collection, so these tests never run in parallel with the
 * others in it.
 */
using System;
using System.IO;
using System.Linq;
using Aldara.PastelScrap;
using UnityEngine;
using Xunit;

namespace PastelScrap.Tests
{
    [Collection("world")]
    public class AssetsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary folder;
        /// Write overwrites a file of the same name inside it.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("pastel").FullName;
        public AssetsTests(World w) { }

        string Write(string name, byte[] bytes) { string p = Path.Combine(_dir, name); File.WriteAllBytes(p, bytes); return p; }
        string Write(string name, string text) => Write(name, System.Text.Encoding.ASCII.GetBytes(text));

        /// <summary>
        /// The RIFF size counts "WAVE" (4), the fmt chunk header (8), fmtSize, the data chunk
        /// header (8) and the data. When fmtSize is over 16, the tag becomes the extensible 0xFFFE,
        /// followed by cbSize 22, the valid bits, a zero channel mask and the real format code. The
        /// 14 zero bytes finish the 16-byte subformat GUID. Block align is channels × bits / 8.
        /// </summary>
        static byte[] Wav(int format, int channels, int rate, int bits, byte[] data, int fmtSize = 16)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray()); w.Write(4 + 8 + fmtSize + 8 + data.Length); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(fmtSize);
            w.Write((short)(fmtSize > 16 ? 0xFFFE : format)); w.Write((short)channels); w.Write(rate);
            w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            if (fmtSize > 16) { w.Write((short)22); w.Write((short)bits); w.Write(0); w.Write((short)format); w.Write(new byte[14]); }
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
            return ms.ToArray();
        }

        [Fact]
        public void AWavGivesItsFramesChannelsRateAndSamples()
        {
            // Each case encodes -1, 0, 0.5 and 1 as two stereo frames. 8-bit data is unsigned
            // around 128, so 192 gives 64/128 = 0.5 and 255 gives 127/128. The other widths are
            // signed little-endian. Format 3 is float, sent with a 40-byte extensible fmt chunk.
            var cases = new (int format, int bits, byte[] data, int fmtSize)[]
            {
                (1, 8, new byte[] { 0, 128, 192, 255 }, 16),
                (1, 16, new byte[] { 0, 0x80, 0, 0, 0, 0x40, 0xFF, 0x7F }, 16),
                (1, 24, new byte[] { 0, 0, 0x80, 0, 0, 0, 0, 0, 0x40, 0xFF, 0xFF, 0x7F }, 16),
                (1, 32, BitConverter.GetBytes(int.MinValue).Concat(new byte[4]).Concat(BitConverter.GetBytes(0x40000000)).Concat(BitConverter.GetBytes(int.MaxValue)).ToArray(), 16),
                (3, 32, new[] { -1f, 0f, 0.5f, 1f }.SelectMany(BitConverter.GetBytes).ToArray(), 40),
            };
            foreach (var c in cases)
            {
                var clip = Assets.LoadWav(Write("s.wav", Wav(c.format, 2, 8000, c.bits, c.data, c.fmtSize)));
                // samples counts frames, not values. For the 16-bit case, 8 bytes / (2 channels ×
                // 2 bytes) = 2.
                Assert.Equal((2, 2, 8000), (clip.samples, clip.channels, clip.frequency));
                var s = new float[4];
                clip.GetData(s, 0);
                // Rounding to one decimal lets 127/128 or 0x7FFF/32768 count as 1.
                Assert.Equal(new[] { -1f, 0f, 0.5f, 1f }, s.Select(f => (float)Math.Round(f, 1)));
            }

            // The data must be rejected with InvalidDataException when the form type is not WAVE.
            // The same holds for format 2 at 4 bits. It also holds when the file is cut at 40
            // bytes: 12 + 24 + 4 leaves the "data" tag without its length.
            Assert.Throws<InvalidDataException>(() => Assets.LoadWav(Write("a.wav", "RIFF....AVI LIST")));
            Assert.Throws<InvalidDataException>(() => Assets.LoadWav(Write("b.wav", Wav(2, 1, 8000, 4, new byte[4]))));
            Assert.Throws<InvalidDataException>(() => Assets.LoadWav(Write("c.wav", Wav(1, 1, 8000, 16, new byte[4]).Take(40).ToArray())));
            Assert.Throws<FileNotFoundException>(() => Assets.LoadWav(Path.Combine(_dir, "none.wav")));
        }

        [Fact]
        public void JsonValuesAreReadByKey()
        {
            // "Snow01" comes before "Snow0", so a key must match whole and not as a prefix. A
            // space before the colon and an exponent are accepted. A missing key or empty text
            // gives zero.
            string json = "{\"Snow01\": [9, 9, 9], \"Snow0\" : [0.5, -1e-2, 3], \"pivotZ\": 0.25, \"lbHalf\":2}";
            Assert.Equal(new Vector3(0.5f, -0.01f, 3f), Assets.JsonVec(json, "Snow0"));
            Assert.Equal(0.25f, Assets.JsonFloat(json, "pivotZ"));
            Assert.Equal(2f, Assets.JsonFloat(json, "lbHalf"));
            Assert.Equal(Vector3.zero, Assets.JsonVec(json, "Snow2"));
            Assert.Equal(0f, Assets.JsonFloat("", "pivotZ"));
        }

        [Fact]
        public void AModelHasGroupsPartsAndMaterialsAndNamesItsBadLine()
        {
            string box = "v 0 0 0\nv 1 0 0\nv 0 2 0\nv 0 0 3\nf 0 1 2\nf 0 2 3\n";
            // In this format, o starts a part, g starts a group, m gives nine material numbers, v
            // adds a vertex and f adds a face of zero-based indices. Parts before any g line fall
            // in group "".
            var model = Assets.LoadModel(Write("m.psm", "# a model\no Body\nm 1 0 0 1 0.2 0.7 0 1 2\n" + box + "g Lid\no Top\nm 0 1 0 0.5 0 0 1 0 0\n" + box + "o Knob\n" + box));
            Assert.Equal(new[] { "", "Lid" }, model.Keys);
            Assert.Equal(new[] { "Top", "Knob" }, model["Lid"].Select(g => g.name));
            var body = model[""].Single();
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, body.GetComponent<MeshFilter>().sharedMesh.triangles);
            var m = body.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("HDRP/Lit", m.shader.name);
            Assert.Equal((0.2f, 0.7f, 1f), (m.GetFloat("_Metallic"), m.GetFloat("_Smoothness"), m.GetFloat("_DoubleSidedEnable")));
            Assert.Equal(new Color(2, 0, 0, 2).ToString(), m.GetColor("_EmissiveColor").ToString());
            // A transparent part is made opaque here; glass comes later.
            Assert.Equal(2000, model["Lid"][0].GetComponent<MeshRenderer>().sharedMaterial.renderQueue);

            var bad = Assert.Throws<FormatException>(() => Assets.LoadModel(Write("bad.psm", "o Body\n" + box + "f 0 1 9\n")));
            Assert.Contains("bad.psm:8:", bad.Message);
            // A vertex before any o line is rejected.
            Assert.Throws<FormatException>(() => Assets.LoadModel(Write("early.psm", "v 0 0 0\n")));
        }

        [Fact]
        public void BoundsCoverEveryMeshAndAreAtLeastMinSize()
        {
            var root = new GameObject("Root");
            root.SetActive(false);
            var part = Assets.LoadModel(Write("flat.psm", "o Plate\nv -1 0 -2\nv 1 0 2\nv 0 0 0\nf 0 1 2\n"))[""][0];
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = new Vector3(5, 0, 0);
            part.transform.localScale = new Vector3(2, 1, 1);
            // The plate spans x -1..1, y 0, z -2..2. Scaled 2 in x, it is 4 × 0 × 4, centred at
            // (5,0,0). Its flat y size is raised to the 0.5 minimum, and the part is counted
            // although root is inactive.
            var b = Assets.LocalBounds(root.transform, 0.5f);
            Assert.Equal(new Vector3(5, 0, 0), b.center);
            Assert.Equal(new Vector3(4, 0.5f, 4), b.size);
            UnityEngine.Object.Destroy(root);
        }
    }
}
