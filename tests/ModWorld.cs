/*
 * Gives each test an empty world: earlier mods and objects are dropped, the menu and one class's
 * static fields are reset, the mod folder is deleted, and console output goes into a buffer. Tests
 * write files into the mod folder, call Init, press menu paths and run frames. They then read the
 * captured text through Sounds, Notifications and Timer, which parse the "[Audio]",
 * "[Notification] " and "[Timer]" lines. Mark gives the buffer length, so a read can start after a
 * chosen action. Files builds the .wav and .png bytes the tests write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Schizophrenia.Tests
{
    /// <summary>
    /// A fresh stand-in level with the mod's folder emptied; Init loads the mod as MelonLoader does.
    /// Console output (the speaker, popups and the mod's log) is captured.
    /// </summary>
    public sealed class ModWorld : IDisposable
    {
        /// <summary>
        /// A "Schizophrenia" folder beside the test assembly; AddFile writes under it and the
        /// constructor deletes it.
        /// </summary>
        public static readonly string ModFolder =
            Path.Combine(Path.GetDirectoryName(typeof(SchizophreniaMod).Assembly.Location)!, "Schizophrenia");

        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public ModWorld()
        {
            // Shutting down first runs any earlier mod's OnDeinitializeMelon and drops its
            // coroutines, so nothing from the last test runs during this one.
            MelonHost.Shutdown();
            foreach (UnityEngine.Object leftover in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
            {
                UnityEngine.Object.Destroy(leftover);
            }

            Page.Root.Elements.Clear();
            Type meter = typeof(SchizophreniaMod).Assembly.GetType("Schizophrenia.audioplaceratio")!;
            // Each static field that is neither readonly nor const gets a new instance of its type
            // from Activator.CreateInstance, so values that class kept during an earlier test do
            // not carry over.
            foreach (FieldInfo field in meter.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => !f.IsInitOnly && !f.IsLiteral))
            {
                field.SetValue(null, Activator.CreateInstance(field.FieldType));
            }

            if (Directory.Exists(ModFolder))
            {
                Directory.Delete(ModFolder, true);
            }

            StandInLevel.Load();
            // Output is captured only from here on; Dispose shuts the mods down before it restores
            // the console, so their last lines are captured too.
            Console.SetOut(output);
        }

        public SchizophreniaMod Mod { get; private set; } = null!;

        public string Output => output.ToString();

        public static Camera Head => Camera.main;

        public void AddFile(string folder, string fileName, byte[] data)
        {
            Directory.CreateDirectory(Path.Combine(ModFolder, folder));
            File.WriteAllBytes(Path.Combine(ModFolder, folder, fileName), data);
        }

        /// <summary>Creates the mod and calls OnInitializeMelon; by default lets the folder loading finish.</summary>
        public void Init(bool settle = true)
        {
            Mod = new SchizophreniaMod();
            Mod.OnInitializeMelon();
            if (settle)
            {
                Run(0.2f);
            }
        }

        /// <summary>
        /// Sounds, Notifications and Timer take this value as their starting offset into the
        /// captured text.
        /// </summary>
        public int Mark => output.GetStringBuilder().Length;

        /// <summary>Frame steps of the given length (1/60 s by default) for the given game time.</summary>
        public void Run(float seconds, float frame = 1f / 60f)
        {
            // The 1e-4 slack keeps float rounding from adding an extra frame: Run(1f) runs 60
            // frames and Run(4600f, 0.5f) runs 9200.
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += frame)
            {
                MelonHost.Step(frame);
            }
        }

        /// <summary>Runs frames and returns each sound the speaker played, with the game time of its frame.</summary>
        public List<(float Time, Sound Sound)> Record(float seconds, float frame = 1f / 60f)
        {
            List<(float, Sound)> heard = new List<(float, Sound)>();
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += frame)
            {
                int mark = Mark;
                MelonHost.Step(frame);
                // Time.time is read after the step, so each sound gets the time its frame advanced
                // to.
                heard.AddRange(Sounds(mark).Select(sound => (Time.time, sound)));
            }

            return heard;
        }

        public List<Sound> Sounds(int from = 0)
        {
            // The groups are the clip name, x, y, z, volume, pitch and mixer group; the numbers
            // parse with the invariant culture.
            return SoundLine.Matches(Output.Substring(from)).Select(m => new Sound(
                m.Groups[1].Value,
                new Vector3(Number(m, 2), Number(m, 3), Number(m, 4)),
                Number(m, 5),
                Number(m, 6),
                m.Groups[7].Value)).ToList();
        }

        public List<string> Notifications(int from = 0)
        {
            return Output.Substring(from).Split('\n').Where(l => l.StartsWith("[Notification] ")).ToList();
        }

        /// <summary>The timer's lines: the severity it counts down to and the seconds left.</summary>
        public List<(int Severity, int Seconds)> Timer(int from = 0)
        {
            // Minutes and seconds become seconds: "Severity 2 in 5:07." gives (2, 307).
            return TimerLine.Matches(Output.Substring(from)).Select(m => (
                int.Parse(m.Groups[1].Value),
                int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value))).ToList();
        }

        public static AudioClip GameClip(string name, float seconds, float amplitude = 0f)
        {
            // Mono at 8000 Hz, so the sample count is seconds × 8000; the default amplitude of 0
            // gives a silent clip.
            AudioClip clip = AudioClip.Create(name, (int)(seconds * 8000), 1, 8000, false);
            clip.SetData(Enumerable.Range(0, clip.samples).Select(i => amplitude * MathF.Sin(i * 0.35f)).ToArray(), 0);
            return clip;
        }

        /// <summary>The distance across the floor, heights left out.</summary>
        public static float Flat(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        public static Element Find(params string[] path)
        {
            Element current = Page.Root;
            foreach (string name in path)
            {
                // Rich-text tags are stripped before names are compared, and Last picks the latest
                // of equal names; no match throws, and a path step that is not a Page throws on
                // the cast.
                current = ((Page)current).Elements.Last(e => Regex.Replace(e.Name, "<[^>]*>", string.Empty) == name);
            }

            return current;
        }

        /// <summary>Presses the element at a path below the mod's page, as the menu does.</summary>
        public static void Press(params string[] path)
        {
            // Paths start below the mod's "Schizophrenia" page; a BoolElement flips and calls
            // back, and anything else is cast to FunctionElement, which throws if it is not one.
            Element element = Find(new[] { "Schizophrenia" }.Concat(path).ToArray());
            if (element is BoolElement toggle)
            {
                toggle.Press();
            }
            else
            {
                ((FunctionElement)element).Press();
            }
        }

        public static List<T> All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().ToList();

        public static List<GameObject> Named(string name) => All<GameObject>().Where(g => g.name == name).ToList();

        public static List<AudioSource> Playing() => All<AudioSource>().Where(s => s.isPlaying).ToList();

        private static readonly Regex SoundLine = new Regex(
            @"^\[Audio\] (.*) at \((\S+), (\S+), (\S+)\) volume (\S+) pitch (\S+) group (\S+)$", RegexOptions.Multiline);

        /// <summary>
        /// The optional prefix lets the lines printed after a timer adjustment match too; the
        /// severity is a single digit.
        /// </summary>
        private static readonly Regex TimerLine = new Regex(@"\[Timer\] (?:Developer adjustment applied; )?Severity (\d) in (\d+):(\d+)\.");

        private static float Number(Match match, int group) => float.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);

        public void Dispose()
        {
            MelonHost.Shutdown();
            Console.SetOut(console);
        }
    }

    public sealed record Sound(string Clip, Vector3 Position, float Volume, float Pitch, string Group);

    /// <summary>Test files written by the tests themselves.</summary>
    public static class Files
    {
        /// <summary>A mono 16-bit .wav of a sine tone.</summary>
        public static byte[] Wav(float seconds, float amplitude = 0.5f, int rate = 8000)
        {
            // For example, 0.5 s at 8000 Hz is 4000 frames, 8000 data bytes and a RIFF size of
            // 8036.
            int frames = (int)(seconds * rate);
            using MemoryStream stream = new MemoryStream();
            using BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + frames * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk: 16 bytes long, PCM format 1, one channel, the rate, rate × 2 bytes a
            // second, 2-byte frames and 16 bits.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(frames * 2);
            for (int frame = 0; frame < frames; frame++)
            {
                writer.Write((short)(amplitude * short.MaxValue * Math.Sin(frame * 2 * Math.PI * 440 / rate)));
            }

            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>An opaque grey RGBA .png.</summary>
        public static byte[] Png(int width, int height)
        {
            using MemoryStream pixels = new MemoryStream();
            // leaveOpen keeps the pixel stream usable; closing the zlib stream at the end of this
            // block writes its last bytes before ToArray reads them.
            using (ZLibStream zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                for (int row = 0; row < height; row++)
                {
                    // Each row starts with filter byte 0, followed by four bytes per pixel.
                    zlib.WriteByte(0);
                    for (int column = 0; column < width; column++)
                    {
                        zlib.Write(new byte[] { 128, 128, 128, 255 });
                    }
                }
            }

            using MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            // Bit depth 8 and colour type 6, which is RGBA; the compression, filter and interlace
            // bytes stay 0.
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>
        /// Writes one chunk: the data length as big-endian, the type and data, then the CRC-32 of
        /// the type and data.
        /// </summary>
        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte value in typeAndData)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    // (uint)-(int)(crc & 1) is all ones when the low bit is set and 0 otherwise,
                    // so the polynomial is XORed in only then; the final value is inverted before
                    // it is written.
                    crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
                }
            }

            byte[] field = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(field, data.Length);
            png.Write(field);
            png.Write(typeAndData);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(field, ~crc);
            png.Write(field);
        }
    }
}
