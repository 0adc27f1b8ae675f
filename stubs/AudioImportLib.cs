// Stand-in for the AudioImportLib mod, which loads sound files into the game: it decodes .mp3
// files with NLayer and every other file as .wav with NAudio.Core into an AudioClip.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NLayer;
using UnityEngine;

namespace AudioImportLib
{
    public static class API
    {
        /// <summary>Decodes the file into a clip named after it; an unreadable file throws.</summary>
        public static AudioClip LoadAudioClip(string filePath, bool dontDestroyOnLoad = true)
        {
            float[] samples;
            int channels;
            int frequency;
            if (string.Equals(Path.GetExtension(filePath), ".mp3", StringComparison.OrdinalIgnoreCase))
            {
                using MpegFile mpeg = new MpegFile(filePath);
                channels = mpeg.Channels;
                frequency = mpeg.SampleRate;
                samples = ReadAll(mpeg.ReadSamples);
            }
            else
            {
                using WaveFileReader wave = new WaveFileReader(filePath);
                ISampleProvider provider = wave.ToSampleProvider();
                channels = provider.WaveFormat.Channels;
                frequency = provider.WaveFormat.SampleRate;
                samples = ReadAll(provider.Read);
            }

            if (samples.Length == 0)
            {
                throw new InvalidDataException($"No sound could be read from {filePath}.");
            }

            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), samples.Length / channels, channels, frequency, false);
            clip.SetData(samples, 0);
            if (dontDestroyOnLoad)
            {
                UnityEngine.Object.DontDestroyOnLoad(clip);
            }

            return clip;
        }

        private static float[] ReadAll(Func<float[], int, int, int> read)
        {
            List<float> samples = new List<float>();
            float[] buffer = new float[4096];
            int count;
            while ((count = read(buffer, 0, buffer.Length)) > 0)
            {
                samples.AddRange(new ArraySegment<float>(buffer, 0, count));
            }

            return samples.ToArray();
        }
    }
}
