/*
 * Runs the third hallucination stage: while started, it tints and darkens the screen through a
 * global post-processing volume, cycles words into the radial menu, loops in-head audio, spawns
 * short-lived billboard images around the player with a sound when they vanish, flashes
 * full-screen images, and periodically spawns a small group of hostile NPCs that are despawned
 * after a timer. Start and Stop switch everything together, and the Set*Enabled methods toggle
 * single effects while running. Each repeating effect is a MelonLoader coroutine that captures a
 * version counter when it starts; bumping that counter makes the old coroutine exit at its next
 * check, so a loop is restarted by bumping and starting a new one. Audio and images are read from
 * folders under ModAssetPaths.Root, and Unity objects built from them are destroyed here when no
 * longer used.
 */
using System.Collections;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using IO = System.IO;

namespace Schizophrenia.Severitys
{
    public class severities3
    {
        /// <summary>
        /// Stage that owns the radial menu text; this class only asks it to show a word or restore
        /// the text, and every call is null-conditional.
        /// </summary>
        private readonly severities2 severities2;
        /// <summary>
        /// Length of one volume-weight fade; a fade always takes this long, whatever weight it
        /// starts from.
        /// </summary>
        private const float TransitionDurationSeconds = 5f;
        private const float Severity3Contrast = 50f;
        private const float Severity3Saturation = -25f;
        private const float RadialMenuWordIntervalSeconds = 0.5f;
        private const float MinimumEntitySpawnDelaySeconds = 10f;
        private const float MaximumEntitySpawnDelaySeconds = 15f;
        private const float MinimumNpcWaveDelaySeconds = 30f;
        private const float MaximumNpcWaveDelaySeconds = 60f;
        private const float MinimumFlashDelaySeconds = 5f;
        private const float MaximumFlashDelaySeconds = 15f;
        private const float FlashDurationSeconds = 0.02f;
        private const float ScreenImageDistanceMeters = 0.35f;
        private const float EntityLifetimeSeconds = 5f;
        /// <summary>
        /// Feet-based distances are converted with FeetToMeters before use: 5 ft is 1.524 m and 10
        /// ft is 3.048 m.
        /// </summary>
        private const float MinimumEntityDistanceFeet = 5f;
        private const float MaximumEntityDistanceFeet = 10f;
        private const float EntityWallClearanceMeters = 0.3f;
        private const float EntityMinimumSeparationMeters = 0.6f;
        private const int EntityPositionAttempts = 24;
        private const float FakeFightMinimumDurationSeconds = 10f;
        private const float FakeFightMaximumDurationSeconds = 15f;
        private const float FakeFightMinimumDistanceFeet = 5f;
        private const float FakeFightMaximumDistanceFeet = 10f;
        private const float FeetToMeters = 0.3048f;
        private const string VolumeObjectName = "Schizophrenia Severity 3 Color Volume";
        private const string HeadAudioFolderName = "Audio5";
        private const string DisappearAudioFolderName = "Audio3";
        private const string EntityImageFolderName = "entities1";
        private const string FlashImageFolderName = "flash";
        /// <summary>
        /// Crate barcodes spawned for a fake fight, one NPC per barcode; GetNpcDisplayName maps
        /// each to a readable name.
        /// </summary>
        private const string FakeFightNullBodyBarcode = "c1534c5a-d82d-4f65-89fd-a4954e756c6c";
        private const string FakeFightCrabletBarcode = "c1534c5a-4583-48b5-ac3f-eb9543726162";
        private const string FakeFightCorruptedFordBarcode = "c1534c5a-2ab7-46fe-b0d6-7495466f7264";
        private const float DeveloperDisappearSoundDistanceFeet = 7f;
        /// <summary>
        /// An NPC found within this many meters of a planned spawn point is treated as the one
        /// spawned there.
        /// </summary>
        private const float FakeFightSpawnClaimRadiusMeters = 2f;
        private const int FakeFightEngageAttempts = 3;
        private const float FakeFightInitialEngageDelaySeconds = 0.2f;
        private const float FakeFightEngageRetryDelaySeconds = 1f;
        private const int FakeFightSpawnAttempts = 24;
        /// <summary>
        /// The ground probe starts this high above the candidate point and reaches this far down,
        /// so ground as much as 5.5 m below the camera's height is still found.
        /// </summary>
        private const float FakeFightGroundProbeHeightMeters = 2.5f;
        private const float FakeFightGroundProbeDistanceMeters = 8f;
        private const float FakeFightGroundMaximumSlopeDegrees = 35f;
        private const float FakeFightGroundCenterOffsetMeters = 0.05f;
        private const float FakeFightMinimumSeparationMeters = 0.9f;
        /// <summary>
        /// The clearance capsule runs from 0.32 m to 1.65 m above the spawn point with a 0.28 m
        /// radius, so its bottom reaches 0.04 m above the point; since the point sits 0.05 m above
        /// the ground, flat ground alone never fails the check.
        /// </summary>
        private const float FakeFightClearanceBaseHeightMeters = 0.32f;
        private const float FakeFightClearanceRadiusMeters = 0.28f;
        private const float FakeFightClearanceCapsuleHeightMeters = 1.65f;
        /// <summary>
        /// Every layer except layer 2, Unity's built-in Ignore Raycast layer; used by all raycasts
        /// and the capsule check here.
        /// </summary>
        private const int EntityRaycastMask = ~(1 << 2);
        private const int MinimumEntityImagesPerSpawn = 1;
        private const int MaximumEntityImagesPerSpawn = 3;
        /// <summary>
        /// Equals 25 ft (25 × 0.3048); passed as the maximum audible distance of disappear sounds.
        /// </summary>
        private const float DisappearSoundMaxDistanceMeters = 7.62f;
        private static readonly Color Severity3RedTint = new Color(1f, 0.45f, 0.45f, 1f);
        private static readonly string[] RadialMenuWords = { "NO", "ESCAPE", "FOR", "YOU" };
        /// <summary>
        /// Created lazily by EnsureVolume and kept across scene loads; Stop and EndVisuals fade its
        /// weight to zero and leave the object in place.
        /// </summary>
        private Volume severity3Volume;

        /// <summary>
        /// Raised once per newly loaded clip, so subscribers can build a list of the loaded sounds
        /// as they arrive.
        /// </summary>
        public event System.Action<AudioClip> HeadAudioClipLoaded;
        public event System.Action<AudioClip> DisappearAudioClipLoaded;
        /// <summary>
        /// Raised with a file name without extension and the full path, for every entity image
        /// found on each rescan, so the same pair is raised again on later rescans.
        /// </summary>
        public event System.Action<string, string> EntityImageLoaded;
        private readonly List<AudioClip> headAudioClips = new List<AudioClip>();
        private readonly List<AudioClip> disappearAudioClips = new List<AudioClip>();
        private readonly List<string> entityImagePaths = new List<string>();
        private readonly List<Severity3ScreenImage> flashImages = new List<Severity3ScreenImage>();
        /// <summary>
        /// Images currently in the world; DestroyEntityImage acts only on members, which keeps an
        /// image from being torn down twice when a timed despawn and a clear overlap.
        /// </summary>
        private readonly List<Severity3EntityImage> activeEntityImages = new List<Severity3EntityImage>();
        private readonly List<GameObject> activeFakeFightNpcs = new List<GameObject>();
        /// <summary>
        /// Instance IDs of every Poolee that existed before the current fight, so the polling
        /// tracker never claims an unrelated pooled object.
        /// </summary>
        private readonly HashSet<int> fakeFightExistingPooleeIds = new HashSet<int>();
        private readonly HashSet<int> fakeFightTrackedPooleeIds = new HashSet<int>();
        private readonly HashSet<int> fakeFightTrackedObjectIds = new HashSet<int>();
        /// <summary>
        /// Indices into fakeFightSpawnPositions already matched to an NPC, so two NPCs are never
        /// assigned to the same planned spawn point.
        /// </summary>
        private readonly HashSet<int> fakeFightClaimedSpawnSlots = new HashSet<int>();
        private readonly List<Vector3> fakeFightSpawnPositions = new List<Vector3>();
        /// <summary>
        /// Full paths already loaded, compared without case, so a reload picks up only files added
        /// since the last pass.
        /// </summary>
        private readonly HashSet<string> loadedAudioFilePaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> loadedDisappearAudioFilePaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The only flash overlay shown at a time; creating a new flash destroys the previous one
        /// first.
        /// </summary>
        private GameObject activeFlashOverlay;
        private bool running;
        private bool audioLoading;
        private bool disappearAudioLoading;
        private bool headAudioLoopActive;
        private bool fakeFightRunning;
        private bool screenImageAssetsLoaded;
        private bool visualsEnabled = true;
        private bool radialMenuWordsEnabled = true;
        private bool headAudioEnabled = true;
        private bool entitySpawnsEnabled = true;
        private bool disappearSoundsEnabled = true;
        private bool npcWavesEnabled = true;
        private bool flashImagesEnabled = true;
        private bool loggedMissingEntityAudio;
        private bool loggedMissingEntityImages;
        private float nextRadialMenuWordTime;
        private int nextRadialMenuWordIndex;
        /// <summary>
        /// Version counters for the coroutines: each loop keeps the value it started with and exits
        /// once the field has moved on, so bumping a counter is how a loop is cancelled.
        /// </summary>
        private int screenImageLoopVersion;
        private int screenImageLoadVersion;
        private int transitionVersion;
        private int headAudioLoopVersion;
        private int entitySpawnLoopVersion;
        private int fakeFightVersion;
        private int npcWaveLoopVersion;
        private int flashImageLoopVersion;
        /// <summary>
        /// Index of the last clip or image shown, used to avoid the same pick twice in a row; -1
        /// means nothing picked yet.
        /// </summary>
        private int previousHeadAudioClipIndex = -1;
        private int previousFlashImageIndex = -1;

        public severities3(severities2 severities2)
        {
            this.severities2 = severities2;
        }

        /// <summary>
        /// Turns on every effect whose flag is set; calling it again while running does nothing.
        /// The head-audio loop usually does not start here because no clips are loaded yet, and the
        /// head-audio loader starts it once loading ends.
        /// </summary>
        public void Start()
        {
            if (running)
            {
                return;
            }

            running = true;
            // Index 0 and time 0 make the next Update show the first word at once.
            nextRadialMenuWordIndex = 0;
            nextRadialMenuWordTime = 0f;
            if (visualsEnabled)
            {
                BeginVisuals();
            }

            StartHeadAudioLoop();
            LoadAudioFiles();
            LoadDisappearAudioFiles();
            StartEntitySpawnLoop();
            StartNpcWaveLoop();
            // Any flash loop still alive from an earlier run sees the changed version and exits.
            screenImageLoopVersion++;
            StartScreenImageAssetLoading();
            if (flashImagesEnabled)
            {
                StartFlashImageLoop();
            }
        }

        /// <summary>
        /// Clearing the fake fight comes before the running check, so a fight started from the
        /// developer menu is also stopped when the stage is not running.
        /// </summary>
        public void Stop()
        {
            StopFakeFightNow();
            if (!running)
            {
                return;
            }

            running = false;
            headAudioLoopVersion++;
            entitySpawnLoopVersion++;
            npcWaveLoopVersion++;
            screenImageLoopVersion++;
            screenImageLoadVersion++;
            flashImageLoopVersion++;
            headAudioLoopActive = false;
            ClearScreenOverlays();
            ClearScreenImageAssets();
            // Walks backwards because DestroyEntityImage removes the item from the list being
            // iterated.
            for (int i = activeEntityImages.Count - 1; i >= 0; i--)
            {
                DestroyEntityImage(activeEntityImages[i], playDisappearSound: false);
            }
            SchizophreniaAudio.FadeOutCurrent();
            severities2?.RestoreRadialMenuText();

            // The volume fades out over TransitionDurationSeconds rather than being switched off,
            // and the fade also cancels any fade-in still in progress.
            if (severity3Volume != null)
            {
                int transition = ++transitionVersion;
                MelonCoroutines.Start(FadeVolumeWeight(0f, transition));
            }
        }

        /// <summary>
        /// Called every frame; shows the next menu word every half second on unscaled time, so game
        /// time scaling does not slow or pause it. The words wrap: after YOU comes NO again.
        /// </summary>
        public void Update()
        {
            if (!running || !radialMenuWordsEnabled || Time.unscaledTime < nextRadialMenuWordTime)
            {
                return;
            }

            string word = RadialMenuWords[nextRadialMenuWordIndex];
            severities2?.DisplaySeverity3MenuWord(word);
            nextRadialMenuWordIndex = (nextRadialMenuWordIndex + 1) % RadialMenuWords.Length;
            nextRadialMenuWordTime = Time.unscaledTime + RadialMenuWordIntervalSeconds;
        }

        /// <summary>
        /// The flag is always stored so a later Start honours it; the volume fades only while
        /// running.
        /// </summary>
        public void SetVisualsEnabled(bool enabled)
        {
            visualsEnabled = enabled;
            if (!running)
            {
                return;
            }

            if (enabled)
            {
                BeginVisuals();
            }
            else
            {
                EndVisuals();
            }
        }

        public void SetRadialMenuWordsEnabled(bool enabled)
        {
            radialMenuWordsEnabled = enabled;
            if (!running)
            {
                return;
            }

            // Restarting from the first word and calling Update right away puts NO on the menu
            // immediately instead of waiting for the next tick.
            if (enabled)
            {
                nextRadialMenuWordIndex = 0;
                nextRadialMenuWordTime = 0f;
                Update();
            }
            else
            {
                severities2?.RestoreRadialMenuText();
            }
        }

        /// <summary>
        /// The version bump and cleared active flag end any running loop even when re-enabling, so
        /// StartHeadAudioLoop can start exactly one new loop.
        /// </summary>
        public void SetHeadAudioEnabled(bool enabled)
        {
            headAudioEnabled = enabled;
            headAudioLoopVersion++;
            headAudioLoopActive = false;
            if (enabled && running)
            {
                StartHeadAudioLoop();
            }
            else if (!enabled)
            {
                SchizophreniaAudio.FadeOutCategory("Severity3Head");
            }
        }

        /// <summary>
        /// Re-enabling while running starts a new loop; the version bump inside
        /// StartEntitySpawnLoop makes any older loop exit. Disabling removes the images without
        /// playing a disappear sound.
        /// </summary>
        public void SetEntitySpawnsEnabled(bool enabled)
        {
            entitySpawnsEnabled = enabled;
            if (enabled && running)
            {
                StartEntitySpawnLoop();
            }
            else if (!enabled)
            {
                entitySpawnLoopVersion++;
                for (int i = activeEntityImages.Count - 1; i >= 0; i--)
                {
                    DestroyEntityImage(activeEntityImages[i], playDisappearSound: false);
                }
                SchizophreniaAudio.FadeOutCategory("Severity3Entity");
            }
        }

        /// <summary>
        /// Read only when an image is destroyed, so a change applies to the next disappearance.
        /// </summary>
        public void SetDisappearSoundsEnabled(bool enabled)
        {
            disappearSoundsEnabled = enabled;
        }

        /// <summary>
        /// The version is bumped here and again in StartFlashImageLoop; either way the earlier loop
        /// sees a different value and exits.
        /// </summary>
        public void SetFlashImagesEnabled(bool enabled)
        {
            flashImagesEnabled = enabled;
            flashImageLoopVersion++;
            if (enabled && running)
            {
                StartFlashImageLoop();
            }
            else if (!enabled)
            {
                ClearFlashOverlay();
            }
        }

        /// <summary>
        /// Starts the timed flash loop, which keeps running until Stop, a disable or a restart
        /// changes flashImageLoopVersion.
        /// </summary>
        private void StartFlashImageLoop()
        {
            if (!running || !flashImagesEnabled)
            {
                return;
            }

            int loopVersion = ++flashImageLoopVersion;
            MelonCoroutines.Start(FlashImageLoop(loopVersion));
        }

        /// <summary>
        /// Disabling also ends a fight already in progress; enabling while running starts a fresh
        /// wave timer.
        /// </summary>
        public void SetNpcWavesEnabled(bool enabled)
        {
            npcWavesEnabled = enabled;
            npcWaveLoopVersion++;
            if (enabled && running)
            {
                StartNpcWaveLoop();
            }
            else if (!enabled)
            {
                StopFakeFightNow();
            }
        }

        private void StartNpcWaveLoop()
        {
            if (!running || !npcWavesEnabled)
            {
                return;
            }

            int loopVersion = ++npcWaveLoopVersion;
            MelonCoroutines.Start(SpawnNpcWaves(loopVersion));
        }

        /// <summary>
        /// Waits 30 to 60 real seconds between waves; a wave is skipped, not queued, if a fight is
        /// still running when the timer ends, and the wait starts again.
        /// </summary>
        private IEnumerator SpawnNpcWaves(int thisLoop)
        {
            while (running && npcWavesEnabled && thisLoop == npcWaveLoopVersion)
            {
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(
                    MinimumNpcWaveDelaySeconds,
                    MaximumNpcWaveDelaySeconds
                ));

                // The state is checked again after the wait because Stop or a disable may have
                // happened while waiting.
                if (!running || !npcWavesEnabled || thisLoop != npcWaveLoopVersion)
                {
                    yield break;
                }

                if (fakeFightRunning)
                {
                    continue;
                }

                StartFakeFightWave(developerInitiated: false);
            }
        }

        /// <summary>
        /// Fades in from whatever weight the volume has now; a newer fade in either direction
        /// cancels this one.
        /// </summary>
        private void BeginVisuals()
        {
            if (!EnsureVolume())
            {
                return;
            }

            int transition = ++transitionVersion;
            MelonCoroutines.Start(FadeVolumeWeight(1f, transition));
        }

        private void EndVisuals()
        {
            if (severity3Volume == null)
            {
                return;
            }

            int transition = ++transitionVersion;
            MelonCoroutines.Start(FadeVolumeWeight(0f, transition));
        }

        /// <summary>
        /// Plays through the in-head channel under the "Severity3Head" category, which is the
        /// category SetHeadAudioEnabled fades out.
        /// </summary>
        public void PlaySpecificHeadSound(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            SchizophreniaAudio.Play2D(
                clip,
                Audio.InHead,
                audioplaceratio.GetPlaybackVolume(),
                1f,
                "Severity3Head"
            );
            audioplaceratio.IgnoreMixWhileClipPlays(clip);
        }

        /// <summary>
        /// With no clips loaded this only starts loading and returns, so nothing is heard from this
        /// call.
        /// </summary>
        public void PlayRandomHeadSoundNow()
        {
            if (headAudioClips.Count == 0)
            {
                LoadAudioFiles();
                return;
            }

            AudioClip selectedClip = headAudioClips[UnityEngine.Random.Range(0, headAudioClips.Count)];
            PlaySpecificHeadSound(selectedClip);
        }

        /// <summary>
        /// Picks a random horizontal direction and plays the sound 7 ft (about 2.13 m) from the
        /// camera in that direction. With no clips loaded this only starts loading.
        /// </summary>
        public void PlayRandomDisappearSoundNow()
        {
            if (disappearAudioClips.Count == 0)
            {
                LoadDisappearAudioFiles();
                return;
            }

            Camera playerCamera = Camera.main;
            if (playerCamera == null)
            {
                return;
            }

            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 soundPosition = playerCamera.transform.position + new Vector3(
                Mathf.Cos(angle),
                0f,
                Mathf.Sin(angle)
            ) * (DeveloperDisappearSoundDistanceFeet * FeetToMeters);
            AudioClip selectedClip = disappearAudioClips[UnityEngine.Random.Range(0, disappearAudioClips.Count)];
            PlayDisappearAudioAt(selectedClip, soundPosition, developerInitiated: true);
        }

        /// <summary>
        /// The sound is placed 7 ft in front of the camera; with no main camera it plays at the
        /// world origin.
        /// </summary>
        public void PlaySpecificDisappearSoundNow(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            Camera playerCamera = Camera.main;
            Vector3 soundPosition = playerCamera != null
                ? playerCamera.transform.position + playerCamera.transform.forward * (DeveloperDisappearSoundDistanceFeet * FeetToMeters)
                : Vector3.zero;
            PlayDisappearAudioAt(clip, soundPosition, developerInitiated: true);
        }

        /// <summary>
        /// Restarts the menu phrase from its first word; it is only shown now if menu words are
        /// enabled.
        /// </summary>
        public void FlashMenuPhraseNow()
        {
            if (!running)
            {
                return;
            }

            nextRadialMenuWordIndex = 0;
            nextRadialMenuWordTime = 0f;
            if (radialMenuWordsEnabled)
            {
                Update();
            }
        }

        public void LoadEntityEventAudioFiles()
        {
            LoadDisappearAudioFiles();
        }

        public void LoadEntityImageOptions()
        {
            RefreshEntityImagePaths();
        }

        /// <summary>
        /// Spawns one wave outside the regular timer and schedules its removal after
        /// EntityLifetimeSeconds.
        /// </summary>
        public void SpawnEntityWaveNow()
        {
            List<Severity3EntityImage> wave = SpawnEntityWave();
            if (wave.Count == 0)
            {
                return;
            }

            MelonCoroutines.Start(DespawnEntityWave(wave));
        }

        /// <summary>
        /// Spawns one chosen image with no separation constraint and removes it after the usual
        /// lifetime; a null or empty path, no camera or no valid position places nothing.
        /// </summary>
        public void SpawnSpecificEntityImageNow(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                return;
            }

            Camera playerCamera = Camera.main;
            if (playerCamera == null)
            {
                return;
            }

            Severity3EntityImage image = SpawnEntityImage(playerCamera, imagePath, new List<Vector3>());
            if (image == null)
            {
                return;
            }

            activeEntityImages.Add(image);
            MelonCoroutines.Start(DespawnEntityWave(new List<Severity3EntityImage> { image }));
        }

        public void StartFakeFightNow()
        {
            StartFakeFightWave(developerInitiated: true);
        }

        /// <summary>
        /// Any previous fight is ended first, so at most one fight is tracked. A fight claims the
        /// protector, records every existing Poolee, spawns one NPC per barcode at chosen
        /// positions, then starts the tracker and the lifetime timer.
        /// </summary>
        private void StartFakeFightWave(bool developerInitiated)
        {
            StopFakeFightNow();
            Camera playerCamera = Camera.main;
            if (playerCamera == null)
            {
                return;
            }

            // The fight's version tags every spawn callback and coroutine below, so work belonging
            // to an ended fight is discarded.
            int thisFight = ++fakeFightVersion;
            // Drawn once per fight: somewhere between 10 and 15 real seconds.
            float fightDuration = UnityEngine.Random.Range(FakeFightMinimumDurationSeconds, FakeFightMaximumDurationSeconds);

            fakeFightRunning = true;
            // If the protector cannot be turned on the fight is abandoned before anything spawns.
            if (!fightprotector.SetActive(true))
            {
                fakeFightRunning = false;
                return;
            }
            ResetFakeFightTracking();
            // Snapshot of the Poolees that exist before spawning; the polling tracker ignores
            // these IDs so it only picks up objects that appear afterwards.
            Il2CppArrayBase<Poolee> existingPoolees = UnityEngine.Object.FindObjectsOfType<Poolee>();
            if (existingPoolees != null)
            {
                foreach (Poolee poolee in existingPoolees)
                {
                    if (poolee != null)
                    {
                        fakeFightExistingPooleeIds.Add(poolee.GetInstanceID());
                    }
                }
            }

            string[] spawnBarcodes =
            {
                FakeFightNullBodyBarcode,
                FakeFightCrabletBarcode,
                FakeFightCorruptedFordBarcode,
            };

            // Fisher–Yates shuffle; with three barcodes, i = 2 swaps with a random index 0..2 and
            // i = 1 with 0..1, so every order is equally likely.
            for (int i = spawnBarcodes.Length - 1; i > 0; i--)
            {
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                string swap = spawnBarcodes[i];
                spawnBarcodes[i] = spawnBarcodes[swapIndex];
                spawnBarcodes[swapIndex] = swap;
            }

            List<Vector3> spawnedPositions = new List<Vector3>();
            for (int i = 0; i < spawnBarcodes.Length; i++)
            {
                // If no valid position is found within the attempt limit the loop stops, so a
                // fight may have fewer than three NPCs or none.
                if (!TryChooseFakeFightPosition(
                    playerCamera,
                    spawnedPositions,
                    out Vector3 spawnPosition,
                    out float spawnDistanceFeet
                ))
                {
                    break;
                }

                spawnedPositions.Add(spawnPosition);
                // Planned points are kept so NPCs found by polling can be matched back to a spawn
                // slot.
                fakeFightSpawnPositions.Add(spawnPosition);
                string barcode = spawnBarcodes[i];
                // Each NPC faces the player's camera when it appears.
                Quaternion rotation = Quaternion.LookRotation(
                    playerCamera.transform.position - spawnPosition,
                    Vector3.up
                );
                SpawnFakeFightNpc(barcode, spawnPosition, rotation, thisFight);
            }

            // Two routes register NPCs: the spawn callback and this polling tracker. Duplicates
            // are dropped by instance ID, so an NPC seen by both is counted once.
            MelonCoroutines.Start(TrackFakeFightNpcs(thisFight));
            MelonCoroutines.Start(FakeFightLifetime(thisFight, fightDuration));
        }

        /// <summary>
        /// Unknown barcodes are returned unchanged.
        /// </summary>
        private static string GetNpcDisplayName(string barcode)
        {
            if (barcode == FakeFightNullBodyBarcode)
            {
                return "Null Body";
            }
            if (barcode == FakeFightCrabletBarcode)
            {
                return "Crablet";
            }
            if (barcode == FakeFightCorruptedFordBarcode)
            {
                return "Corrupted Ford (Early Exit Zombie)";
            }
            return barcode;
        }

        /// <summary>
        /// Safe to call with no fight running: it bumps the version, despawns tracked NPCs,
        /// releases the protector and clears all tracking sets.
        /// </summary>
        public void StopFakeFightNow()
        {
            fakeFightRunning = false;
            fakeFightVersion++;

            // Walks backwards over the tracked NPCs; the list is cleared afterwards anyway.
            for (int i = activeFakeFightNpcs.Count - 1; i >= 0; i--)
            {
                DespawnFakeFightNpc(activeFakeFightNpcs[i]);
            }

            activeFakeFightNpcs.Clear();
            fightprotector.SetActive(false);
            ResetFakeFightTracking();
        }

        private void ResetFakeFightTracking()
        {
            fakeFightExistingPooleeIds.Clear();
            fakeFightTrackedPooleeIds.Clear();
            fakeFightTrackedObjectIds.Clear();
            fakeFightClaimedSpawnSlots.Clear();
            fakeFightSpawnPositions.Clear();
        }

        /// <summary>
        /// Polls four times a second until as many NPCs are tracked as positions were planned, or
        /// the fight ends.
        /// </summary>
        private IEnumerator TrackFakeFightNpcs(int thisFight)
        {
            while (fakeFightRunning && thisFight == fakeFightVersion)
            {
                TrackNewFakeFightNpcs(thisFight);
                if (activeFakeFightNpcs.Count >= fakeFightSpawnPositions.Count)
                {
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        /// <summary>
        /// A Poolee counts as a fight NPC only if it is new since the fight began, not yet tracked,
        /// and within 2 m of a planned spawn point no other NPC has claimed.
        /// </summary>
        private void TrackNewFakeFightNpcs(int thisFight)
        {
            Il2CppArrayBase<Poolee> livePoolees = UnityEngine.Object.FindObjectsOfType<Poolee>();
            if (livePoolees == null)
            {
                return;
            }

            foreach (Poolee poolee in livePoolees)
            {
                if (poolee == null)
                {
                    continue;
                }
                int poolId = poolee.GetInstanceID();
                if (fakeFightExistingPooleeIds.Contains(poolId)
                    || fakeFightTrackedPooleeIds.Contains(poolId))
                {
                    continue;
                }
                GameObject npcObject = poolee.gameObject;
                if (npcObject == null || fakeFightTrackedObjectIds.Contains(npcObject.GetInstanceID()))
                {
                    continue;
                }
                if (FindNearestUnclaimedFakeFightSpawnSlot(npcObject.transform.position) < 0)
                {
                    continue;
                }

                fakeFightTrackedPooleeIds.Add(poolId);
                RegisterFakeFightNpc(npcObject, thisFight);
            }
        }

        /// <summary>
        /// Returns the closest unclaimed slot within the claim radius, or -1. Because bestDistance
        /// starts at the radius, a point 2.5 m from every slot gets -1; on equal distances the
        /// later index wins because of &lt;=.
        /// </summary>
        private int FindNearestUnclaimedFakeFightSpawnSlot(Vector3 npcPosition)
        {
            int bestIndex = -1;
            float bestDistance = FakeFightSpawnClaimRadiusMeters;
            for (int i = 0; i < fakeFightSpawnPositions.Count; i++)
            {
                if (fakeFightClaimedSpawnSlots.Contains(i))
                {
                    continue;
                }
                float distance = Vector3.Distance(npcPosition, fakeFightSpawnPositions[i]);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Spawns through BoneLib; a failed spawn or an exception just leaves that NPC out, and the
        /// failure callback does nothing.
        /// </summary>
        private void SpawnFakeFightNpc(
            string barcode,
            Vector3 position,
            Quaternion rotation,
            int thisFight
        )
        {
            try
            {
                HelperMethods.SpawnCrate(
                    barcode,
                    position,
                    rotation,
                    Vector3.one,
                    false,
                    spawned =>
                    {
                        RegisterFakeFightNpc(spawned, thisFight);
                    },
                    _ => { }
                );
            }
            catch (System.Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Callbacks arriving after the fight ended, or from an older fight, despawn the object at
        /// once instead of tracking it.
        /// </summary>
        private void RegisterFakeFightNpc(GameObject spawned, int thisFight)
        {
            if (spawned == null)
            {
                return;
            }

            if (!fakeFightRunning || thisFight != fakeFightVersion)
            {
                DespawnFakeFightNpc(spawned);
                return;
            }

            int id = spawned.GetInstanceID();
            // HashSet.Add returns false for an ID already present, which is how the second
            // registration route for the same NPC is ignored.
            if (!fakeFightTrackedObjectIds.Add(id))
            {
                return;
            }

            // The Poolee may sit on a child object, so children are searched too, including
            // inactive ones.
            Poolee poolee = spawned.GetComponent<Poolee>();
            if (poolee == null)
            {
                poolee = spawned.GetComponentInChildren<Poolee>(true);
            }
            if (poolee != null)
            {
                fakeFightTrackedPooleeIds.Add(poolee.GetInstanceID());
            }
            // Claims the nearest free slot so the polling tracker will not match another object to
            // the same point; an NPC that landed away from every slot claims nothing.
            int spawnSlot = FindNearestUnclaimedFakeFightSpawnSlot(spawned.transform.position);
            if (spawnSlot >= 0)
            {
                fakeFightClaimedSpawnSlots.Add(spawnSlot);
            }

            activeFakeFightNpcs.Add(spawned);
            MelonCoroutines.Start(EngageFakeFightNpc(spawned, thisFight));
        }

        /// <summary>
        /// Up to three tries, the first after 0.2 s and the rest after 1 s each. Each try targets
        /// the player; if the NPC's locomotion was stopped it is switched to chase and tried again,
        /// and once it is already moving the coroutine ends.
        /// </summary>
        private IEnumerator EngageFakeFightNpc(GameObject npcObject, int thisFight)
        {
            for (int attempt = 0; attempt < FakeFightEngageAttempts; attempt++)
            {
                yield return new WaitForSecondsRealtime(attempt == 0
                    ? FakeFightInitialEngageDelaySeconds
                    : FakeFightEngageRetryDelaySeconds);
                if (npcObject == null || !fakeFightRunning || thisFight != fakeFightVersion)
                {
                    yield break;
                }

                AIBrain brain = npcObject.GetComponentInChildren<AIBrain>(true);
                // The AI may not be set up yet right after spawning, so a missing brain or
                // behaviour just waits for the next try.
                if (brain == null || brain.behaviour == null)
                {
                    continue;
                }

                bool switched = false;
                try
                {
                    TriggerRefProxy target = GetPlayerTargetProxy();
                    if (target != null)
                    {
                        brain.behaviour.SetAgro(target);
                        brain.behaviour.SetEngaged(target);
                    }
                    switched = brain.behaviour.locoState ==
                        Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav.LocoState.STOP;
                    if (switched)
                    {
                        brain.behaviour.SwitchLocoState(
                            Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav.LocoState.CHASE,
                            0.5f,
                            true
                        );
                    }
                }
                catch (System.Exception)
                {
                    // Any exception from the AI calls ends the attempts for this NPC instead of
                    // retrying.
                    yield break;
                }

                if (!switched)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Looks for the player's target proxy above the head first and falls back to searching the
        /// rig, including inactive children; returns null when neither exists.
        /// </summary>
        private TriggerRefProxy GetPlayerTargetProxy()
        {
            if (Player.Head != null)
            {
                TriggerRefProxy fromHead = Player.Head.GetComponentInParent<TriggerRefProxy>();
                if (fromHead != null)
                {
                    return fromHead;
                }
            }

            RigManager rigManager = Player.RigManager;
            return rigManager != null
                ? rigManager.GetComponentInChildren<TriggerRefProxy>(true)
                : null;
        }

        /// <summary>
        /// Pooled objects are returned to their pool; objects with no Poolee are destroyed.
        /// </summary>
        private void DespawnFakeFightNpc(GameObject npcObject)
        {
            if (npcObject == null)
            {
                return;
            }

            Poolee poolee = npcObject.GetComponent<Poolee>();
            if (poolee == null)
            {
                poolee = npcObject.GetComponentInChildren<Poolee>(true);
            }

            if (poolee != null)
            {
                poolee.Despawn();
            }
            else
            {
                UnityEngine.Object.Destroy(npcObject);
            }
        }

        /// <summary>
        /// Ends the fight after its duration only if the same fight is still the current one, so an
        /// ended or replaced fight is not stopped a second time.
        /// </summary>
        private IEnumerator FakeFightLifetime(int thisFight, float duration)
        {
            yield return new WaitForSecondsRealtime(duration);
            if (fakeFightRunning && thisFight == fakeFightVersion)
            {
                StopFakeFightNow();
            }
        }

        /// <summary>
        /// Samples up to 24 random horizontal directions and distances between 5 and 10 ft; a
        /// candidate must stay in range after backing off from walls, stand on ground no steeper
        /// than 35°, keep 0.9 m from earlier picks and have room for a body.
        /// </summary>
        private bool TryChooseFakeFightPosition(
            Camera playerCamera,
            List<Vector3> existingPositions,
            out Vector3 position,
            out float distanceFeet
        )
        {
            position = Vector3.zero;
            distanceFeet = 0f;

            // Flattened forward; looking straight up or down leaves almost no horizontal part, so
            // world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(playerCamera.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();

            float minimumDistanceMeters = FakeFightMinimumDistanceFeet * FeetToMeters;
            float maximumDistanceMeters = FakeFightMaximumDistanceFeet * FeetToMeters;
            for (int attempt = 0; attempt < FakeFightSpawnAttempts; attempt++)
            {
                Vector3 direction = Quaternion.AngleAxis(
                    UnityEngine.Random.Range(0f, 360f),
                    Vector3.up
                ) * forward;
                // Rotating a flat vector about the up axis keeps it flat; projecting and
                // normalizing again guards against rounding.
                direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                float candidateDistance = UnityEngine.Random.Range(
                    minimumDistanceMeters,
                    maximumDistanceMeters
                );
                float usableDistance = candidateDistance;
                if (TryGetEntityObstructionDistance(
                    playerCamera,
                    direction,
                    candidateDistance,
                    out float obstructionDistance
                ))
                {
                    // A wall inside range pulls the point back 0.3 m from it; if that leaves it
                    // under the minimum the candidate is dropped. Example: wall at 1.73 m gives
                    // 1.43 m, below 1.524 m, so it is rejected.
                    usableDistance = obstructionDistance - EntityWallClearanceMeters;
                }
                if (usableDistance < minimumDistanceMeters
                    || usableDistance > maximumDistanceMeters)
                {
                    continue;
                }

                Vector3 rayOrigin = playerCamera.transform.position
                    + direction * usableDistance
                    + Vector3.up * FakeFightGroundProbeHeightMeters;
                // Casts down from above the point to find the floor, ignoring trigger colliders.
                if (!Physics.Raycast(
                    rayOrigin,
                    Vector3.down,
                    out RaycastHit groundHit,
                    FakeFightGroundProbeDistanceMeters,
                    EntityRaycastMask,
                    QueryTriggerInteraction.Ignore
                ))
                {
                    continue;
                }

                // Rejects surfaces tilted more than 35° from horizontal, such as ramps or walls.
                if (Vector3.Angle(groundHit.normal, Vector3.up) > FakeFightGroundMaximumSlopeDegrees)
                {
                    continue;
                }

                Vector3 candidatePosition = groundHit.point
                    + Vector3.up * FakeFightGroundCenterOffsetMeters;

                bool tooCloseToAnotherNpc = false;
                for (int i = 0; i < existingPositions.Count; i++)
                {
                    if (Vector3.Distance(candidatePosition, existingPositions[i])
                        < FakeFightMinimumSeparationMeters)
                    {
                        tooCloseToAnotherNpc = true;
                        break;
                    }
                }
                if (tooCloseToAnotherNpc)
                {
                    continue;
                }

                Vector3 capsuleBase = candidatePosition
                    + Vector3.up * FakeFightClearanceBaseHeightMeters;
                Vector3 capsuleTop = candidatePosition
                    + Vector3.up * FakeFightClearanceCapsuleHeightMeters;
                // Any collider overlapping the body-sized capsule means there is no room here.
                if (Physics.CheckCapsule(
                    capsuleBase,
                    capsuleTop,
                    FakeFightClearanceRadiusMeters,
                    EntityRaycastMask,
                    QueryTriggerInteraction.Ignore
                ))
                {
                    continue;
                }

                position = candidatePosition;
                distanceFeet = usableDistance / FeetToMeters;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every current image without disappear sounds and fades out any entity sound
        /// already playing.
        /// </summary>
        public void ClearEntityImagesNow()
        {
            for (int i = activeEntityImages.Count - 1; i >= 0; i--)
            {
                DestroyEntityImage(activeEntityImages[i]);
            }
            SchizophreniaAudio.FadeOutCategory("Severity3Entity");
        }

        /// <summary>
        /// Only one load runs at a time; a second call while loading is ignored, not queued.
        /// </summary>
        public void LoadAudioFiles()
        {
            if (audioLoading)
            {
                return;
            }

            audioLoading = true;
            MelonCoroutines.Start(LoadHeadAudioFilesCoroutine());
        }

        /// <summary>
        /// Creates the folder when absent, then loads new .wav and .mp3 files in case-insensitive
        /// name order, one file per frame so the game does not stall. A file that fails to load is
        /// not recorded, so the next pass tries it again.
        /// </summary>
        private IEnumerator LoadHeadAudioFilesCoroutine()
        {
            string folderPath = IO.Path.Combine(ModAssetPaths.Root, HeadAudioFolderName);
            string[] files;
            try
            {
                IO.Directory.CreateDirectory(folderPath);
                files = IO.Directory.GetFiles(folderPath);
                System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                audioLoading = false;
                yield break;
            }

            for (int i = 0; i < files.Length; i++)
            {
                string extension = IO.Path.GetExtension(files[i]).ToLowerInvariant();
                if (extension != ".wav" && extension != ".mp3")
                {
                    continue;
                }

                if (loadedAudioFilePaths.Contains(files[i]))
                {
                    continue;
                }

                try
                {
                    AudioClip clip = AudioImportLib.API.LoadAudioClip(files[i], true);
                    if (clip != null)
                    {
                        clip.name = IO.Path.GetFileNameWithoutExtension(files[i]);
                        loadedAudioFilePaths.Add(files[i]);
                        headAudioClips.Add(clip);
                        HeadAudioClipLoaded?.Invoke(clip);
                    }
                }
                catch (System.Exception)
                {
                }

                yield return null;
            }

            // The head-audio loop cannot start while loading, so it is started here once clips
            // exist.
            audioLoading = false;
            StartHeadAudioLoop();
        }

        private void LoadDisappearAudioFiles()
        {
            if (disappearAudioLoading)
            {
                return;
            }

            disappearAudioLoading = true;
            MelonCoroutines.Start(LoadDisappearAudioFilesCoroutine());
        }

        /// <summary>
        /// Same loading steps as the head-audio loader, for the disappear sounds; nothing is
        /// started when it finishes.
        /// </summary>
        private IEnumerator LoadDisappearAudioFilesCoroutine()
        {
            string folderPath = IO.Path.Combine(ModAssetPaths.Root, DisappearAudioFolderName);
            string[] files;
            try
            {
                IO.Directory.CreateDirectory(folderPath);
                files = IO.Directory.GetFiles(folderPath);
                System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                disappearAudioLoading = false;
                yield break;
            }

            for (int i = 0; i < files.Length; i++)
            {
                string extension = IO.Path.GetExtension(files[i]).ToLowerInvariant();
                if (extension != ".wav" && extension != ".mp3")
                {
                    continue;
                }

                if (loadedDisappearAudioFilePaths.Contains(files[i]))
                {
                    continue;
                }

                try
                {
                    AudioClip clip = AudioImportLib.API.LoadAudioClip(files[i], true);
                    if (clip != null)
                    {
                        clip.name = IO.Path.GetFileNameWithoutExtension(files[i]);
                        loadedDisappearAudioFilePaths.Add(files[i]);
                        disappearAudioClips.Add(clip);
                        DisappearAudioClipLoaded?.Invoke(clip);
                    }
                }
                catch (System.Exception)
                {
                }

                yield return null;
            }

            disappearAudioLoading = false;
        }

        /// <summary>
        /// Old images are freed before a new load, and the loaded flag stays false until this load
        /// completes, so flashes wait for it.
        /// </summary>
        private void StartScreenImageAssetLoading()
        {
            ClearScreenImageAssets();
            screenImageAssetsLoaded = false;
            int loadVersion = ++screenImageLoadVersion;
            MelonCoroutines.Start(LoadScreenImageAssets(loadVersion));
        }

        /// <summary>
        /// Loads .png, .jpg and .jpeg files from the flash folder one per frame; a newer load or
        /// Stop makes this one exit before adding more.
        /// </summary>
        private IEnumerator LoadScreenImageAssets(int thisLoad)
        {
            string flashFolderPath = IO.Path.Combine(ModAssetPaths.Root, FlashImageFolderName);
            string[] flashFiles;
            try
            {
                IO.Directory.CreateDirectory(flashFolderPath);
                flashFiles = IO.Directory.GetFiles(flashFolderPath);
                System.Array.Sort(flashFiles, System.StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                yield break;
            }

            for (int fileIndex = 0; fileIndex < flashFiles.Length; fileIndex++)
            {
                if (!IsSupportedScreenImage(flashFiles[fileIndex]))
                {
                    continue;
                }

                if (thisLoad != screenImageLoadVersion || !running)
                {
                    yield break;
                }

                Severity3ScreenImage image = LoadScreenImageAsset(flashFiles[fileIndex]);
                if (image != null)
                {
                    flashImages.Add(image);
                }

                yield return null;
            }

            // The loaded flag is set only when this load was not superseded, so an abandoned load
            // never marks assets as ready.
            if (thisLoad != screenImageLoadVersion || !running)
            {
                yield break;
            }

            screenImageAssetsLoaded = true;
        }

        private bool IsSupportedScreenImage(string path)
        {
            string extension = IO.Path.GetExtension(path).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg";
        }

        /// <summary>
        /// The 2×2 texture is a placeholder that LoadImage resizes to the file's size. Returns null
        /// when decoding fails or anything throws, destroying the partly built texture and sprite.
        /// </summary>
        private Severity3ScreenImage LoadScreenImageAsset(string path)
        {
            Texture2D texture = null;
            Sprite sprite = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Il2CppStructArray<byte> bytes = new Il2CppStructArray<byte>(IO.File.ReadAllBytes(path));
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                texture.name = IO.Path.GetFileNameWithoutExtension(path);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // 100 pixels per unit; the size this gives does not matter because the overlay is
                // rescaled to fill the screen.
                sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f
                );
                sprite.name = texture.name;

                return new Severity3ScreenImage
                {
                    Path = path,
                    Texture = texture,
                    Sprite = sprite
                };
            }
            catch (System.Exception)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                return null;
            }
        }

        /// <summary>
        /// Every 5 to 15 real seconds, waits until screen images are loaded, then shows one for 20
        /// ms. A missing camera or empty image list skips that flash only.
        /// </summary>
        private IEnumerator FlashImageLoop(int thisLoop)
        {
            while (running && flashImagesEnabled && thisLoop == flashImageLoopVersion)
            {
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(
                    MinimumFlashDelaySeconds,
                    MaximumFlashDelaySeconds
                ));

                while (!screenImageAssetsLoaded && running && flashImagesEnabled && thisLoop == flashImageLoopVersion)
                {
                    yield return null;
                }

                if (!running || !flashImagesEnabled || thisLoop != flashImageLoopVersion)
                {
                    yield break;
                }

                GameObject flashObject = CreateRandomFlashOverlay();
                if (flashObject == null)
                {
                    continue;
                }

                yield return new WaitForSecondsRealtime(FlashDurationSeconds);
                // Clears only its own overlay; if another flash replaced it in the meantime, that
                // one is left alone.
                if (activeFlashOverlay == flashObject)
                {
                    ClearFlashOverlay();
                }
            }
        }

        public void FlashRandomImageNow()
        {
            if (!running)
            {
                return;
            }

            MelonCoroutines.Start(FlashRandomImageOnce());
        }

        /// <summary>
        /// One-off flash: waits for the images to finish loading, shows one for 20 ms, then removes
        /// it unless it was replaced.
        /// </summary>
        private IEnumerator FlashRandomImageOnce()
        {
            while (!screenImageAssetsLoaded && running)
            {
                yield return null;
            }

            if (!running)
            {
                yield break;
            }

            GameObject flashObject = CreateRandomFlashOverlay();
            if (flashObject == null)
            {
                yield break;
            }

            yield return new WaitForSecondsRealtime(FlashDurationSeconds);
            if (activeFlashOverlay == flashObject)
            {
                ClearFlashOverlay();
            }
        }

        /// <summary>
        /// Avoids repeating the last image when more than one exists by adding 1..count-1 and
        /// wrapping. Example: 4 images, last index 1, roll 1, offset 1..3 gives 2, 3 or 0, never 1.
        /// </summary>
        private GameObject CreateRandomFlashOverlay()
        {
            if (flashImages.Count == 0)
            {
                return null;
            }

            int index = UnityEngine.Random.Range(0, flashImages.Count);
            if (flashImages.Count > 1 && index == previousFlashImageIndex)
            {
                index = (index + UnityEngine.Random.Range(1, flashImages.Count)) % flashImages.Count;
            }

            previousFlashImageIndex = index;
            Severity3ScreenImage selectedImage = flashImages[index];
            if (activeFlashOverlay != null)
            {
                UnityEngine.Object.Destroy(activeFlashOverlay);
            }
            activeFlashOverlay = CreateScreenImageOverlay(selectedImage, "Schizophrenia Severity 3 Flash");
            return activeFlashOverlay;
        }

        /// <summary>
        /// Parents a sprite to the camera 0.35 m ahead and scales it to the view's size at that
        /// distance. Example: 60° FOV gives half-height 0.35 × tan 30° ≈ 0.202 m; at 16:9 the
        /// half-width is ≈ 0.359 m, so a 1920×1080 image (19.2 × 10.8 units at 100 ppu) gets a
        /// scale of about 0.0374 on both axes.
        /// </summary>
        private GameObject CreateScreenImageOverlay(Severity3ScreenImage image, string objectName)
        {
            Camera playerCamera = Camera.main;
            if (playerCamera == null || image == null || image.Sprite == null)
            {
                return null;
            }

            GameObject imageObject = new GameObject(objectName);
            imageObject.transform.SetParent(playerCamera.transform, false);
            imageObject.transform.localPosition = Vector3.forward * ScreenImageDistanceMeters;
            // Turned 180° to face the camera, then flipped on X so the image does not read
            // mirrored.
            imageObject.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            SpriteRenderer renderer = imageObject.AddComponent<SpriteRenderer>();
            renderer.sprite = image.Sprite;
            // Highest sorting order, so other sprites do not draw over it.
            renderer.sortingOrder = 32767;
            renderer.flipX = true;

            // Clamped so the tangent stays finite, and the aspect ratio is floored at 0.1, as is
            // each sprite size at 0.001, so the scale never divides by zero.
            float clampedFov = Mathf.Clamp(playerCamera.fieldOfView, 1f, 179f);
            float halfHeight = ScreenImageDistanceMeters * Mathf.Tan(clampedFov * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * Mathf.Max(0.1f, playerCamera.aspect);
            Vector3 imageSize = image.Sprite.bounds.size;
            imageObject.transform.localScale = new Vector3(
                (halfWidth * 2f) / Mathf.Max(0.001f, imageSize.x),
                (halfHeight * 2f) / Mathf.Max(0.001f, imageSize.y),
                1f
            );

            return imageObject;
        }

        private void ClearScreenOverlays()
        {
            ClearFlashOverlay();
        }

        private void ClearFlashOverlay()
        {
            if (activeFlashOverlay != null)
            {
                UnityEngine.Object.Destroy(activeFlashOverlay);
            }
            activeFlashOverlay = null;
        }

        /// <summary>
        /// Destroys the sprite and texture of every loaded flash image and marks assets as not
        /// loaded, so flashes wait until the next load.
        /// </summary>
        private void ClearScreenImageAssets()
        {
            for (int i = 0; i < flashImages.Count; i++)
            {
                DestroyScreenImageAsset(flashImages[i]);
            }
            flashImages.Clear();
            screenImageAssetsLoaded = false;
        }

        private void DestroyScreenImageAsset(Severity3ScreenImage image)
        {
            if (image == null)
            {
                return;
            }

            if (image.Sprite != null)
            {
                UnityEngine.Object.Destroy(image.Sprite);
            }
            if (image.Texture != null)
            {
                UnityEngine.Object.Destroy(image.Texture);
            }
        }

        private void StartEntitySpawnLoop()
        {
            if (!running || !entitySpawnsEnabled)
            {
                return;
            }

            int loopVersion = ++entitySpawnLoopVersion;
            MelonCoroutines.Start(SpawnEntityImages(loopVersion));
        }

        /// <summary>
        /// Every 10 to 15 real seconds spawns a wave and schedules its removal. A failed or empty
        /// wave just waits for the next timer. Disabling spawns stops this loop by bumping the
        /// version.
        /// </summary>
        private IEnumerator SpawnEntityImages(int thisLoop)
        {
            while (running && thisLoop == entitySpawnLoopVersion)
            {
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(
                    MinimumEntitySpawnDelaySeconds,
                    MaximumEntitySpawnDelaySeconds
                ));

                if (!running || thisLoop != entitySpawnLoopVersion)
                {
                    yield break;
                }

                List<Severity3EntityImage> newWave = SpawnEntityWave();
                if (newWave.Count == 0)
                {
                    continue;
                }

                MelonCoroutines.Start(DespawnEntityWave(newWave));
            }
        }

        /// <summary>
        /// Rescans the image folder, then places 1 to 3 images (Random.Range's integer upper bound
        /// is exclusive, hence the +1). Paths are drawn without replacement until all are used,
        /// then refilled, so with a single image file a three-image wave shows it three times.
        /// </summary>
        private List<Severity3EntityImage> SpawnEntityWave()
        {
            List<Severity3EntityImage> newImages = new List<Severity3EntityImage>();
            RefreshEntityImagePaths();
            if (entityImagePaths.Count == 0)
            {
                if (!loggedMissingEntityImages)
                {
                    loggedMissingEntityImages = true;
                }
                return newImages;
            }
            loggedMissingEntityImages = false;

            Camera playerCamera = Camera.main;
            if (playerCamera == null)
            {
                return newImages;
            }

            int imageCount = UnityEngine.Random.Range(
                MinimumEntityImagesPerSpawn,
                MaximumEntityImagesPerSpawn + 1
            );
            List<Vector3> spawnedPositions = new List<Vector3>();
            List<string> unusedPaths = new List<string>(entityImagePaths);
            for (int i = 0; i < imageCount; i++)
            {
                if (unusedPaths.Count == 0)
                {
                    unusedPaths.AddRange(entityImagePaths);
                }

                int unusedIndex = UnityEngine.Random.Range(0, unusedPaths.Count);
                string imagePath = unusedPaths[unusedIndex];
                unusedPaths.RemoveAt(unusedIndex);
                // Passing the positions placed so far keeps images in one wave at least 0.6 m
                // apart; an image that cannot be placed is skipped, so a wave can be smaller than
                // planned.
                Severity3EntityImage image = SpawnEntityImage(playerCamera, imagePath, spawnedPositions);
                if (image == null)
                {
                    continue;
                }

                newImages.Add(image);
                activeEntityImages.Add(image);
                spawnedPositions.Add(image.GameObject.transform.position);
            }

            return newImages;
        }

        /// <summary>
        /// After the lifetime, removes with a sound only those images still active; ones already
        /// cleared by a stop or disable are skipped.
        /// </summary>
        private IEnumerator DespawnEntityWave(List<Severity3EntityImage> wave)
        {
            yield return new WaitForSecondsRealtime(EntityLifetimeSeconds);

            for (int i = 0; i < wave.Count; i++)
            {
                if (activeEntityImages.Contains(wave[i]))
                {
                    DestroyEntityImage(wave[i], playDisappearSound: true);
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from disk each time it is called, so added or removed .png files take
        /// effect on the next wave; a read error leaves the list empty or partial.
        /// </summary>
        private void RefreshEntityImagePaths()
        {
            entityImagePaths.Clear();
            string folderPath = IO.Path.Combine(ModAssetPaths.Root, EntityImageFolderName);
            try
            {
                IO.Directory.CreateDirectory(folderPath);
                string[] files = IO.Directory.GetFiles(folderPath);
                System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Length; i++)
                {
                    if (System.String.Equals(IO.Path.GetExtension(files[i]), ".png", System.StringComparison.OrdinalIgnoreCase))
                    {
                        entityImagePaths.Add(files[i]);
                    }
                }
                for (int index = 0; index < entityImagePaths.Count; index++)
                {
                    string path = entityImagePaths[index];
                    EntityImageLoaded?.Invoke(IO.Path.GetFileNameWithoutExtension(path), path);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Builds a texture and sprite from the file and places them in the world facing the
        /// camera. Returns null on a decode failure, no valid position or an exception, destroying
        /// what was made so far.
        /// </summary>
        private Severity3EntityImage SpawnEntityImage(
            Camera playerCamera,
            string imagePath,
            List<Vector3> existingPositions
        )
        {
            Texture2D texture = null;
            Sprite sprite = null;
            GameObject gameObject = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Il2CppStructArray<byte> bytes = new Il2CppStructArray<byte>(IO.File.ReadAllBytes(imagePath));
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                texture.name = IO.Path.GetFileNameWithoutExtension(imagePath);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Sets pixels per unit to half the longer side so that side is 2 world units.
                // Example: a 512×256 image gets 256 ppu and shows as 2 × 1 m; the floor of 1 keeps
                // tiny images from dividing by zero.
                float pixelsPerUnit = Mathf.Max(1f, Mathf.Max(texture.width, texture.height) / 2f);
                sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit
                );
                sprite.name = texture.name;

                // Position is chosen after the sprite exists, so a failed placement must also
                // destroy the sprite and texture here.
                if (!TryChooseEntityPosition(playerCamera, existingPositions, out Vector3 position, out float distanceFeet))
                {
                    UnityEngine.Object.Destroy(sprite);
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                gameObject = new GameObject("Schizophrenia Severity 3 Entity");
                gameObject.transform.position = position;
                gameObject.transform.rotation = Quaternion.LookRotation(
                    playerCamera.transform.position - position,
                    Vector3.up
                );

                SpriteRenderer renderer = gameObject.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.sortingOrder = 32767;

                return new Severity3EntityImage
                {
                    GameObject = gameObject,
                    Texture = texture,
                    Sprite = sprite
                };
            }
            catch (System.Exception)
            {
                if (gameObject != null)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                return null;
            }
        }

        /// <summary>
        /// Like the fake-fight picker but without ground or clearance checks: the image floats at
        /// camera height 5 to 10 ft away in a random horizontal direction, backed off 0.3 m from
        /// walls and 0.6 m from other images.
        /// </summary>
        private bool TryChooseEntityPosition(
            Camera playerCamera,
            List<Vector3> existingPositions,
            out Vector3 position,
            out float distanceFeet
        )
        {
            position = Vector3.zero;
            distanceFeet = 0f;

            Vector3 forward = Vector3.ProjectOnPlane(playerCamera.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.001f)
            {
                // Falls back to the raw forward vector when looking straight up or down; it is
                // still flattened again after each rotation below.
                forward = playerCamera.transform.forward;
            }
            forward.Normalize();

            float minimumDistanceMeters = MinimumEntityDistanceFeet * FeetToMeters;
            float maximumDistanceMeters = MaximumEntityDistanceFeet * FeetToMeters;
            Vector3 cameraPosition = playerCamera.transform.position;
            for (int attempt = 0; attempt < EntityPositionAttempts; attempt++)
            {
                Vector3 direction = Quaternion.AngleAxis(
                    UnityEngine.Random.Range(0f, 360f),
                    Vector3.up
                ) * forward;
                direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                float candidateDistance = UnityEngine.Random.Range(minimumDistanceMeters, maximumDistanceMeters);
                float usableDistance = candidateDistance;
                if (TryGetEntityObstructionDistance(playerCamera, direction, candidateDistance, out float obstructionDistance))
                {
                    usableDistance = obstructionDistance - EntityWallClearanceMeters;
                }
                if (usableDistance < minimumDistanceMeters || usableDistance > maximumDistanceMeters)
                {
                    continue;
                }

                Vector3 candidatePosition = cameraPosition + direction * usableDistance;
                bool tooCloseToAnotherImage = false;
                for (int i = 0; i < existingPositions.Count; i++)
                {
                    if (Vector3.Distance(candidatePosition, existingPositions[i]) < EntityMinimumSeparationMeters)
                    {
                        tooCloseToAnotherImage = true;
                        break;
                    }
                }
                if (tooCloseToAnotherImage)
                {
                    continue;
                }

                position = candidatePosition;
                distanceFeet = usableDistance / FeetToMeters;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raycasts out to maximumDistance while skipping hits on the player's own rig, at most 16
        /// times. Example: max 3 m, rig hit at 0.2 m moves the origin 0.23 m on; a wall then 1.5 m
        /// away reports 1.73 m measured from the camera. Returns false when nothing else is hit.
        /// </summary>
        private bool TryGetEntityObstructionDistance(
            Camera playerCamera,
            Vector3 direction,
            float maximumDistance,
            out float obstructionDistance
        )
        {
            obstructionDistance = 0f;
            Vector3 rayOrigin = playerCamera.transform.position;
            const int MaximumIgnoredRigHits = 16;
            const float RayNudgeMeters = 0.03f;
            float traveledDistance = 0f;
            float remainingDistance = maximumDistance;

            for (int hitIndex = 0; hitIndex < MaximumIgnoredRigHits && remainingDistance > 0.01f; hitIndex++)
            {
                if (!Physics.Raycast(
                    rayOrigin,
                    direction,
                    out RaycastHit hit,
                    remainingDistance,
                    EntityRaycastMask,
                    QueryTriggerInteraction.Ignore
                ))
                {
                    return false;
                }

                if (IsPlayerRigCollider(hit.transform, playerCamera.transform))
                {
                    // The 3 cm nudge moves the origin past the rig collider so the next cast does
                    // not hit it again.
                    float advanceDistance = hit.distance + RayNudgeMeters;
                    rayOrigin += direction * advanceDistance;
                    traveledDistance += advanceDistance;
                    remainingDistance = maximumDistance - traveledDistance;
                    continue;
                }

                obstructionDistance = traveledDistance + hit.distance;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats anything sharing the camera's root transform, or above or below the camera in the
        /// hierarchy, as part of the player's rig.
        /// </summary>
        private bool IsPlayerRigCollider(Transform hitTransform, Transform cameraTransform)
        {
            if (hitTransform == null || cameraTransform == null)
            {
                return false;
            }

            return hitTransform == cameraTransform
                || hitTransform.IsChildOf(cameraTransform)
                || cameraTransform.IsChildOf(hitTransform)
                || hitTransform.root == cameraTransform.root;
        }

        /// <summary>
        /// Does nothing for an image that is not active, so repeated calls are harmless. The world
        /// position is read before the object is destroyed so the disappear sound plays where the
        /// image was.
        /// </summary>
        private void DestroyEntityImage(Severity3EntityImage image, bool playDisappearSound = false)
        {
            if (image == null || !activeEntityImages.Contains(image))
            {
                return;
            }

            Vector3 soundPosition = image.GameObject != null ? image.GameObject.transform.position : Vector3.zero;

            if (image.GameObject != null)
            {
                UnityEngine.Object.Destroy(image.GameObject);
            }
            if (image.Sprite != null)
            {
                UnityEngine.Object.Destroy(image.Sprite);
            }
            if (image.Texture != null)
            {
                UnityEngine.Object.Destroy(image.Texture);
            }

            activeEntityImages.Remove(image);

            // Sounds play only when the caller asks and the setting allows; with no clips loaded
            // the image vanishes silently.
            if (!playDisappearSound || !disappearSoundsEnabled)
            {
                return;
            }

            if (disappearAudioClips.Count == 0)
            {
                if (!loggedMissingEntityAudio)
                {
                    loggedMissingEntityAudio = true;
                }
                return;
            }

            AudioClip selectedClip = disappearAudioClips[UnityEngine.Random.Range(0, disappearAudioClips.Count)];
            PlayDisappearAudioAt(selectedClip, soundPosition, developerInitiated: false);
        }

        /// <summary>
        /// Plays at a world point under the "Severity3Entity" category, which the entity clear and
        /// disable paths fade out; the audible range is 7.62 m.
        /// </summary>
        private void PlayDisappearAudioAt(
            AudioClip clip,
            Vector3 soundPosition,
            bool developerInitiated
        )
        {
            if (clip == null)
            {
                return;
            }

            SchizophreniaAudio.PlayAtPoint(
                clip,
                soundPosition,
                Audio.NPCVocals,
                audioplaceratio.GetPlaybackVolume(),
                UnityEngine.Random.Range(0.9f, 1.1f),
                1f,
                DisappearSoundMaxDistanceMeters,
                "Severity3Entity"
            );
            audioplaceratio.IgnoreMixWhileClipPlays(clip);
        }

        /// <summary>
        /// Starts at most one loop: skipped while not running, disabled, still loading, already
        /// looping, or with no clips.
        /// </summary>
        private void StartHeadAudioLoop()
        {
            if (!running || !headAudioEnabled || audioLoading || headAudioLoopActive || headAudioClips.Count == 0)
            {
                return;
            }

            headAudioLoopActive = true;
            int loopVersion = ++headAudioLoopVersion;
            MelonCoroutines.Start(PlayHeadAudioContinuously(loopVersion));
        }

        /// <summary>
        /// Plays random clips back to back, waiting each clip's length (at least 0.1 s) on real
        /// time before the next. A repeated pick moves to the next index: with 3 clips and last
        /// index 2, rolling 2 plays 0.
        /// </summary>
        private IEnumerator PlayHeadAudioContinuously(int thisLoop)
        {
            while (running && thisLoop == headAudioLoopVersion)
            {
                if (headAudioClips.Count == 0)
                {
                    // This wait uses scaled time, unlike the other waits here, so it stretches
                    // when the game's time scale is lowered.
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                int clipIndex = UnityEngine.Random.Range(0, headAudioClips.Count);
                if (headAudioClips.Count > 1 && clipIndex == previousHeadAudioClipIndex)
                {
                    clipIndex = (clipIndex + 1) % headAudioClips.Count;
                }
                previousHeadAudioClipIndex = clipIndex;

                AudioClip clip = headAudioClips[clipIndex];
                if (clip == null)
                {
                    yield return null;
                    continue;
                }

                SchizophreniaAudio.Play2D(
                    clip,
                    Audio.InHead,
                    audioplaceratio.GetPlaybackVolume(),
                    1f,
                    "Severity3Head"
                );
                audioplaceratio.IgnoreMixWhileClipPlays(clip);

                yield return new WaitForSecondsRealtime(Mathf.Max(0.1f, clip.length));
            }
        }

        /// <summary>
        /// Builds a global volume once and reuses it while it and its profile exist; the priority
        /// of 10000 lets it override other volumes, and the weight starts at 0 so BeginVisuals
        /// fades it in. DontDestroyOnLoad keeps it across scene changes.
        /// </summary>
        private bool EnsureVolume()
        {
            if (severity3Volume != null && severity3Volume.profile != null)
            {
                return true;
            }

            GameObject gameObject = new GameObject(VolumeObjectName);
            UnityEngine.Object.DontDestroyOnLoad(gameObject);

            severity3Volume = gameObject.AddComponent<Volume>();
            severity3Volume.isGlobal = true;
            severity3Volume.priority = 10000f;
            severity3Volume.weight = 0f;

            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "Schizophrenia Severity 3 Color Volume Profile";
            severity3Volume.profile = profile;

            // Raises contrast, lowers saturation and multiplies the image by a red-leaning tint;
            // each needs overrideState set or the volume would not apply it.
            ColorAdjustments colorAdjustments = profile.Add<ColorAdjustments>(true);
            colorAdjustments.contrast.overrideState = true;
            colorAdjustments.contrast.value = Severity3Contrast;
            colorAdjustments.saturation.overrideState = true;
            colorAdjustments.saturation.value = Severity3Saturation;
            colorAdjustments.colorFilter.overrideState = true;
            colorAdjustments.colorFilter.value = Severity3RedTint;

            return true;
        }

        /// <summary>
        /// Lerps from the weight at the start toward the target over 5 s of unscaled time. Example:
        /// fading out from 0.4 goes 0.4 to 0 over the full 5 s. A newer transition stops this one
        /// without writing its final value.
        /// </summary>
        private IEnumerator FadeVolumeWeight(float targetWeight, int thisTransition)
        {
            float startWeight = severity3Volume.weight;
            float elapsed = 0f;

            while (elapsed < TransitionDurationSeconds && thisTransition == transitionVersion)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / TransitionDurationSeconds);
                severity3Volume.weight = Mathf.Lerp(startWeight, targetWeight, t);
                yield return null;
            }

            if (thisTransition == transitionVersion && severity3Volume != null)
            {
                severity3Volume.weight = targetWeight;
            }
        }


        /// <summary>
        /// Objects owned by one world-placed entity image, destroyed together by
        /// DestroyEntityImage.
        /// </summary>
        private sealed class Severity3EntityImage
        {
            public GameObject GameObject;
            public Texture2D Texture;
            public Sprite Sprite;
        }

        /// <summary>
        /// One decoded flash image; its path is kept with the texture and sprite that
        /// ClearScreenImageAssets frees.
        /// </summary>
        private sealed class Severity3ScreenImage
        {
            public string Path;
            public Texture2D Texture;
            public Sprite Sprite;
        }
    }
}
