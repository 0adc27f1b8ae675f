/*
 * Estimates how loud the game's mixed audio is and turns that into a playback volume for injected
 * clips. Update must be called repeatedly: at most every 0.25 s of unscaled time it reads 1024
 * output samples from channel 0, computes their RMS and folds it into an exponentially smoothed
 * level. GetPlaybackVolume maps that level from decibels to a volume between 0.7 and 1.0, or
 * returns 0.85 before the first valid sample. IgnoreMixWhileClipPlays pauses sampling while a clip
 * is playing and for a short tail afterwards.
 */
using UnityEngine;

namespace Schizophrenia
{
    internal static class audioplaceratio
    {
        private const int SampleCount = 1024;
        private const float SampleIntervalSeconds = 0.25f;
        private const float SmoothingTimeSeconds = 0.8f;
        private const float QuietMixDecibels = -50f;
        private const float LoudMixDecibels = -20f;
        private const float QuietPlaybackVolume = 0.7f;
        private const float LoudPlaybackVolume = 1f;
        private const float ClipTailSeconds = 0.25f;
        private const float FallbackPlaybackVolume = 0.85f;

        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> outputSamples = new(SampleCount);
        /// <summary>
        /// Absolute unscaled times; sampling resumes only once the clock has passed both of these.
        /// </summary>
        private static float nextSampleTime;
        private static float ignoreSamplesUntil;
        private static float lastSampleTime;
        private static float smoothedRms;
        private static bool hasSample;
        /// <summary>
        /// Latched by the first exception from GetOutputData and never cleared, so the fallback
        /// volume applies from then on.
        /// </summary>
        private static bool meterUnavailable;

        public static void Update()
        {
            float now = Time.unscaledTime;
            if (meterUnavailable || now < nextSampleTime || now < ignoreSamplesUntil)
            {
                return;
            }

            nextSampleTime = now + SampleIntervalSeconds;

            try
            {
                AudioListener.GetOutputData(outputSamples, 0);

                double sum = 0.0;
                for (int sampleIndex = 0; sampleIndex < outputSamples.Length; sampleIndex++)
                {
                    float sample = outputSamples[sampleIndex];
                    sum += sample * sample;
                }

                // RMS of the buffer; a NaN or infinite result is dropped without updating the
                // smoothed level or the sample time.
                float rms = Mathf.Sqrt((float)(sum / outputSamples.Length));
                if (float.IsNaN(rms) || float.IsInfinity(rms))
                {
                    return;
                }

                if (!hasSample)
                {
                    smoothedRms = rms;
                    hasSample = true;
                }
                else
                {
                    // Time-based smoothing, so a longer gap weights the new sample more; 0.25 s
                    // gives 1 − e^(−0.3125) ≈ 0.27.
                    float elapsed = Mathf.Max(0f, now - lastSampleTime);
                    float blend = 1f - Mathf.Exp(-elapsed / SmoothingTimeSeconds);
                    smoothedRms = Mathf.Lerp(smoothedRms, rms, blend);
                }

                lastSampleTime = now;
            }
            catch (System.Exception)
            {
                meterUnavailable = true;
            }
        }

        public static float GetPlaybackVolume()
        {
            if (!hasSample || meterUnavailable)
            {
                return FallbackPlaybackVolume;
            }

            // The 1e-5 floor avoids log of zero (−100 dB, clamped to 0); for example, RMS 0.01 is
            // −40 dB, which gives (−40+50)/30 ≈ 0.33 and a volume of about 0.8.
            float normalized = Mathf.Clamp01(
                (20f * Mathf.Log10(Mathf.Max(smoothedRms, 0.00001f)) - QuietMixDecibels) / (LoudMixDecibels - QuietMixDecibels)
            );
            return Mathf.Lerp(QuietPlaybackVolume, LoudPlaybackVolume, normalized);
        }

        /// <summary>
        /// Keeps our own output from becoming the next meaningful loudness
        /// sample.
        /// </summary>
        public static void IgnoreMixWhileClipPlays(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            // Max keeps the later end time when clips overlap; the extra 0.25 s covers the clip's
            // tail.
            ignoreSamplesUntil = Mathf.Max(ignoreSamplesUntil, Time.unscaledTime + clip.length + ClipTailSeconds);
        }
    }
}
