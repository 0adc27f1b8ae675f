// Stand-in for the Unity engine, continued: audio clips, sources and the listener's mix (the
// speaker is a line on standard output), textures decoded with StbImageSharp, sprites, the
// rendering volume (UnityEngine.Rendering, .Universal) and UI text (UnityEngine.UI).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Linear = 1
    }

    public sealed class AudioClip : Object
    {
        internal float[] Data = Array.Empty<float>();

        private AudioClip()
        {
        }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Copies interleaved samples in, starting at the given frame.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, Data, start, Math.Min(data.Length, Data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        private double startTime;
        private bool playing;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>Seconds of the clip played so far.</summary>
        internal float PlayedSeconds => (float)(Time.Now - startTime) * pitch;

        /// <summary>
        /// This goes false once PlayedSeconds passes the clip's length, even when loop is set,
        /// unlike Unity, where a looping source keeps playing until it is stopped.
        /// </summary>
        public bool isPlaying => playing && clip != null && PlayedSeconds < clip.length;

        /// <summary>The speaker: one line per sound on standard output.</summary>
        public void Play()
        {
            startTime = Time.Now;
            playing = true;
            Console.WriteLine(FormattableString.Invariant(
                $"[Audio] {clip?.name} at {transform.position} volume {volume:0.00} pitch {pitch:0.00} group {outputAudioMixerGroup?.name ?? "none"}"));
        }

        public void Stop()
        {
            playing = false;
        }
    }

    public static class AudioListener
    {
        /// <summary>
        /// The value is only stored: isPlaying and GetOutputData ignore it, whereas in Unity
        /// setting it pauses every source that lacks ignoreListenerPause.
        /// </summary>
        public static bool pause { get; set; }

        /// <summary>Fills the buffer with the mix of the playing sources from their current play positions.</summary>
        public static void GetOutputData(Il2CppStructArray<float> samples, int channel)
        {
            // Each source adds its clip's samples times its volume, read at the clip's own rate.
            // Distance, spatialBlend and mixer groups play no part, unlike Unity's mix. A mono
            // clip feeds every channel.
            float[] output = samples.Items;
            Array.Clear(output, 0, output.Length);
            foreach (AudioSource source in Object.Live.OfType<AudioSource>())
            {
                if (!source.isPlaying)
                {
                    continue;
                }

                AudioClip clip = source.clip;
                int frame = (int)(source.PlayedSeconds * clip.frequency);
                int clipChannel = Math.Min(channel, clip.channels - 1);
                for (int index = 0; index < output.Length && frame + index < clip.samples; index++)
                {
                    output[index] += clip.Data[(frame + index) * clip.channels + clipChannel] * source.volume;
                }
            }
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG data and sizes the texture to it; false on data it cannot read.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            try
            {
                // Only the size is kept and the decoded pixels are dropped, whereas Unity fills
                // the texture with them.
                ImageResult image = ImageResult.FromMemory(data.Items, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                bounds = new Bounds { size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f) }
            };
        }
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public int sortingOrder { get; set; }
        public bool flipX { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup
    {
        public AudioMixerGroup(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class Volume : Component
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        /// <summary>
        /// This defaults to 0 here, whereas Unity's Volume starts with a weight of 1.
        /// </summary>
        public float weight { get; set; }
        public VolumeProfile profile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            T component = new T();
            foreach (VolumeParameter parameter in component.Parameters)
            {
                parameter.overrideState = overrides;
            }

            components.Add(component);
            return component;
        }
    }

    public abstract class VolumeComponent
    {
        internal abstract IEnumerable<VolumeParameter> Parameters { get; }
    }

    public class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public sealed class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> contrast { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> saturation { get; } = new VolumeParameter<float>();
        public VolumeParameter<Color> colorFilter { get; } = new VolumeParameter<Color> { value = Color.white };

        internal override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { contrast, saturation, colorFilter };
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
    }
}
