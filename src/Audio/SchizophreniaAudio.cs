/*
 * Plays one-shot clips on hidden, throwaway GameObjects and keeps track of them so they can be
 * cleaned up or faded out. Play creates and configures an AudioSource, adds it to activeSources
 * and starts it. Update must be called regularly to destroy sources that have finished, and it
 * leaves them alone while the listener is paused. FadeOutCategory selects live sources whose
 * object name matches the category label that Play wrote, and a coroutine then lowers their volume
 * to zero and destroys them. A category exists only in the object name.
 */
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;

namespace Schizophrenia
{
    internal static class SchizophreniaAudio
    {
        private const float DefaultFadeDurationSeconds = 0.75f;
        private const float MinimumDistanceMeters = 1f;
        /// <summary>
        /// Shared by Play, Update and the fade methods; it can hold destroyed sources, which
        /// Unity's null check detects and the loops remove.
        /// </summary>
        private static readonly List<AudioSource> activeSources = new();

        public static void Play2D(AudioClip clip, AudioMixerGroup? mixerGroup, float volume, float pitch, string category = "General")
        {
            // A spatial blend of 0 makes the sound fully 2D, so position and distance do not
            // affect loudness.
            Play(clip, Vector3.zero, mixerGroup, volume, pitch, 0f, 1.1f, category);
        }

        public static void PlayAtPoint(
            AudioClip clip,
            Vector3 position,
            AudioMixerGroup? mixerGroup,
            float volume,
            float pitch,
            float spatialBlend,
            float maximumDistanceMeters,
            string category = "General")
        {
            Play(clip, position, mixerGroup, volume, pitch, spatialBlend, maximumDistanceMeters, category);
        }

        private static void Play(
            AudioClip clip,
            Vector3 position,
            AudioMixerGroup? mixerGroup,
            float volume,
            float pitch,
            float spatialBlend,
            float maximumDistanceMeters,
            string category)
        {
            if (clip == null)
            {
                return;
            }

            // The category is stored only in the object name, which FadeOutCategory later compares
            // exactly; a null or empty category becomes General.
            string sourceCategory = string.IsNullOrEmpty(category) ? "General" : category;
            GameObject playbackObject = new($"Schizophrenia Audio Playback [{sourceCategory}]");
            playbackObject.hideFlags = HideFlags.HideInHierarchy;
            playbackObject.transform.position = position;

            AudioSource source = playbackObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // The source keeps playing while AudioListener.pause is set.
            source.ignoreListenerPause = true;
            source.clip = clip;
            source.outputAudioMixerGroup = mixerGroup;
            source.volume = Mathf.Clamp01(volume);
            // Pitch is kept within 0.1 to 3, so a requested 5 plays at 3.
            source.pitch = Mathf.Clamp(pitch, 0.1f, 3f);
            source.spatialBlend = Mathf.Clamp01(spatialBlend);
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = MinimumDistanceMeters;
            // Stays above the 1 m minimum distance so the linear rolloff range is never empty, so
            // 0 becomes 1.1.
            source.maxDistance = Mathf.Max(1.1f, maximumDistanceMeters);
            activeSources.Add(source);
            source.Play();
        }

        public static void Update()
        {
            // Iterates backwards so that RemoveAt and DestroySource, which both shrink the list,
            // skip no entries.
            for (int index = activeSources.Count - 1; index >= 0; index--)
            {
                AudioSource source = activeSources[index];
                if (source == null)
                {
                    activeSources.RemoveAt(index);
                }
                else if (!AudioListener.pause && !source.isPlaying)
                {
                    // A source that is not playing while the listener is unpaused has finished;
                    // paused sources are kept until audio resumes.
                    DestroySource(source);
                }
            }
        }

        /// <summary>Fades active audio from its current volume before destroying it.</summary>
        public static void FadeOutCurrent(float fadeDurationSeconds = DefaultFadeDurationSeconds)
        {
            FadeOutCategory(null, fadeDurationSeconds);
        }

        /// <summary>
        /// Fades out sounds in one category, or every Schizophrenia sound when category is null.
        /// </summary>
        public static void FadeOutCategory(string? category, float fadeDurationSeconds = DefaultFadeDurationSeconds)
        {
            List<FadeTarget> targets = new();
            for (int index = activeSources.Count - 1; index >= 0; index--)
            {
                AudioSource source = activeSources[index];
                if (source == null)
                {
                    activeSources.RemoveAt(index);
                    continue;
                }

                // A null category matches every source; otherwise the name must equal the exact
                // label, so Voices matches only "Schizophrenia Audio Playback [Voices]".
                if (category != null && !string.Equals(
                    source.gameObject.name,
                    $"Schizophrenia Audio Playback [{category}]",
                    System.StringComparison.Ordinal))
                {
                    continue;
                }

                // Sources that have finished are destroyed at once instead of being faded.
                if (!source.isPlaying)
                {
                    DestroySource(source);
                    continue;
                }

                // The fade scales from the current volume, not from the volume first requested.
                targets.Add(new FadeTarget
                {
                    Source = source,
                    StartVolume = source.volume
                });
            }

            if (targets.Count == 0)
            {
                return;
            }

            // The fade runs across frames through MelonLoader's coroutine runner.
            MelonCoroutines.Start(FadeOutTargets(targets, fadeDurationSeconds));
        }

        private static IEnumerator FadeOutTargets(List<FadeTarget> targets, float fadeDurationSeconds)
        {
            // A zero or negative duration skips the loop, so targets are destroyed straight away.
            float duration = Mathf.Max(0f, fadeDurationSeconds);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                // Unscaled time keeps the fade running when the time scale is 0. With a 0.75 s
                // fade, 0.25 s in, remaining is 2/3 and a volume of 0.9 becomes 0.6.
                elapsed += Time.unscaledDeltaTime;
                float remaining = 1f - Mathf.Clamp01(elapsed / duration);
                for (int index = 0; index < targets.Count; index++)
                {
                    AudioSource source = targets[index].Source;
                    // Sources destroyed elsewhere during the fade are skipped.
                    if (source != null)
                    {
                        source.volume = targets[index].StartVolume * remaining;
                    }
                }

                yield return null;
            }

            for (int index = 0; index < targets.Count; index++)
            {
                AudioSource source = targets[index].Source;
                if (source != null)
                {
                    DestroySource(source);
                }
            }
        }

        private static void DestroySource(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            // Removed from tracking before destruction so the list never holds this source.
            activeSources.Remove(source);
            GameObject playbackObject = source.gameObject;
            if (playbackObject != null)
            {
                source.Stop();
                Object.Destroy(playbackObject);
            }
        }

        /// <summary>
        /// Pairs a source with its volume at the moment the fade starts.
        /// </summary>
        private sealed class FadeTarget
        {
            public AudioSource Source = null!;
            public float StartVolume;
        }
    }
}
