/*
 * Drives a set of escalating in-game effects that are switched on and off as a unit. It can fade
 * in a global post-processing colour volume, play random clips from mod folders either around the
 * player or inside the head, and spawn a picture behind the player that vanishes with a sound once
 * it is stared at. It can also overwrite lore clipboard text and radial menu labels, keeping
 * snapshots so the originals can be put back. Start and Stop bracket everything, and the
 * per-effect setters can be called at any time. Update must be called every frame to drive look
 * detection and the periodic text refreshes. Long-running work runs as MelonLoader coroutines, and
 * each one is cancelled by bumping a version counter that it rechecks.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Schizophrenia.Severitys
{
    /// <summary>
    /// Start and Stop are idempotent through the running flag. Each setter stores its choice even
    /// while stopped, so the next Start honours it.
    /// </summary>
    public class severities2
    {
        /// <summary>
        /// Raised once for each newly loaded spatial or head clip; the bool is true for clips from
        /// the in-head folder.
        /// </summary>
        public event Action<AudioClip, bool> AudioClipLoaded;
        public event Action<AudioClip> EntityAudioClipLoaded;
        public event Action<AudioClip> MedicationAudioClipLoaded;
        /// <summary>
        /// Raised by LoadEntityImageOptions for each PNG, with the file name without extension
        /// first and the full path second.
        /// </summary>
        public event Action<string, string> EntityImageLoaded;

        // ── Severity 2 setup ──────────────────────────────────────────────
        const float TransitionDurationSeconds = 5f;
        /// <summary>
        /// Written into the ColorAdjustments overrides of the volume profile; they reach full
        /// strength only at volume weight 1, after the five-second fade.
        /// </summary>
        const float Severity2Contrast = 50f, Severity2Saturation = -25f;
        const string VolumeObjectName = "Schizophrenia Severity 2 Color Volume";

        // Audio timing
        const float MinimumSpatialAudioDelaySeconds = 10f;
        /// <summary>
        /// Seconds waited before each spatial clip, drawn uniformly between these bounds by
        /// Random.Range.
        /// </summary>
        const float MaximumSpatialAudioDelaySeconds = 30f;
        const float MinimumHeadAudioDelaySeconds = 10f;
        /// <summary>
        /// Seconds waited before each head clip. The head loop also waits out the clip's own
        /// playback time, so real gaps are longer.
        /// </summary>
        const float MaximumHeadAudioDelaySeconds = 20f;

        // Staring entity
        const float MinimumEntitySpawnDelaySeconds = 30f;
        /// <summary>
        /// Seconds between spawn attempts. An attempt is skipped while an entity is still showing.
        /// </summary>
        const float MaximumEntitySpawnDelaySeconds = 60f;
        /// <summary>
        /// Used only by PlaySpecificEntitySound: 30 ft × 0.3048 = 9.144 m straight ahead of the
        /// camera.
        /// </summary>
        const float EntityDistanceFeet = 30f;
        const float MinimumEntityDistanceFeet = 5f;
        /// <summary>
        /// Range for a spawned entity: 5 ft = 1.524 m up to 50 ft = 15.24 m from the camera.
        /// </summary>
        const float MaximumEntityDistanceFeet = 50f;
        /// <summary>
        /// Kept between the entity and any wall it would otherwise stand in, subtracted from the
        /// measured hit distance.
        /// </summary>
        const float EntityGeometryClearanceMeters = 1.5f; // 5 feet
        /// <summary>
        /// Number of random directions tried before a spawn gives up for this round.
        /// </summary>
        const int EntityPositionAttempts = 24;
        /// <summary>
        /// Unscaled seconds the player must hold the entity near the view centre before it is
        /// dismissed.
        /// </summary>
        const float EntityLookDurationSeconds = 0.25f;
        /// <summary>
        /// Half-widths in viewport units, so the entity's pivot must sit between 0.42 and 0.58 on
        /// each axis.
        /// </summary>
        const float EntityCenterHorizontalTolerance = 0.08f;
        const float EntityCenterVerticalTolerance = 0.08f;

        // Clipboard
        const float ClipboardRefreshIntervalSeconds = 1f;
        /// <summary>
        /// Clipboard text is re-applied every second, and the scene is searched for clipboards
        /// every five seconds, both on scaled Time.time.
        /// </summary>
        const float ClipboardObjectScanIntervalSeconds = 5f;
        const string ClipboardMessage = "NO ESCAPE";

        // Medication radial menu
        const float RadialMenuRefreshIntervalSeconds = 0.5f;
        /// <summary>
        /// Radial labels are re-applied every half second and searched for every five seconds, on
        /// unscaled time so they keep working while time is paused.
        /// </summary>
        const float RadialMenuObjectScanIntervalSeconds = 5f;
        /// <summary>
        /// Matched as a case-insensitive substring of any GameObject name.
        /// </summary>
        const string RadialMenuCanvasName = "CANVAS_RADIALUI";
        const string Severity2RadialMenuLabel = "Error.";

        // Distance / audio filenames
        const float RoseScreamingMinimumFeet = 20f, RoseScreamingMaximumFeet = 50f;
        /// <summary>
        /// Distance bands in feet, chosen by clip name: 20–50 ft is 6.096–15.24 m, and 1–3 ft is
        /// 0.3048–0.9144 m.
        /// </summary>
        const float GirlLaughingMinimumFeet = 1f, GirlLaughingMaximumFeet = 3f;
        const float MinimumSpatialAudioDistanceFeet = 5f;
        /// <summary>
        /// Band for every other spatial clip: 1.524–4.572 m.
        /// </summary>
        const float MaximumSpatialAudioDistanceFeet = 15f;
        const float FeetToMeters = 0.3048f;
        /// <summary>
        /// Matched as case-insensitive substrings of a clip's name, which LoadAudioFolder sets to
        /// the file name without extension.
        /// </summary>
        const string RoseScreamingClipName = "rosescreaming";
        const string GirlLaughingClipName = "girllaugh";

        // Folders
        const string SpatialAudioFolderName = "Audio";
        /// <summary>
        /// Subfolders of ModAssetPaths.Root. Each one is created if it is missing, so an empty
        /// folder just yields no clips.
        /// </summary>
        const string HeadAudioFolderName = "Audio1";
        const string EntityAudioFolderName = "Audio2";
        const string MedicationAudioFolderName = "Audio4";
        const string EntityImageFolderName = "entities";

        /// <summary>
        /// Created lazily by EnsureVolume and kept across scene loads. Switching visuals off only
        /// fades its weight to zero.
        /// </summary>
        Volume severity2Volume;
        /// <summary>
        /// The loops hold these list instances directly, so clips appended by a later load are
        /// picked up without restarting the loops.
        /// </summary>
        readonly List<AudioClip> spatialAudioClips = new List<AudioClip>();
        readonly List<AudioClip> headAudioClips = new List<AudioClip>();
        readonly List<AudioClip> entityAudioClips = new List<AudioClip>();
        readonly List<AudioClip> medicationAudioClips = new List<AudioClip>();
        readonly List<string> entityImagePaths = new List<string>();
        /// <summary>
        /// Paths already turned into clips, compared case-insensitively, so repeated loads add only
        /// new files. A failed file is not recorded and is retried.
        /// </summary>
        readonly HashSet<string> loadedAudioFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the text each clipboard had before it was first overwritten. A key is never
        /// re-snapshotted until RestoreClipboardText clears the map, so re-applying cannot capture
        /// the replacement text as the original.
        /// </summary>
        readonly Dictionary<LoreClipboard, ClipboardTextSnapshot> clipboardTextSnapshots = new Dictionary<LoreClipboard, ClipboardTextSnapshot>();
        /// <summary>
        /// Filled by RefreshClipboardCache and walked on every clipboard refresh, so the costly
        /// scene search runs only once per scan interval.
        /// </summary>
        readonly List<LoreClipboard> cachedClipboards = new List<LoreClipboard>();
        /// <summary>
        /// Originals of radial labels, kept separately for TextMeshPro and legacy UI Text. The
        /// Severity 3 word shares these, so a restore goes back to the text seen before either
        /// severity wrote.
        /// </summary>
        readonly Dictionary<TMP_Text, RadialTextSnapshot> radialTmpTextSnapshots = new Dictionary<TMP_Text, RadialTextSnapshot>();
        readonly Dictionary<Text, RadialTextSnapshot> radialUiTextSnapshots = new Dictionary<Text, RadialTextSnapshot>();
        readonly List<TMP_Text> cachedRadialTmpLabels = new List<TMP_Text>();
        readonly List<Text> cachedRadialUiLabels = new List<Text>();

        /// <summary>
        /// Gates every automatic effect. Coroutines also check it after each wait so they stop soon
        /// after Stop.
        /// </summary>
        bool running;
        /// <summary>
        /// Prevents a second load coroutine; cleared only when LoadSeverity2Audio reaches its end.
        /// </summary>
        bool audioLoading;
        /// <summary>
        /// Each coroutine keeps the value it got when started and quits once the field moves on.
        /// Bumping the field cancels the old coroutine without holding a handle to it.
        /// </summary>
        int transitionVersion;
        int spatialAudioLoopVersion;
        int headAudioLoopVersion;
        int entityImageLoopVersion;
        float nextClipboardRefreshTime;
        float nextClipboardObjectScanTime;
        float nextRadialMenuRefreshTime;
        float nextRadialMenuObjectScanTime;
        /// <summary>
        /// Unscaled seconds of unbroken centred, unobstructed viewing of the current entity; reset
        /// to 0 by any frame that breaks the look.
        /// </summary>
        float entityCenterLookDuration;
        /// <summary>
        /// At most one entity exists. Its texture and sprite are created per spawn and owned here,
        /// so they are destroyed together with the object.
        /// </summary>
        GameObject activeEntityObject;
        Texture2D activeEntityTexture;
        Sprite activeEntitySprite;
        /// <summary>
        /// Per-effect switches default to on and survive Stop and Start.
        /// </summary>
        bool visualsEnabled = true;
        bool radialMenuErrorEnabled = true;
        bool clipboardMessageEnabled = true;
        bool spatialAudioEnabled = true;
        bool headAudioEnabled = true;
        bool entityImagesEnabled = true;
        bool entityAudioEnabled = true;
        /// <summary>
        /// Index of the last clip or image chosen by each picker, so the next pick can avoid an
        /// immediate repeat; -1 matches no index.
        /// </summary>
        int previousSpatialAudioClipIndex = -1;
        int previousHeadAudioClipIndex = -1;
        int previousEntityImageIndex = -1;
        int previousMedicationAudioIndex = -1;
        bool loggedMissingEntityAudio;
        bool loggedMissingMedicationAudio;
        bool loggedClipboardReplacement;
        bool loggedRadialMenuMessage;

        /// <summary>
        /// Original clipboard strings and body colour. HasBodyColor is false when the clipboard had
        /// no body text component at snapshot time, and the colour is then taken on the first later
        /// pass that finds one.
        /// </summary>
        private sealed class ClipboardTextSnapshot
        {
            public string Title;
            public string Body;
            public Color BodyColor;
            public bool HasBodyColor;
        }

        /// <summary>
        /// Original text and colour of one radial menu label.
        /// </summary>
        private sealed class RadialTextSnapshot
        {
            public string Text;
            public Color Color;
        }
        /// <summary>
        /// Order matters. Audio loops start here only if clips were loaded by an earlier run; on
        /// the first run the lists are empty, and LoadSeverity2Audio starts the loops itself once
        /// it finds clips. Zeroed timestamps force an immediate scene search for labels and
        /// clipboards.
        /// </summary>
        public void Start()
        {
            if (running)
                return;

            running = true;
            nextRadialMenuRefreshTime = 0f;
            nextRadialMenuObjectScanTime = 0f;

            if (radialMenuErrorEnabled)
                UpdateRadialMenuErrorDisplay();

            if (visualsEnabled)
                BeginVisuals();

            if (clipboardMessageEnabled)
            {
                nextClipboardObjectScanTime = 0f;
                ApplyClipboardMessage();
                // The next periodic re-apply happens one second later, since one was just done.
                nextClipboardRefreshTime = Time.time + ClipboardRefreshIntervalSeconds;
            }

            StartAudioLoops();
            if (entityImagesEnabled)
                StartEntityImageLoop();
            LoadAudioFiles();
        }

        /// <summary>
        /// Bumping the three loop versions makes each coroutine exit at its next check, which may
        /// come only after its current wait ends. Any load still in progress is allowed to finish,
        /// but it will not start loops while stopped. Medication sounds use their own category and
        /// are not faded here.
        /// </summary>
        public void Stop()
        {
            if (!running)
                return;

            running = false;
            spatialAudioLoopVersion++;
            headAudioLoopVersion++;
            entityImageLoopVersion++;
            RestoreRadialMenuText();
            DestroyActiveEntityImage(false);
            RestoreClipboardText();
            SchizophreniaAudio.FadeOutCategory("Severity2Spatial");
            SchizophreniaAudio.FadeOutCategory("Severity2Head");
            SchizophreniaAudio.FadeOutCategory("Severity2Entity");
            EndVisuals();
        }

        /// <summary>
        /// While running, switching takes effect at once through a new fade that supersedes any
        /// fade in progress.
        /// </summary>
        public void SetVisualsEnabled(bool enabled)
        {
            visualsEnabled = enabled;

            // While stopped, keep the choice for the next start.
            if (!running)
                return;

            if (enabled)
                BeginVisuals();
            else
                EndVisuals();
        }

        /// <summary>
        /// Re-enabling resets the refresh timer so Update keeps re-applying the label from the next
        /// frame on.
        /// </summary>
        public void SetRadialMenuErrorEnabled(bool enabled)
        {
            radialMenuErrorEnabled = enabled;

            if (!running)
                return;

            if (enabled)
            {
                nextRadialMenuRefreshTime = 0f;
                UpdateRadialMenuErrorDisplay();
            }
            else
            {
                RestoreRadialMenuText();
            }
        }

        /// <summary>
        /// Enabling forces a fresh clipboard search, applies now, then schedules the next refresh
        /// one interval later.
        /// </summary>
        public void SetClipboardMessageEnabled(bool enabled)
        {
            clipboardMessageEnabled = enabled;

            if (!running)
                return;

            if (enabled)
            {
                nextClipboardObjectScanTime = 0f;
                ApplyClipboardMessage();
                nextClipboardRefreshTime = Time.time + ClipboardRefreshIntervalSeconds;
            }
            else
            {
                RestoreClipboardText();
            }
        }

        /// <summary>
        /// The version is bumped on every call, so enabling while a loop is already running
        /// replaces that loop instead of adding a second one. Disabling fades out sounds already
        /// playing even when stopped.
        /// </summary>
        public void SetSpatialAudioEnabled(bool enabled)
        {
            spatialAudioEnabled = enabled;
            spatialAudioLoopVersion++;
            if (enabled && running)
                StartSpatialAudioLoop();
            else if (!enabled)
                SchizophreniaAudio.FadeOutCategory("Severity2Spatial");
        }

        public void SetHeadAudioEnabled(bool enabled)
        {
            headAudioEnabled = enabled;
            headAudioLoopVersion++;
            if (enabled && running)
                StartHeadAudioLoop();
            else if (!enabled)
                SchizophreniaAudio.FadeOutCategory("Severity2Head");
        }

        /// <summary>
        /// Disabling removes any visible entity silently and fades entity sounds. Enabling while
        /// running starts a fresh spawn loop.
        /// </summary>
        public void SetEntityImagesEnabled(bool enabled)
        {
            entityImagesEnabled = enabled;
            entityImageLoopVersion++;

            if (enabled && running)
            {
                StartEntityImageLoop();
            }
            else if (!enabled)
            {
                DestroyActiveEntityImage(false);
                SchizophreniaAudio.FadeOutCategory("Severity2Entity");
            }
        }

        /// <summary>
        /// Checked only when an entity is dismissed by looking at it; the developer entity-sound
        /// methods do not read it.
        /// </summary>
        public void SetEntityAudioEnabled(bool enabled)
        {
            entityAudioEnabled = enabled;
            if (!enabled)
                SchizophreniaAudio.FadeOutCategory("Severity2Entity");
        }

        private void BeginVisuals()
        {
            if (!EnsureVolume())
                return;

            // Taking a new version makes any running fade stop on its next frame; the new fade
            // starts from whatever weight that fade reached.
            int thisTransition = ++transitionVersion;
            MelonCoroutines.Start(FadeVolumeWeight(1f, thisTransition));
        }

        /// <summary>
        /// Does nothing if the volume was never created, since there is nothing to fade.
        /// </summary>
        private void EndVisuals()
        {
            if (severity2Volume == null)
                return;

            int thisTransition = ++transitionVersion;
            MelonCoroutines.Start(FadeVolumeWeight(0f, thisTransition));
        }

        /// <summary>
        /// The volume is rebuilt if the field is null, the object was destroyed, or it has no
        /// profile; every path returns true. It is global, at a very high priority so it wins over
        /// scene volumes, and starts at weight 0 so the first fade begins from no effect.
        /// </summary>
        private bool EnsureVolume()
        {
            if (severity2Volume != null && severity2Volume.profile != null)
                return true;

            var volumeObject = new GameObject(VolumeObjectName);
            // Keeps the volume alive across scene loads, so one object serves every level.
            UnityEngine.Object.DontDestroyOnLoad(volumeObject);
            severity2Volume = volumeObject.AddComponent<Volume>();
            severity2Volume.isGlobal = true;
            severity2Volume.priority = 9999f;
            severity2Volume.weight = 0f;

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "Schizophrenia Severity 2 Color Volume Profile";
            severity2Volume.profile = profile;

            var colorAdjustments = profile.Add<ColorAdjustments>(true);
            colorAdjustments.contrast.overrideState = true;
            colorAdjustments.contrast.value = Severity2Contrast;
            colorAdjustments.saturation.overrideState = true;
            colorAdjustments.saturation.value = Severity2Saturation;

            return true;
        }

        /// <summary>
        /// Moves the weight linearly from its current value to the target over five unscaled
        /// seconds. For example, fading from 0.4 to 0, the weight is 0.2 after 2.5 s. The final
        /// snap to the target runs only if no newer transition has taken over.
        /// </summary>
        private IEnumerator FadeVolumeWeight(float targetWeight, int thisTransition)
        {
            float startWeight = severity2Volume.weight;
            float elapsed = 0f;

            while (elapsed < TransitionDurationSeconds && thisTransition == transitionVersion)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / TransitionDurationSeconds);
                severity2Volume.weight = Mathf.Lerp(startWeight, targetWeight, progress);
                yield return null;
            }

            if (thisTransition == transitionVersion && severity2Volume != null)
                severity2Volume.weight = targetWeight;
        }

        /// <summary>
        /// Starts the folder load once at a time. Clips already loaded are skipped, so calling
        /// again only picks up newly added files.
        /// </summary>
        public void LoadAudioFiles()
        {
            if (audioLoading)
                return;

            audioLoading = true;
            MelonCoroutines.Start(LoadSeverity2Audio());
        }

        /// <summary>
        /// Plays the clip now as a manual play, around the player or in the head, with the default
        /// Severity2 categories.
        /// </summary>
        public void PlaySpecificSound(AudioClip clip, bool playInsideHead)
        {
            PlayAudioClip(clip, playInsideHead, true);
        }

        public void PlayRandomSpatialSoundNow()
        {
            if (spatialAudioClips.Count == 0)
                return;

            // The integer Random.Range excludes its upper bound, so any index from 0 to Count-1
            // can be chosen. There is no repeat avoidance here.
            PlayAudioClip(spatialAudioClips[UnityEngine.Random.Range(0, spatialAudioClips.Count)], false, true);
        }

        public void PlayRandomHeadSoundNow()
        {
            if (headAudioClips.Count == 0)
                return;

            PlayAudioClip(headAudioClips[UnityEngine.Random.Range(0, headAudioClips.Count)], true, true);
        }

        /// <summary>
        /// Goes through PlaySpecificEntitySound, so the clip plays 30 ft in front of the camera
        /// rather than at an entity.
        /// </summary>
        public void PlayRandomEntitySoundNow()
        {
            if (entityAudioClips.Count == 0)
                return;

            PlaySpecificEntitySound(entityAudioClips[UnityEngine.Random.Range(0, entityAudioClips.Count)]);
        }

        public void ApplyClipboardMessageNow()
        {
            if (!running)
                return;

            ApplyClipboardMessage();
        }

        /// <summary>
        /// Plays in the Severity2Entity category whether or not entity audio is enabled or the
        /// effects are running; with no main camera it plays nothing.
        /// </summary>
        public void PlaySpecificEntitySound(AudioClip clip)
        {
            Camera playerCamera = Camera.main;
            if (playerCamera == null)
                return;

            Vector3 position = playerCamera.transform.position
                + playerCamera.transform.forward * (EntityDistanceFeet * FeetToMeters);
            PlayEntityAudioAt(clip, position, true);
        }

        /// <summary>
        /// Not gated by running. If no medication clips exist yet, the folder is loaded
        /// synchronously first. The pick steps past a repeat: with three clips and the last index
        /// 2, a roll of 2 becomes (2+1)%3 = 0.
        /// </summary>
        public void PlayMedicationSound()
        {
            if (medicationAudioClips.Count == 0)
            {
                string medicationDirectory = Path.Combine(ModAssetPaths.Root, MedicationAudioFolderName);
                LoadAudioFolder(medicationDirectory, true, false, true);
            }

            if (medicationAudioClips.Count == 0)
            {
                if (!loggedMissingMedicationAudio)
                {
                    loggedMissingMedicationAudio = true;
                }
                return;
            }

            int soundIndex = UnityEngine.Random.Range(0, medicationAudioClips.Count);
            if (medicationAudioClips.Count > 1 && soundIndex == previousMedicationAudioIndex)
                soundIndex = (soundIndex + 1) % medicationAudioClips.Count;

            previousMedicationAudioIndex = soundIndex;
            var clip = medicationAudioClips[soundIndex];
            PlayMedicationSound(clip, false);
        }

        public void PlaySpecificMedicationSound(AudioClip clip)
        {
            PlayMedicationSound(clip, true);
        }

        /// <summary>
        /// Plays in the head under the "Medication" category, which Stop and the setters do not
        /// fade.
        /// </summary>
        private void PlayMedicationSound(AudioClip clip, bool developerInitiated)
        {
            if (clip == null)
                return;

            PlayAudioClip(clip, true, developerInitiated, "Medication");
        }

        /// <summary>
        /// Works whether or not the effects are running. Update checks looks before its running
        /// check, so this entity can still be dismissed while stopped. Loading audio here lets the
        /// dismissal sound have clips.
        /// </summary>
        public void SpawnEntityImageForDeveloper()
        {
            if (activeEntityObject != null)
                return;

            RefreshEntityImagePaths();
            if (entityImagePaths.Count == 0)
                return;

            Camera playerCamera = Camera.main;
            if (playerCamera == null)
                return;

            if (entityAudioClips.Count == 0 && !audioLoading)
                LoadAudioFiles();

            SpawnRandomEntityImage(playerCamera);
        }

        /// <summary>
        /// Removes the entity without playing the dismissal sound.
        /// </summary>
        public void DismissEntityForMedication()
        {
            if (activeEntityObject == null)
                return;

            DestroyActiveEntityImage(false);
        }

        /// <summary>
        /// Re-reads the folder, then reports each PNG through EntityImageLoaded in case-insensitive
        /// sorted order.
        /// </summary>
        public void LoadEntityImageOptions()
        {
            RefreshEntityImagePaths();
            for (int i = 0; i < entityImagePaths.Count; i++)
            {
                string path = entityImagePaths[i];
                EntityImageLoaded?.Invoke(Path.GetFileNameWithoutExtension(path), path);
            }
        }

        /// <summary>
        /// Only a path found in the current folder listing, compared case-insensitively, is used;
        /// anything else is ignored. Refused while another entity is visible.
        /// </summary>
        public void SpawnSpecificEntityImageForDeveloper(string imagePath)
        {
            if (activeEntityObject != null)
                return;

            RefreshEntityImagePaths();
            string selectedPath = null;
            for (int i = 0; i < entityImagePaths.Count; i++)
            {
                if (string.Equals(entityImagePaths[i], imagePath, StringComparison.OrdinalIgnoreCase))
                {
                    selectedPath = entityImagePaths[i];
                    break;
                }
            }

            if (selectedPath == null)
                return;

            Camera playerCamera = Camera.main;
            if (playerCamera == null)
                return;

            if (entityAudioClips.Count == 0 && !audioLoading)
                LoadAudioFiles();

            SpawnEntityImage(playerCamera, selectedPath);
        }

        // ── Clipboard message ─────────────────────────────────────────────
        private void RefreshClipboardCache()
        {
            cachedClipboards.Clear();

            try
            {
                var clipboards = Resources.FindObjectsOfTypeAll<LoreClipboard>();
                if (clipboards == null)
                    return;

                for (int i = 0; i < clipboards.Length; i++)
                {
                    LoreClipboard clipboard = clipboards[i];
                    if (clipboard == null || !clipboard.gameObject.scene.IsValid())
                        continue;

                    cachedClipboards.Add(clipboard);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each clipboard is snapshotted before its first change, and fields are written only when
        /// they differ from the target. The body ends up as the fixed message in red, with the
        /// title blanked. A failure aborts the rest of this pass, and the next timed refresh tries
        /// again.
        /// </summary>
        private void ApplyClipboardMessage()
        {
            try
            {
                if (Time.time >= nextClipboardObjectScanTime)
                {
                    RefreshClipboardCache();
                    nextClipboardObjectScanTime = Time.time + ClipboardObjectScanIntervalSeconds;
                }

                int modifiedCount = 0;

                for (int i = 0; i < cachedClipboards.Count; i++)
                {
                    LoreClipboard clipboard = cachedClipboards[i];
                    if (clipboard == null || !clipboard.gameObject.scene.IsValid())
                        continue;

                    if (!clipboardTextSnapshots.ContainsKey(clipboard))
                    {
                        // Null title or body strings are stored as empty, so restoring never
                        // writes null back.
                        clipboardTextSnapshots.Add(clipboard, new ClipboardTextSnapshot
                        {
                            Title = clipboard.title ?? string.Empty,
                            Body = clipboard.body ?? string.Empty,
                            BodyColor = clipboard.tmp_body != null ? clipboard.tmp_body.color : Color.white,
                            HasBodyColor = clipboard.tmp_body != null
                        });
                    }

                    ClipboardTextSnapshot originalText = clipboardTextSnapshots[clipboard];

                    if (!string.IsNullOrEmpty(clipboard.title))
                        clipboard.title = string.Empty;

                    if (clipboard.body != ClipboardMessage)
                        clipboard.body = ClipboardMessage;

                    if (clipboard.tmp_title != null && clipboard.tmp_title.text.Length > 0)
                        clipboard.tmp_title.text = string.Empty;

                    if (clipboard.tmp_body != null)
                    {
                        // Covers a body component that was missing at snapshot time. Its colour is
                        // still unchanged here, because red is written only in the lines below.
                        if (!originalText.HasBodyColor)
                        {
                            originalText.BodyColor = clipboard.tmp_body.color;
                            originalText.HasBodyColor = true;
                        }

                        if (clipboard.tmp_body.text != ClipboardMessage)
                            clipboard.tmp_body.text = ClipboardMessage;
                        if (clipboard.tmp_body.color != Color.red)
                            clipboard.tmp_body.color = Color.red;
                    }

                    modifiedCount++;
                }

                if (modifiedCount > 0 && !loggedClipboardReplacement)
                {
                    loggedClipboardReplacement = true;
                }
            }
            catch (Exception)
            {
                // Scene objects can disappear between refreshes.
            }
        }

        /// <summary>
        /// Each clipboard is restored in its own try so one failure does not block the rest.
        /// Clearing the maps afterwards lets the next apply take fresh snapshots, and the zeroed
        /// scan time forces a new search.
        /// </summary>
        private void RestoreClipboardText()
        {
            foreach (var pair in clipboardTextSnapshots)
            {
                LoreClipboard clipboard = pair.Key;
                if (clipboard == null)
                    continue;

                try
                {
                    clipboard.title = pair.Value.Title;
                    clipboard.body = pair.Value.Body;

                    if (clipboard.tmp_title != null)
                        clipboard.tmp_title.text = pair.Value.Title;

                    if (clipboard.tmp_body != null)
                    {
                        clipboard.tmp_body.text = pair.Value.Body;
                        if (pair.Value.HasBodyColor)
                            clipboard.tmp_body.color = pair.Value.BodyColor;
                    }
                }
                catch (Exception)
                {
                }
            }

            clipboardTextSnapshots.Clear();
            cachedClipboards.Clear();
            nextClipboardObjectScanTime = 0f;
            loggedClipboardReplacement = false;
        }

        /// <summary>
        /// Look detection runs before the running check, so a developer-spawned entity can be
        /// dismissed even while stopped. Radial refreshes run on unscaled time and clipboard
        /// refreshes on scaled time.
        /// </summary>
        public void Update()
        {
            UpdateEntityLookDetection();

            if (!running)
                return;

            if (radialMenuErrorEnabled && Time.unscaledTime >= nextRadialMenuRefreshTime)
            {
                UpdateRadialMenuErrorDisplay();
                nextRadialMenuRefreshTime = Time.unscaledTime + RadialMenuRefreshIntervalSeconds;
            }

            if (clipboardMessageEnabled && Time.time >= nextClipboardRefreshTime)
            {
                ApplyClipboardMessage();
                nextClipboardRefreshTime = Time.time + ClipboardRefreshIntervalSeconds;
            }
        }

        // Allow other severities to display their own word on the radial menu.
        public void DisplaySeverity3MenuWord(string word)
        {
            if (!string.IsNullOrEmpty(word))
                ApplyRadialMenuMessage(word, "Severity 3");
        }

        private void UpdateRadialMenuErrorDisplay()
        {
            ApplyRadialMenuMessage(Severity2RadialMenuLabel, "Severity 2");
        }

        /// <summary>
        /// Snapshots every cached label before its first change, then writes the message in red. A
        /// label is written only when its text or colour differs, which avoids needless UI rebuilds
        /// on each half-second refresh.
        /// </summary>
        private void ApplyRadialMenuMessage(string message, string severityName)
        {
            try
            {
                if (Time.unscaledTime >= nextRadialMenuObjectScanTime)
                {
                    RefreshRadialMenuLabelCache();
                    nextRadialMenuObjectScanTime = Time.unscaledTime + RadialMenuObjectScanIntervalSeconds;
                }

                int modifiedCount = 0;

                for (int i = 0; i < cachedRadialTmpLabels.Count; i++)
                {
                    TMP_Text label = cachedRadialTmpLabels[i];
                    if (label == null)
                        continue;

                    if (!radialTmpTextSnapshots.ContainsKey(label))
                    {
                        radialTmpTextSnapshots.Add(label, new RadialTextSnapshot
                        {
                            Text = label.text,
                            Color = label.color
                        });
                    }

                    if (label.text != message || label.color != Color.red)
                    {
                        label.text = message;
                        label.color = Color.red;
                        modifiedCount++;
                    }
                }

                for (int i = 0; i < cachedRadialUiLabels.Count; i++)
                {
                    Text label = cachedRadialUiLabels[i];
                    if (label == null)
                        continue;

                    if (!radialUiTextSnapshots.ContainsKey(label))
                    {
                        radialUiTextSnapshots.Add(label, new RadialTextSnapshot
                        {
                            Text = label.text,
                            Color = label.color
                        });
                    }

                    if (label.text != message || label.color != Color.red)
                    {
                        label.text = message;
                        label.color = Color.red;
                        modifiedCount++;
                    }
                }

                if (modifiedCount > 0 && !loggedRadialMenuMessage)
                    loggedRadialMenuMessage = true;
            }
            catch (Exception)
            {
                if (!loggedRadialMenuMessage)
                    loggedRadialMenuMessage = true;
            }
        }

        /// <summary>
        /// Searches every GameObject, including inactive ones, for names containing the radial
        /// canvas name, then collects the text components beneath them, including inactive ones.
        /// The Contains checks stop a label under nested matching objects from being listed twice.
        /// </summary>
        private void RefreshRadialMenuLabelCache()
        {
            cachedRadialTmpLabels.Clear();
            cachedRadialUiLabels.Clear();

            try
            {
                var allObjects = UnityEngine.Object.FindObjectsOfType<GameObject>(true);
                if (allObjects == null)
                    return;

                for (int i = 0; i < allObjects.Length; i++)
                {
                    GameObject canvasObject = allObjects[i];
                    if (canvasObject == null)
                        continue;

                    if (canvasObject.name.IndexOf(RadialMenuCanvasName, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var tmpChildren = canvasObject.GetComponentsInChildren<TMP_Text>(true);
                    if (tmpChildren != null)
                    {
                        for (int j = 0; j < tmpChildren.Length; j++)
                        {
                            TMP_Text label = tmpChildren[j];
                            if (label != null && !cachedRadialTmpLabels.Contains(label))
                                cachedRadialTmpLabels.Add(label);
                        }
                    }

                    var uiChildren = canvasObject.GetComponentsInChildren<Text>(true);
                    if (uiChildren != null)
                    {
                        for (int j = 0; j < uiChildren.Length; j++)
                        {
                            Text label = uiChildren[j];
                            if (label != null && !cachedRadialUiLabels.Contains(label))
                                cachedRadialUiLabels.Add(label);
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (!loggedRadialMenuMessage)
                    loggedRadialMenuMessage = true;
            }
        }

        /// <summary>
        /// Public so other code can reset the menu. It writes back the originals, empties the
        /// caches and forces a new search before the next apply.
        /// </summary>
        public void RestoreRadialMenuText()
        {
            foreach (var pair in radialTmpTextSnapshots)
            {
                if (pair.Key == null)
                    continue;

                pair.Key.text = pair.Value.Text;
                pair.Key.color = pair.Value.Color;
            }
            radialTmpTextSnapshots.Clear();
            cachedRadialTmpLabels.Clear();

            foreach (var pair in radialUiTextSnapshots)
            {
                if (pair.Key == null)
                    continue;

                pair.Key.text = pair.Value.Text;
                pair.Key.color = pair.Value.Color;
            }
            radialUiTextSnapshots.Clear();
            cachedRadialUiLabels.Clear();

            nextRadialMenuObjectScanTime = 0f;
            loggedRadialMenuMessage = false;
        }

        /// <summary>
        /// Loads one folder per frame to spread the file work. The medication call passes true for
        /// in-head, but the medication flag takes precedence in LoadAudioFolder, so those clips
        /// land only in the medication list. Loops restart only when some new clip arrived, and a
        /// restart replaces any loop already running.
        /// </summary>
        private IEnumerator LoadSeverity2Audio()
        {
            string modAudioDirectory = ModAssetPaths.Root;
            bool loadedAnyAudio = false;

            loadedAnyAudio |= LoadAudioFolder(Path.Combine(modAudioDirectory, SpatialAudioFolderName), false, false, false);
            yield return null;
            loadedAnyAudio |= LoadAudioFolder(Path.Combine(modAudioDirectory, HeadAudioFolderName), true, false, false);
            yield return null;
            loadedAnyAudio |= LoadAudioFolder(Path.Combine(modAudioDirectory, EntityAudioFolderName), false, true, false);
            yield return null;
            loadedAnyAudio |= LoadAudioFolder(Path.Combine(modAudioDirectory, MedicationAudioFolderName), true, false, true);

            audioLoading = false;
            if (running && loadedAnyAudio)
                StartAudioLoops();
        }

        /// <summary>
        /// Creates the folder if needed, then visits its files in case-insensitive order, taking
        /// only .wav and .mp3 that were not loaded before. Routing precedence is entity, then
        /// medication, then head, then spatial. Returns true only when at least one new clip was
        /// added, and a file that throws is skipped.
        /// </summary>
        private bool LoadAudioFolder(string audioDirectory, bool playInsideHead, bool playForEntity, bool playForMedication)
        {
            bool loadedAnyAudio = false;
            string[] audioFilePaths = new string[0];

            try
            {
                Directory.CreateDirectory(audioDirectory);
                audioFilePaths = Directory.GetFiles(audioDirectory);
                Array.Sort(audioFilePaths, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }

            for (int i = 0; i < audioFilePaths.Length; i++)
            {
                string extension = Path.GetExtension(audioFilePaths[i]).ToLowerInvariant();
                if (extension != ".wav" && extension != ".mp3")
                    continue;
                if (loadedAudioFilePaths.Contains(audioFilePaths[i]))
                    continue;

                try
                {
                    AudioClip audioClip = AudioImportLib.API.LoadAudioClip(audioFilePaths[i], true);
                    if (audioClip == null)
                        continue;

                    // The clip name is the file name without extension, which is what the
                    // name-based distance rules look for.
                    audioClip.name = Path.GetFileNameWithoutExtension(audioFilePaths[i]);
                    loadedAudioFilePaths.Add(audioFilePaths[i]);

                    if (playForEntity)
                    {
                        entityAudioClips.Add(audioClip);
                    }
                    else if (playForMedication)
                    {
                        medicationAudioClips.Add(audioClip);
                    }
                    else if (playInsideHead)
                    {
                        headAudioClips.Add(audioClip);
                    }
                    else
                    {
                        spatialAudioClips.Add(audioClip);
                    }

                    loadedAnyAudio = true;

                    if (playForEntity)
                    {
                        EntityAudioClipLoaded?.Invoke(audioClip);
                    }
                    else if (playForMedication)
                    {
                        MedicationAudioClipLoaded?.Invoke(audioClip);
                    }
                    else
                    {
                        AudioClipLoaded?.Invoke(audioClip, playInsideHead);
                    }
                }
                catch (Exception)
                {
                }
            }

            return loadedAnyAudio;
        }

        private void StartAudioLoops()
        {
            StartSpatialAudioLoop();
            StartHeadAudioLoop();
        }

        /// <summary>
        /// No loop starts without clips; a later load calls this again. The version bump retires
        /// any loop already running.
        /// </summary>
        private void StartSpatialAudioLoop()
        {
            if (!running || !spatialAudioEnabled || spatialAudioClips.Count == 0)
                return;

            int thisLoop = ++spatialAudioLoopVersion;
            MelonCoroutines.Start(PlayRandomAudio(spatialAudioClips, false, thisLoop));
        }

        private void StartHeadAudioLoop()
        {
            if (!running || !headAudioEnabled || headAudioClips.Count == 0)
                return;

            int thisLoop = ++headAudioLoopVersion;
            MelonCoroutines.Start(PlayRandomAudio(headAudioClips, true, thisLoop));
        }

        /// <summary>
        /// Unlike the audio loops it starts even with no images, because the loop re-reads the
        /// folder before every spawn.
        /// </summary>
        private void StartEntityImageLoop()
        {
            if (!running || !entityImagesEnabled)
                return;

            RefreshEntityImagePaths();

            int thisLoop = ++entityImageLoopVersion;
            MelonCoroutines.Start(SpawnEntityImages(thisLoop));
        }

        /// <summary>
        /// Waits before every attempt, so the first entity appears 30–60 s after starting. It then
        /// re-checks state, because the wait can outlast a Stop or a restart.
        /// </summary>
        private IEnumerator SpawnEntityImages(int thisLoop)
        {
            while (running && thisLoop == entityImageLoopVersion)
            {
                float delaySeconds = UnityEngine.Random.Range(
                    MinimumEntitySpawnDelaySeconds,
                    MaximumEntitySpawnDelaySeconds);

                yield return new WaitForSeconds(delaySeconds);
                if (!running || thisLoop != entityImageLoopVersion)
                    yield break;
                RefreshEntityImagePaths();
                if (entityImagePaths.Count == 0 || activeEntityObject != null)
                    continue;

                Camera playerCamera = Camera.main;
                if (playerCamera == null)
                    continue;

                SpawnRandomEntityImage(playerCamera);
            }
        }

        /// <summary>
        /// Clears the list first, so a failed listing leaves it empty or partly filled. Only .png
        /// files are kept, in case-insensitive order.
        /// </summary>
        private void RefreshEntityImagePaths()
        {
            entityImagePaths.Clear();
            string entityImageDirectory = Path.Combine(ModAssetPaths.Root, EntityImageFolderName);

            try
            {
                Directory.CreateDirectory(entityImageDirectory);
                string[] paths = Directory.GetFiles(entityImageDirectory);
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < paths.Length; i++)
                {
                    if (string.Equals(Path.GetExtension(paths[i]), ".png", StringComparison.OrdinalIgnoreCase))
                        entityImagePaths.Add(paths[i]);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callers make sure the list is not empty. A repeat of the last image moves to the next
        /// index, wrapping around.
        /// </summary>
        private void SpawnRandomEntityImage(Camera playerCamera)
        {
            int imageIndex = UnityEngine.Random.Range(0, entityImagePaths.Count);
            if (entityImagePaths.Count > 1 && imageIndex == previousEntityImageIndex)
                imageIndex = (imageIndex + 1) % entityImagePaths.Count;

            previousEntityImageIndex = imageIndex;
            string imagePath = entityImagePaths[imageIndex];
            SpawnEntityImage(playerCamera, imagePath);
        }

        /// <summary>
        /// The 2×2 texture is a placeholder that LoadImage resizes to the PNG. The sprite's
        /// pixels-per-unit is half the longer side, so the longer side always spans 2 world units:
        /// a 1024×512 image gives 512 ppu and a 2×1 sprite. The minimum of 1 keeps tiny images from
        /// exceeding that size.
        /// </summary>
        private void SpawnEntityImage(Camera playerCamera, string imagePath)
        {
            Texture2D imageTexture = null;
            Sprite imageSprite = null;
            GameObject entityObject = null;

            try
            {
                imageTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var imageData = new Il2CppStructArray<byte>(File.ReadAllBytes(imagePath));
                if (!ImageConversion.LoadImage(imageTexture, imageData))
                {
                    UnityEngine.Object.Destroy(imageTexture);
                    return;
                }

                imageTexture.name = Path.GetFileNameWithoutExtension(imagePath);
                imageTexture.filterMode = FilterMode.Bilinear;
                imageTexture.wrapMode = TextureWrapMode.Clamp;

                float pixelsPerUnit = Mathf.Max(1f, Mathf.Max(imageTexture.width, imageTexture.height) / 2f);
                imageSprite = Sprite.Create(
                    imageTexture,
                    new Rect(0f, 0f, imageTexture.width, imageTexture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit);
                imageSprite.name = imageTexture.name;

                // If no spot is found, the texture and sprite are freed and nothing is spawned
                // this round.
                if (!TryChooseEntityPosition(playerCamera, out Vector3 position, out float distanceFeet))
                {
                    UnityEngine.Object.Destroy(imageSprite);
                    UnityEngine.Object.Destroy(imageTexture);
                    return;
                }

                entityObject = new GameObject("Schizophrenia Severity 2 Entity");
                entityObject.transform.position = position;
                entityObject.transform.rotation = Quaternion.LookRotation(
                    playerCamera.transform.position - position,
                    Vector3.up);

                var spriteRenderer = entityObject.AddComponent<SpriteRenderer>();
                spriteRenderer.sprite = imageSprite;
                // 32767 is the largest sorting order, so the sprite draws above other sprites in
                // its layer.
                spriteRenderer.sortingOrder = 32767;

                // Active fields are set only after everything succeeded. On an exception the
                // partial objects are destroyed and any earlier entity state is left as it was.
                activeEntityObject = entityObject;
                activeEntityTexture = imageTexture;
                activeEntitySprite = imageSprite;
                entityCenterLookDuration = 0f;
            }
            catch (Exception)
            {
                if (entityObject != null)
                    UnityEngine.Object.Destroy(entityObject);
                if (imageSprite != null)
                    UnityEngine.Object.Destroy(imageSprite);
                if (imageTexture != null)
                    UnityEngine.Object.Destroy(imageTexture);
            }
        }

        /// <summary>
        /// Takes the camera's flattened forward, reverses it, and rotates it by a random angle
        /// within ±90°, so the entity lands in the half behind the player at camera height. A
        /// random distance of 1.524–15.24 m is pulled back to 1.5 m short of any geometry in the
        /// way. For example, a wall at 4 m gives 2.5 m, which is kept, but a wall at 2.5 m gives
        /// 1.0 m, which is rejected and another direction is tried.
        /// </summary>
        private bool TryChooseEntityPosition(Camera playerCamera, out Vector3 position, out float distanceFeet)
        {
            position = Vector3.zero;
            distanceFeet = 0f;

            Vector3 forward = Vector3.ProjectOnPlane(playerCamera.transform.forward, Vector3.up);
            // Looking almost straight up or down makes the flattened forward near zero, so the raw
            // forward is used instead.
            if (forward.sqrMagnitude < 0.001f)
                forward = playerCamera.transform.forward;
            forward.Normalize();

            float minimumDistanceMeters = MinimumEntityDistanceFeet * FeetToMeters;
            float maximumDistanceMeters = MaximumEntityDistanceFeet * FeetToMeters;
            const float frontAngleDegrees = 90f;

            Vector3 cameraPosition = playerCamera.transform.position;

            for (int attempt = 0; attempt < EntityPositionAttempts; attempt++)
            {
                float randomSignedAngle = UnityEngine.Random.Range(
                    -frontAngleDegrees,
                    frontAngleDegrees);

                Vector3 direction = Quaternion.AngleAxis(randomSignedAngle, Vector3.up) * -forward;

                direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;

                float candidateDistanceMeters = UnityEngine.Random.Range(
                    minimumDistanceMeters,
                    maximumDistanceMeters);

                float usableDistanceMeters = candidateDistanceMeters;

                if (TryGetEntityObstructionDistance(
                        playerCamera,
                        direction,
                        candidateDistanceMeters,
                        out float obstructionDistanceMeters))
                {
                    usableDistanceMeters = obstructionDistanceMeters - EntityGeometryClearanceMeters;
                }

                if (usableDistanceMeters < minimumDistanceMeters ||
                    usableDistanceMeters > maximumDistanceMeters)
                {
                    continue;
                }

                position = cameraPosition + direction * usableDistanceMeters;
                distanceFeet = usableDistanceMeters / FeetToMeters;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raycasts step past hits on the player's own rig, moving 3 cm beyond each, for at most 16
        /// casts, and report the total distance to the first other collider. For example, a hand at
        /// 0.3 m and a wall at 3 m: the second cast starts at 0.33 m, hits at 2.67 m, and returns
        /// 3.0. No hit, or 16 rig hits in a row, returns false. Triggers are ignored.
        /// </summary>
        private bool TryGetEntityObstructionDistance(
            Camera playerCamera,
            Vector3 direction,
            float maximumDistance,
            out float obstructionDistance)
        {
            obstructionDistance = 0f;

            Vector3 rayOrigin = playerCamera.transform.position;
            float distanceAlreadyTested = 0f;
            float remainingDistance = maximumDistance;

            // Several iterations let us ignore the player's own wrist, fingers,
            // palm, and rig colliders while still stopping at real map geometry.
            for (int step = 0; step < 16 && remainingDistance > 0.01f; step++)
            {
                if (!Physics.Raycast(
                        rayOrigin,
                        direction,
                        out RaycastHit hit,
                        remainingDistance,
                        Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                if (IsPlayerRigCollider(hit.transform, playerCamera.transform))
                {
                    float advance = hit.distance + 0.03f;
                    rayOrigin += direction * advance;
                    distanceAlreadyTested += advance;
                    remainingDistance = maximumDistance - distanceAlreadyTested;
                    continue;
                }

                obstructionDistance = distanceAlreadyTested + hit.distance;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts as rig anything that is the camera, above or below it in the hierarchy, or shares
        /// its root transform.
        /// </summary>
        private bool IsPlayerRigCollider(Transform hitTransform, Transform cameraTransform)
        {
            if (hitTransform == null || cameraTransform == null)
                return false;

            return hitTransform == cameraTransform ||
                   hitTransform.IsChildOf(cameraTransform) ||
                   cameraTransform.IsChildOf(hitTransform) ||
                   hitTransform.root == cameraTransform.root;
        }

        /// <summary>
        /// Turns the entity toward the camera every frame. It then requires the entity's pivot to
        /// be in front of the camera, within ±0.08 of the viewport centre, with no non-rig collider
        /// between. The entity object has only a sprite renderer, so the ray cannot hit the entity
        /// itself. Any frame that fails these checks resets the timer, and 0.25 s of unbroken
        /// looking dismisses it with a sound.
        /// </summary>
        private void UpdateEntityLookDetection()
        {
            if (activeEntityObject == null)
                return;

            Camera playerCamera = Camera.main;
            if (playerCamera == null)
            {
                entityCenterLookDuration = 0f;
                return;
            }

            activeEntityObject.transform.rotation = Quaternion.LookRotation(
                playerCamera.transform.position - activeEntityObject.transform.position,
                Vector3.up);

            Vector3 viewport = playerCamera.WorldToViewportPoint(activeEntityObject.transform.position);
            bool lookingAtCenter = viewport.z > 0f
                && Mathf.Abs(viewport.x - 0.5f) <= EntityCenterHorizontalTolerance
                && Mathf.Abs(viewport.y - 0.5f) <= EntityCenterVerticalTolerance;

            Vector3 toEntity = activeEntityObject.transform.position - playerCamera.transform.position;
            float entityDistance = toEntity.magnitude;
            bool lineOfSightBlocked = entityDistance > 0.01f
                && TryGetEntityObstructionDistance(
                    playerCamera,
                    toEntity / entityDistance,
                    entityDistance,
                    out float ignoredObstructionDistance);

            if (!lookingAtCenter || lineOfSightBlocked)
            {
                entityCenterLookDuration = 0f;
                return;
            }

            entityCenterLookDuration += Time.unscaledDeltaTime;
            if (entityCenterLookDuration >= EntityLookDurationSeconds)
                DestroyActiveEntityImage(true);
        }

        /// <summary>
        /// The position is read before destroying so the sound can play where the entity stood. The
        /// sprite and texture were made for this spawn and are destroyed with it. The sound is a
        /// random entity clip with no repeat avoidance, and it plays only when requested and entity
        /// audio is on.
        /// </summary>
        private void DestroyActiveEntityImage(bool playSound)
        {
            if (activeEntityObject == null)
                return;

            Vector3 position = activeEntityObject.transform.position;
            UnityEngine.Object.Destroy(activeEntityObject);
            activeEntityObject = null;

            if (activeEntitySprite != null)
                UnityEngine.Object.Destroy(activeEntitySprite);
            if (activeEntityTexture != null)
                UnityEngine.Object.Destroy(activeEntityTexture);

            activeEntitySprite = null;
            activeEntityTexture = null;
            entityCenterLookDuration = 0f;

            if (!playSound || !entityAudioEnabled)
                return;
            if (entityAudioClips.Count == 0)
            {
                if (!loggedMissingEntityAudio)
                {
                    loggedMissingEntityAudio = true;
                }

                return;
            }

            int soundIndex = UnityEngine.Random.Range(0, entityAudioClips.Count);
            AudioClip entityAudioClip = entityAudioClips[soundIndex];
            PlayEntityAudioAt(entityAudioClip, position, false);
        }

        /// <summary>
        /// Plays as a 3D sound with pitch 0.9–1.1 and a maximum distance of 30.48 m, which is 100
        /// ft. The clip is registered with IgnoreMixWhileClipPlays before playback.
        /// </summary>
        private void PlayEntityAudioAt(AudioClip clip, Vector3 position, bool developerInitiated)
        {
            if (clip == null)
                return;

            float volume = audioplaceratio.GetPlaybackVolume();
            float pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            audioplaceratio.IgnoreMixWhileClipPlays(clip);
            SchizophreniaAudio.PlayAtPoint(clip, position, BoneLib.Audio.NPCVocals, volume, pitch, 1f, 30.48f, "Severity2Entity");
        }

        /// <summary>
        /// Each round waits, re-checks that this loop is still current, avoids repeating the last
        /// index for its own channel, and plays. Head clips then also wait out their playback time.
        /// For example, an 8 s clip at pitch 0.8 adds 10 s before the next random delay starts.
        /// </summary>
        private IEnumerator PlayRandomAudio(List<AudioClip> clips, bool playInsideHead, int thisLoop)
        {
            while (running && IsCurrentAudioLoop(thisLoop, playInsideHead))
            {
                float minimumDelaySeconds = playInsideHead
                    ? MinimumHeadAudioDelaySeconds
                    : MinimumSpatialAudioDelaySeconds;
                float maximumDelaySeconds = playInsideHead
                    ? MaximumHeadAudioDelaySeconds
                    : MaximumSpatialAudioDelaySeconds;
                float delaySeconds = UnityEngine.Random.Range(
                    minimumDelaySeconds,
                    maximumDelaySeconds);

                yield return new WaitForSeconds(delaySeconds);

                if (!running || !IsCurrentAudioLoop(thisLoop, playInsideHead))
                    yield break;
                if (clips.Count == 0)
                    continue;

                int soundIndex = UnityEngine.Random.Range(0, clips.Count);
                int previousSoundIndex = playInsideHead
                    ? previousHeadAudioClipIndex
                    : previousSpatialAudioClipIndex;

                if (clips.Count > 1 && soundIndex == previousSoundIndex)
                    soundIndex = (soundIndex + 1) % clips.Count;

                if (playInsideHead)
                    previousHeadAudioClipIndex = soundIndex;
                else
                    previousSpatialAudioClipIndex = soundIndex;

                float clipLength = PlayAudioClip(clips[soundIndex], playInsideHead, false);

                // Let a head clip finish playing before selecting the next one.
                if (playInsideHead && clipLength > 0f)
                    yield return new WaitForSeconds(clipLength);
            }
        }

        /// <summary>
        /// The in-head flag picks which version counter this loop is compared with.
        /// </summary>
        private bool IsCurrentAudioLoop(int loopVersion, bool playInsideHead)
        {
            return loopVersion == (playInsideHead ? headAudioLoopVersion : spatialAudioLoopVersion);
        }

        /// <summary>
        /// Returns the playback time as length divided by pitch: a 4 s clip at pitch 1.1 lasts
        /// about 3.64 s. It returns 0 for a null clip or when a spatial clip finds no main camera.
        /// Without a category, in-head clips use Severity2Head and placed clips use
        /// Severity2Spatial.
        /// </summary>
        private float PlayAudioClip(AudioClip clip, bool playInsideHead, bool developerInitiated, string audioCategory = null)
        {
            if (clip == null)
                return 0f;

            float volume = audioplaceratio.GetPlaybackVolume();
            float pitch = UnityEngine.Random.Range(0.9f, 1.1f);

            if (playInsideHead)
            {
                SchizophreniaAudio.Play2D(clip, BoneLib.Audio.InHead, volume, pitch, audioCategory ?? "Severity2Head");
                audioplaceratio.IgnoreMixWhileClipPlays(clip);
            }
            else
            {
                Camera playerCamera = Camera.main;
                if (playerCamera == null)
                    return 0f;

                Vector3 position = RandomPositionAround(playerCamera, clip);
                audioplaceratio.IgnoreMixWhileClipPlays(clip);
                SchizophreniaAudio.PlayAtPoint(clip, position, BoneLib.Audio.NPCVocals, volume, pitch, 1f, GetSpatialAudioMaximumDistance(clip), audioCategory ?? "Severity2Spatial");
            }

            return clip.length / pitch;
        }

        /// <summary>
        /// The result in meters is the 3D maximum distance passed to PlayAtPoint. The rose check
        /// comes first, so a name containing both markers gets the rose range.
        /// </summary>
        private float GetSpatialAudioMaximumDistance(AudioClip clip)
        {
            // Rose screaming fades out after 60 ft.
            if (clip != null
                && clip.name.IndexOf(RoseScreamingClipName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 18.288f;
            }

            // GirlLaughing fades out after 6 ft, ordinary spatial clips after 30 ft.
            if (clip != null
                && clip.name.IndexOf(GirlLaughingClipName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 1.8288f;
            }

            return 9.144f;
        }

        /// <summary>
        /// The small random vertical part, ±0.12 before normalising, tilts the direction up or down
        /// by at most about 7°, so the distance stays close to the chosen value.
        /// </summary>
        private Vector3 RandomPositionAround(Camera playerCamera, AudioClip clip)
        {
            // A random angle and a random distance around the player. Feet are
            // used for the intended distance, then converted to Unity meters.
            float randomAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            if (clip != null
                && clip.name.IndexOf(RoseScreamingClipName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                float roseDistanceFeet = UnityEngine.Random.Range(
                    RoseScreamingMinimumFeet,
                    RoseScreamingMaximumFeet);
                Vector3 roseDirection = new Vector3(
                    Mathf.Cos(randomAngle),
                    UnityEngine.Random.Range(-0.12f, 0.12f),
                    Mathf.Sin(randomAngle)).normalized;
                return playerCamera.transform.position
                    + roseDirection * (roseDistanceFeet * FeetToMeters);
            }

            bool girlLaughing = clip != null
                && clip.name.IndexOf(GirlLaughingClipName, StringComparison.OrdinalIgnoreCase) >= 0;
            float minimumDistanceFeet = girlLaughing
                ? GirlLaughingMinimumFeet
                : MinimumSpatialAudioDistanceFeet;
            float maximumDistanceFeet = girlLaughing
                ? GirlLaughingMaximumFeet
                : MaximumSpatialAudioDistanceFeet;
            float randomDistance = UnityEngine.Random.Range(minimumDistanceFeet, maximumDistanceFeet);
            float distanceInMeters = randomDistance * FeetToMeters;

            Vector3 direction = new Vector3(
                Mathf.Cos(randomAngle),
                UnityEngine.Random.Range(-0.12f, 0.12f),
                Mathf.Sin(randomAngle)).normalized;

            return playerCamera.transform.position + direction * distanceInMeters;
        }
    }
}
