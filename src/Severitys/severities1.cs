/*
 * Plays random NPC voice clips at points around the player camera, and switches to Ford's big pain
 * clips once the last three minutes of the run begin. Start sets the pain-phase start time,
 * indexes clips and starts a coroutine tagged with a run version. Stop bumps the version so that
 * coroutine exits, then fades the category. Clips are found by scanning every loaded AudioClip and
 * AudioSource, filtering names by keyword and bucketing them into NPC groups. Each playback takes
 * its volume from audioplaceratio and registers the clip so the loudness meter skips it.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Schizophrenia.Severitys
{
    public class severities1
    {
        /// <summary>
        /// Playback distance in feet, converted with FeetToMeters to about 1.52–4.57 m.
        /// </summary>
        private const float MinimumAudioDistanceFeet = 5f;
        private const float MaximumAudioDistanceFeet = 15f;
        private const float FeetToMeters = 0.3048f;
        /// <summary>
        /// Gap between sounds before the pain phase; the pain-phase gap uses the next pair.
        /// </summary>
        private const float MinimumSoundDelaySeconds = 20f;
        private const float MaximumSoundDelaySeconds = 60f;
        private const float MinimumPainSoundDelaySeconds = 10f;
        private const float MaximumPainSoundDelaySeconds = 20f;

        /// <summary>The pain phase covers the final three minutes of the run.</summary>
        private const float PainPhaseDurationSeconds = 180f;

        /// <summary>Rechecks for clips only while a required clip group is missing.</summary>
        private const float MissingClipRescanIntervalSeconds = 30f;
        /// <summary>
        /// Pitch for pain-phase clips, lower than the 0.9–1.1 used for ordinary clips.
        /// </summary>
        private const float MinimumFordPainPitch = 0.65f;
        private const float MaximumFordPainPitch = 0.8f;
        private const string FordNpcGroup = "Ford";
        /// <summary>
        /// Matched case-insensitively anywhere in the clip name, not only at its start.
        /// </summary>
        private const string FordBigPainClipPrefix = "brett_pain_big";
        /// <summary>
        /// Both maps are keyed by the group name from GetNpcGroup; each list holds distinct clips.
        /// </summary>
        private readonly Dictionary<string, List<AudioClip>> npcVoiceClips = new Dictionary<string, List<AudioClip>>();
        private readonly Dictionary<string, List<AudioClip>> npcPainClips = new Dictionary<string, List<AudioClip>>();
        private bool running;
        private bool reportedMissingSources;
        private bool reportedMissingPainSounds;
        /// <summary>
        /// Incremented by every Start and Stop; a coroutine keeps running only while the version it
        /// was given still matches.
        /// </summary>
        private int runVersion;
        private float painPhaseStartTime;
        private float nextMissingClipScanTime;

        /// <summary>
        /// Matched as substrings of the lowercased "source|clip" text; "pain" and "grunt" appear
        /// here too, so pain clips also count as general NPC sounds.
        /// </summary>
        private static readonly string[] NpcSoundKeywords = new string[]
        {
            "npc", "voice", "dialog", "speech", "talk", "ford",
            "nullbody", "null_body", "null body",
            "saber", "bot", "agent", "human", "vocal", "vox",
            "grunt", "laugh", "breath", "pain"
        };

        /// <summary>
        /// Substring stems such as "damag" and "injur" also match longer forms like "damaged" or
        /// "injury".
        /// </summary>
        private static readonly string[] PainSoundKeywords = new string[]
        {
            "pain", "hurt", "damag", "injur", "scream", "screech", "grunt", "agony", "wince", "groan", "yell"
        };

        public void Start(float severityDurationSeconds)
        {
            // A second Start while running is ignored, including its duration argument.
            if (running)
            {
                return;
            }

            running = true;
            reportedMissingSources = false;
            reportedMissingPainSounds = false;
            int thisRunVersion = ++runVersion;
            // Example: a 600 s duration starts the pain phase 420 s from now, while any duration
            // of 180 s or less starts it immediately.
            painPhaseStartTime = Time.time + Mathf.Max(0f, severityDurationSeconds - PainPhaseDurationSeconds);

            // Indexing happens before the coroutine starts, so the first pick already has a pool.
            RefreshNpcVoiceClips();
            MelonLoader.MelonCoroutines.Start(RandomNpcSounds(thisRunVersion));
        }

        public void Stop()
        {
            if (!running)
            {
                return;
            }

            running = false;
            // The coroutine notices the changed version within its next one-second wait slice and
            // exits.
            runVersion++;
            SchizophreniaAudio.FadeOutCategory("Severity1NPC");
        }

        public void PlayRandomNpcSoundNow()
        {
            // Rescans only when the general pool is empty; works whether or not a run is active.
            if (npcVoiceClips.Count == 0)
            {
                RefreshNpcVoiceClips();
            }

            AudioClip selectedClip = SelectRandomNpcVoiceClip();
            if (selectedClip == null)
            {
                return;
            }

            PlayNpcClip(selectedClip, false);
        }

        /// <summary>
        /// Plays one of Ford's big pain clips, rescanning for clips first
        /// if none have been indexed yet.
        /// </summary>
        public void PlayFordBigPainNow()
        {
            if (!HasFinalPainClips())
            {
                RefreshNpcVoiceClips();
            }

            AudioClip selectedClip = SelectFinalPainClip();
            if (selectedClip == null)
            {
                return;
            }

            PlayNpcClip(selectedClip, true);
        }

        /// <summary>
        /// Shifts the start of the final pain phase by the given number of
        /// seconds; negative values bring it forward.
        /// </summary>
        public void AdjustSeverityDuration(float adjustmentSeconds)
        {
            // Has no effect while stopped, because Start recomputes the phase start from scratch.
            if (!running || adjustmentSeconds == 0f)
            {
                return;
            }

            painPhaseStartTime += adjustmentSeconds;
        }

        private IEnumerator RandomNpcSounds(int thisRunVersion)
        {
            while (IsCurrentRun(thisRunVersion))
            {
                bool painPhase = IsInPainPhase();
                float delay = painPhase
                    ? UnityEngine.Random.Range(MinimumPainSoundDelaySeconds, MaximumPainSoundDelaySeconds)
                    : UnityEngine.Random.Range(MinimumSoundDelaySeconds, MaximumSoundDelaySeconds);

                float remaining = delay;
                bool phaseChangedDuringWait = false;
                // Waits in slices of at most 1 s so that Stop and phase changes are seen promptly;
                // a 37.4 s delay becomes 37 one-second waits and one 0.4 s wait.
                while (remaining > 0f && IsCurrentRun(thisRunVersion))
                {
                    float waitDuration = Mathf.Min(1f, remaining);
                    yield return new WaitForSeconds(waitDuration);
                    remaining -= waitDuration;

                    if (painPhase != IsInPainPhase())
                    {
                        // Drop the stale delay and start over with the new phase's delay.
                        phaseChangedDuringWait = true;
                        break;
                    }
                }

                if (!IsCurrentRun(thisRunVersion))
                {
                    yield break;
                }

                if (phaseChangedDuringWait)
                {
                    continue;
                }

                // Rescans at most once per 30 s, and only when the general pool is empty or the
                // pain phase lacks Ford big pain clips.
                bool missingRequiredClips = Time.time >= nextMissingClipScanTime
                    && (npcVoiceClips.Count == 0 || (painPhase && !HasFinalPainClips()));
                if (missingRequiredClips)
                {
                    RefreshNpcVoiceClips();
                }

                AudioClip selectedClip = painPhase ? SelectFinalPainClip() : SelectRandomNpcVoiceClip();
                // With no clip, the loop draws a new delay and tries again instead of ending the
                // run.
                if (selectedClip == null)
                {
                    if (painPhase && !reportedMissingPainSounds)
                    {
                        reportedMissingPainSounds = true;
                    }

                    continue;
                }

                PlayNpcClip(selectedClip, painPhase);
            }
        }

        private void PlayNpcClip(AudioClip clip, bool painPhase)
        {
            // Camera.main supplies the listener position; without a camera nothing plays.
            Camera playerCamera = Camera.main;
            if (clip == null || playerCamera == null)
            {
                return;
            }

            Vector3 soundPosition = RandomPositionAround(playerCamera);
            // The volume is read from the meter's current level; registering the clip then keeps
            // its own sound out of later samples.
            float playbackVolume = audioplaceratio.GetPlaybackVolume();
            audioplaceratio.IgnoreMixWhileClipPlays(clip);
            SchizophreniaAudio.PlayAtPoint(
                clip,
                soundPosition,
                BoneLib.Audio.NPCVocals,
                playbackVolume,
                painPhase
                    ? UnityEngine.Random.Range(MinimumFordPainPitch, MaximumFordPainPitch)
                    : UnityEngine.Random.Range(0.9f, 1.1f),
                1f,
                9.144f,
                "Severity1NPC");
        }

        private bool IsCurrentRun(int thisRunVersion)
        {
            // Both checks are needed: running alone would let an old coroutine survive a quick
            // Stop then Start.
            return running && thisRunVersion == runVersion;
        }

        private bool IsInPainPhase()
        {
            return Time.time >= painPhaseStartTime;
        }

        /// <summary>
        /// Rebuilds both pools from scratch, so a scan that finds nothing leaves them empty.
        /// </summary>
        private void RefreshNpcVoiceClips()
        {
            npcVoiceClips.Clear();
            npcPainClips.Clear();

            Il2CppArrayBase<AudioClip> audioClips = Resources.FindObjectsOfTypeAll<AudioClip>();
            if (audioClips != null)
            {
                int clipCount = audioClips.Length;
                for (int i = 0; i < clipCount; i++)
                {
                    AudioClip clip = audioClips[i];
                    if (clip == null)
                    {
                        continue;
                    }

                    // Loose clips are judged and grouped by clip name alone, with an empty source
                    // name.
                    if (IsNpcSound(string.Empty, clip.name))
                    {
                        AddClipToNpcPool(npcVoiceClips, clip.name, clip);
                    }

                    if (IsNpcPainSound(string.Empty, clip.name))
                    {
                        AddClipToNpcPool(npcPainClips, clip.name, clip);
                    }
                }
            }

            Il2CppArrayBase<AudioSource> audioSources = Resources.FindObjectsOfTypeAll<AudioSource>();
            if (audioSources != null)
            {
                int sourceCount = audioSources.Length;
                for (int i = 0; i < sourceCount; i++)
                {
                    AudioSource audioSource = audioSources[i];
                    if (audioSource == null || audioSource.clip == null)
                    {
                        continue;
                    }

                    // Sources use their transform path plus the clip name, so the group can come
                    // from a parent GameObject; the same clip can therefore land in different
                    // groups by name and by source.
                    string sourceIdentity = GetAudioSourceIdentity(audioSource);
                    if (IsNpcSound(sourceIdentity, audioSource.clip.name))
                    {
                        string clipKey = $"{sourceIdentity}|{audioSource.clip.name}";
                        AddClipToNpcPool(npcVoiceClips, clipKey, audioSource.clip);
                    }

                    if (IsNpcPainSound(sourceIdentity, audioSource.clip.name))
                    {
                        string clipKey = $"{sourceIdentity}|{audioSource.clip.name}";
                        AddClipToNpcPool(npcPainClips, clipKey, audioSource.clip);
                    }
                }
            }

            // The rescan timer restarts on every refresh, including ones triggered by the manual
            // play methods.
            nextMissingClipScanTime = Time.time + MissingClipRescanIntervalSeconds;
            int voiceClipCount = CountClips(npcVoiceClips);
            if (voiceClipCount > 0)
            {
                LogNpcGroups("General", npcVoiceClips);
                LogNpcGroups("Pain", npcPainClips);
                // Missing-clip flags are cleared only once clips are found again; the pain flag
                // also needs Ford big pain clips.
                reportedMissingSources = false;
                if (HasFinalPainClips())
                {
                    reportedMissingPainSounds = false;
                }
            }
            else if (!reportedMissingSources)
            {
                reportedMissingSources = true;
            }
        }

        /// <summary>
        /// Creates the group's list on first use; Contains keeps a clip from being added twice to
        /// the same group.
        /// </summary>
        private void AddClipToNpcPool(
            Dictionary<string, List<AudioClip>> pools,
            string identity,
            AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            string group = GetNpcGroup(identity);
            if (!pools.TryGetValue(group, out List<AudioClip>? clips))
            {
                clips = new List<AudioClip>();
                pools.Add(group, clips);
            }

            if (!clips.Contains(clip))
            {
                clips.Add(clip);
            }
        }

        /// <summary>
        /// The first match wins, so order matters: "saberlake_bot" becomes "Saberlake Bot" rather
        /// than "Bot", and "brett" or "ford" is checked before "agent" and "bot". Anything
        /// unmatched goes to "Other NPC".
        /// </summary>
        private string GetNpcGroup(string identity)
        {
            string lowerIdentity = (identity ?? string.Empty).ToLowerInvariant();
            if (lowerIdentity.Contains("nullbody") || lowerIdentity.Contains("null_body") || lowerIdentity.Contains("null body"))
            {
                return "NullBody";
            }

            if (lowerIdentity.Contains("saberlake") || lowerIdentity.Contains("saber lake"))
            {
                return "Saberlake Bot";
            }

            if (lowerIdentity.Contains("ford") || lowerIdentity.Contains("brett"))
            {
                return FordNpcGroup;
            }

            if (lowerIdentity.Contains("crablet"))
            {
                return "Crablet";
            }

            if (lowerIdentity.Contains("peasant"))
            {
                return "Peasant";
            }

            if (lowerIdentity.Contains("turret"))
            {
                return "Turret";
            }

            if (lowerIdentity.Contains("agent"))
            {
                return "Agent";
            }

            if (lowerIdentity.Contains("bot"))
            {
                return "Bot";
            }

            if (lowerIdentity.Contains("human"))
            {
                return "Human";
            }

            return "Other NPC";
        }

        /// <summary>
        /// Walks up at most 8 transforms, starting at the source's own, and prepends each
        /// GameObject name so the outermost name comes first. Example: a source on "Voice" under
        /// "Ford" gives "Ford|Voice|Voice", because a component's name is its GameObject's name.
        /// </summary>
        private string GetAudioSourceIdentity(AudioSource audioSource)
        {
            if (audioSource == null)
            {
                return string.Empty;
            }

            string identity = audioSource.name ?? string.Empty;
            Transform? current = audioSource.transform;
            for (int depth = 0; current != null && depth < 8; current = current.parent, depth++)
            {
                if (current.gameObject != null)
                {
                    identity = $"{current.gameObject.name}|{identity}";
                }
            }

            return identity;
        }

        private bool IsNpcSound(string sourceName, string clipName)
        {
            string combined = NormalizeNames(sourceName, clipName);
            for (int i = 0; i < NpcSoundKeywords.Length; i++)
            {
                if (combined.Contains(NpcSoundKeywords[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Needs both an NPC keyword and a pain keyword; a name containing "pain" or "grunt"
        /// satisfies both on its own.
        /// </summary>
        private bool IsNpcPainSound(string sourceName, string clipName)
        {
            string combined = NormalizeNames(sourceName, clipName);
            if (!IsNpcSound(sourceName, clipName))
            {
                return false;
            }

            for (int i = 0; i < PainSoundKeywords.Length; i++)
            {
                if (combined.Contains(PainSoundKeywords[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private string NormalizeNames(string sourceName, string clipName)
        {
            // The '|' separator stops a keyword from being matched across the join of the two
            // names.
            return $"{sourceName ?? string.Empty}|{clipName ?? string.Empty}".ToLowerInvariant();
        }

        private AudioClip SelectRandomNpcVoiceClip()
        {
            return SelectRandomClipFromGroup(npcVoiceClips);
        }

        private bool HasFinalPainClips()
        {
            // Builds a fresh filtered list on each call; only clips in the Ford group count.
            return GetFordIntensePainClips().Count > 0;
        }

        private AudioClip SelectFinalPainClip()
        {
            List<AudioClip> preferredClips = GetFordIntensePainClips();
            if (preferredClips.Count == 0)
            {
                return null;
            }

            return preferredClips[UnityEngine.Random.Range(0, preferredClips.Count)];
        }

        /// <summary>
        /// Uses the pain pool's Ford group and keeps only clips whose names contain the big-pain
        /// prefix.
        /// </summary>
        private List<AudioClip> GetFordIntensePainClips()
        {
            List<AudioClip>? fordPainClips;
            var preferredClips = new List<AudioClip>();
            if (!npcPainClips.TryGetValue(FordNpcGroup, out fordPainClips))
            {
                return preferredClips;
            }

            for (int index = 0; index < fordPainClips.Count; index++)
            {
                AudioClip clip = fordPainClips[index];
                if (clip != null
                    && !string.IsNullOrEmpty(clip.name)
                    && clip.name.IndexOf(FordBigPainClipPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    preferredClips.Add(clip);
                }
            }

            return preferredClips;
        }

        /// <summary>
        /// Picks a group uniformly first and then a clip within it. With Ford at 10 clips and Bot
        /// at 2, each Bot clip has a 25% chance and each Ford clip 5%.
        /// </summary>
        private AudioClip SelectRandomClipFromGroup(Dictionary<string, List<AudioClip>> pools)
        {
            if (pools.Count == 0)
            {
                return null;
            }

            var groupNames = new List<string>(pools.Keys);
            string selectedGroup = groupNames[UnityEngine.Random.Range(0, groupNames.Count)];
            List<AudioClip> clips = pools[selectedGroup];
            if (clips.Count == 0)
            {
                return null;
            }

            return clips[UnityEngine.Random.Range(0, clips.Count)];
        }

        private int CountClips(Dictionary<string, List<AudioClip>> pools)
        {
            int total = 0;
            foreach (KeyValuePair<string, List<AudioClip>> pool in pools)
            {
                total += pool.Value.Count;
            }

            return total;
        }

        private void LogNpcGroups(string category, Dictionary<string, List<AudioClip>> pools)
        {
            // Group names are visited in case-insensitive sorted order; each group's list is
            // looked up and the result discarded.
            var names = new List<string>(pools.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Count; i++)
            {
                _ = pools[names[i]];
            }
        }

        private Vector3 RandomPositionAround(Camera playerCamera)
        {
            // Random horizontal angle plus a vertical component of ±0.12 before normalizing, so
            // the point sits exactly the chosen distance from the camera and only slightly above
            // or below it.
            float angleRadians = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float distanceMeters = UnityEngine.Random.Range(MinimumAudioDistanceFeet, MaximumAudioDistanceFeet) * FeetToMeters;
            Vector3 direction = new Vector3(
                Mathf.Cos(angleRadians),
                UnityEngine.Random.Range(-0.12f, 0.12f),
                Mathf.Sin(angleRadians)).normalized;

            return playerCamera.transform.position + direction * distanceMeters;
        }
    }
}
