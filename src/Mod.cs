/*
 * Runs a BONELAB mod that moves the player through timed stages of simulated psychosis and exposes
 * the controls for them in BoneMenu. A coroutine waits out a normal period, then climbs severity
 * 1, 2, 3 before hopping randomly between the three levels. SetSeverity hands each level to its
 * own controller object, stopping the old one and starting the new one. Every running cycle
 * carries a copy of timerVersion, and bumping that shared counter ends the cycle at its next
 * check. Menu actions such as the toggle, "Take Your Meds" and the developer buttons work by
 * bumping the version and resetting to severity 0, sometimes starting a fresh cycle afterwards.
 * While the mod is on, game music volume is held at zero every frame and restored when it is
 * turned off or unloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using Il2CppSLZ.Marrow.Audio;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using Schizophrenia.Severitys;
using UnityEngine;

[assembly: MelonInfo(typeof(Schizophrenia.SchizophreniaMod), "Schizophrenia", "1.0.0", null)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Schizophrenia;

/// <summary>
/// MelonLoader entry point, which owns the menu, the severity state machine and the music mute.
/// </summary>
public class SchizophreniaMod : MelonMod
{
    /// <summary>
    /// Pages are kept as fields because the clip and image loaded handlers add buttons to them
    /// after the menu is built; each handler returns early while its page is still null.
    /// </summary>
    private Page schizophreniaPage;
    private Page spatialSoundOptionsPage;
    private Page headSoundOptionsPage;
    private Page entitySoundOptionsPage;
    private Page medicationSoundOptionsPage;
    private Page severity3HeadSoundOptionsPage;
    private Page severity3DisappearSoundOptionsPage;
    private Page entityImageOptionsPage;
    private Page severity3EntityImageOptionsPage;
    /// <summary>
    /// Keys carry a category prefix such as "Audio2|" plus the clip name, compared
    /// case-insensitively, so a refresh that raises the same clip again adds no duplicate button. A
    /// clip with the same name in two categories still gets a button in each.
    /// </summary>
    private readonly HashSet<string> registeredSoundOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by image path rather than display name, so two files with the same name in different
    /// folders both get buttons.
    /// </summary>
    private readonly HashSet<string> registeredEntityImageOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> registeredSeverity3EntityImageOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private bool schizophreniaEnabled;
    private bool severity1AudioEnabled = true;
    private bool severityDelusionsEnabled = true;
    private bool gameMusicMuteEnabled = true;
    private bool medicationSoundEnabled = true;
    /// <summary>
    /// -1 means no delusion has been shown yet, so the first random pick is never rerolled.
    /// </summary>
    private int previousDelusionIndex = -1;

    /// <summary>
    /// 0 is normal, and 1 to 3 are the active severity levels.
    /// </summary>
    private int currentSeverity;
    /// <summary>
    /// Time.time at which the current severity is expected to end; it is moved together with the
    /// developer timer shift and read by GetCurrentSeveritySecondsRemaining.
    /// </summary>
    private float currentSeverityEndTime;
    /// <summary>
    /// Normal periods last between 300 and 900 seconds, and severity periods between 300 and 600
    /// seconds.
    /// </summary>
    private const float MinimumNormalcyDurationSeconds = 5.0f * 60.0f;
    private const float MaximumNormalcyDurationSeconds = 15.0f * 60.0f;
    private const float MinimumSeverityDurationSeconds = 5.0f * 60.0f;
    private const float MaximumSeverityDurationSeconds = 10.0f * 60.0f;
    /// <summary>
    /// Guards StartSeverityCycle against a second concurrent cycle; ResetToNormal clears it so a
    /// new cycle can be started after the version bump.
    /// </summary>
    private bool timerRunning;
    /// <summary>
    /// Each cycle coroutine captures this value when it starts and stops as soon as it no longer
    /// matches, so incrementing it ends any running cycle.
    /// </summary>
    private int timerVersion;
    /// <summary>
    /// Developer shifts accumulate here until the waiting coroutine applies them after its next
    /// one-second step, so several presses within a second add up.
    /// </summary>
    private float pendingSeverityTimeAdjustmentSeconds;
    private BoolElement schizophreniaToggleElement;
    private bool originalMusicVolumeCaptured;
    private bool musicMuteFailureLogged;
    private float originalMusicVolume;

    /// <summary>
    /// ShowSeverityDelusion picks one of these entries at random, never the same index twice in a
    /// row.
    /// </summary>
    private static readonly string[] Delusions =
    {
        "The object you touched made you unclean before the Holy Lamb of God",
        "They are coming for you now",
        "Demons are possessing you",
        "They are all watching you",
        "The chip the CIA put inside your brain is making this happen",
        "They live inside the walls around you",
        "They all can see you",
        "Run before they catch you for eternity",
        "Your family is conspiring against you",
        "Blood is needed for your true repentance",
        "Medication only makes it worse",
        "Don't stand still, they can see you that way",
        "Breathe quiet, they can hear you",
        "Beings are here",
        "Never close your eyes, they move when you don't look"
    };

    private severities1 severities1;
    private severities2 severities2;
    private severities3 severities3;

    public override void OnInitializeMelon()
    {
        severities1 = new severities1();
        severities2 = new severities2();
        // The severity 3 controller is given the severity 2 instance.
        severities3 = new severities3(severities2);
        fightprotector.Initialize(HarmonyInstance);
        // These severity 3 handlers are subscribed before the menu exists, but the loads that
        // raise them run after CreateBoneMenu, so the target pages are already created.
        severities3.HeadAudioClipLoaded += AddSeverity3SpecificSoundOption;
        severities3.DisappearAudioClipLoaded += AddSeverity3DisappearSoundOption;
        severities3.EntityImageLoaded += AddSeverity3EntityImageOption;
        CreateBoneMenu();
        // Ends any severity 3 NPC wave when a level unloads.
        Hooking.OnLevelUnloaded += StopSeverity3FakeFight;

        // Initial clip loads raise the AudioClipLoaded events, which fill the "Initiate Specific
        // Sound" pages with one button per clip.
        severities2.LoadAudioFiles();
        severities3.LoadAudioFiles();
        severities3.LoadEntityEventAudioFiles();

        if (schizophreniaEnabled)
        {
            StartSeverityCycle();
        }
    }

    public override void OnUpdate()
    {
        // Both audio helpers are ticked every frame, whether or not the mod is enabled.
        audioplaceratio.Update();
        SchizophreniaAudio.Update();

        // Muting is reapplied every frame rather than once, so anything that raises the music
        // volume again is pushed back to zero.
        if (schizophreniaEnabled && gameMusicMuteEnabled)
            KeepGameMusicMuted();

        // Severity controllers are ticked every frame whatever the current severity.
        severities2?.Update();
        severities3?.Update();
    }

    public override void OnDeinitializeMelon()
    {
        // Unsubscribes, stops the fake fight and puts the captured music volume back, so nothing
        // keeps running or stays muted after the mod shuts down.
        Hooking.OnLevelUnloaded -= StopSeverity3FakeFight;
        severities3?.StopFakeFightNow();
        RestoreGameMusicVolume();
    }

    private void StopSeverity3FakeFight()
    {
        severities3?.StopFakeFightNow();
    }

    private void CreateBoneMenu()
    {
        // Each letter is wrapped in its own rich-text color tag to build the menu title.
        const string titleLabel = "<color=#FF0000>S</color><color=#FF7F00>c</color><color=#FFFF00>h</color><color=#00FF00>i</color><color=#00FFFF>z</color><color=#4DB8FF>o</color><color=#8B00FF>p</color><color=#FF0000>h</color><color=#FF7F00>r</color><color=#FFFF00>e</color><color=#00FF00>n</color><color=#00FFFF>i</color><color=#8B00FF>a</color>";

        schizophreniaPage = Page.Root.CreatePage(titleLabel);

        // The element is kept so StartDevelopmentSeverity can flip the visible toggle when it
        // turns the mod on.
        schizophreniaToggleElement =
            schizophreniaPage.CreateBool("Schizophrenia", Color.white, schizophreniaEnabled, ToggleSchizophrenia);

        schizophreniaPage.CreateFunction("Take Your Meds", Color.white, TakeYourMeds);

        Page developerPage = schizophreniaPage.CreatePage("Developer Options");
        Page severityPage = developerPage.CreatePage("Severity Controls");
        severityPage.CreateFunction("Start Severity 1 Now", Color.white, () => StartDevelopmentSeverity(1));
        severityPage.CreateFunction("Start Severity 2 Now", Color.white, () => StartDevelopmentSeverity(2));
        severityPage.CreateFunction("Start Severity 3 Now", Color.white, () => StartDevelopmentSeverity(3));
        severityPage.CreateFunction("Return to Normal", Color.white, RestartNormalCycleNow);
        // A negative shift shortens the remaining wait: "Advance" passes -30 and "Rewind" passes
        // +30.
        severityPage.CreateFunction("Advance Severity Timer 30 Seconds", Color.white, () => ShiftCurrentSeverityTimer(-30.0f));
        severityPage.CreateFunction("Rewind Severity Timer 30 Seconds", Color.white, () => ShiftCurrentSeverityTimer(30.0f));

        Page globalEffectsPage = developerPage.CreatePage("Global Effects");
        globalEffectsPage.CreateBool("Severity Delusion Notifications", Color.white, severityDelusionsEnabled, SetSeverityDelusionsEnabled);
        globalEffectsPage.CreateBool("Mute Game OST While Mod Is On", Color.white, gameMusicMuteEnabled, SetGameMusicMuteEnabled);
        globalEffectsPage.CreateBool("Audio4 on Take Your Meds", Color.white, medicationSoundEnabled, SetMedicationSoundEnabled);
        // Falls back to severity 1 when nothing is active, and passes force so it fires even when
        // delusion notifications are switched off.
        globalEffectsPage.CreateFunction("Send Random Delusion Now", Color.white, () => ShowSeverityDelusion(currentSeverity > 0 ? currentSeverity : 1, true));
        globalEffectsPage.CreateFunction("Play Random Audio4 Medication Sound Now", Color.white, () => severities2.PlayMedicationSound());
        globalEffectsPage.CreateFunction("Fade Out All Mod Audio Now", Color.white, () => SchizophreniaAudio.FadeOutCurrent());
        globalEffectsPage.CreateFunction("Clear All Severity Entities Now", Color.white, ClearAllSeverityEntities);

        Page severity1FeaturesPage = developerPage.CreatePage("Severity 1 Features");
        severity1FeaturesPage.CreateBool("Automatic NPC Audio", Color.white, severity1AudioEnabled, ToggleSeverity1Audio);
        severity1FeaturesPage.CreateFunction("Play Random NPC Sound Now", Color.white, () => severities1.PlayRandomNpcSoundNow());
        severity1FeaturesPage.CreateFunction("Play Ford Big Pain Now", Color.white, () => severities1.PlayFordBigPainNow());

        Page severity2FeaturesPage = developerPage.CreatePage("Severity 2 Features");
        // Each feature toggle starts its menu value at true and forwards changes straight to the
        // controller's setter.
        severity2FeaturesPage.CreateBool("Contrast / Saturation", Color.white, true, severities2.SetVisualsEnabled);
        severity2FeaturesPage.CreateBool("Radial Menu: Error", Color.white, true, severities2.SetRadialMenuErrorEnabled);
        severity2FeaturesPage.CreateBool("NO ESCAPE Clipboards", Color.white, true, severities2.SetClipboardMessageEnabled);
        severity2FeaturesPage.CreateBool("Audio (Around You)", Color.white, true, severities2.SetSpatialAudioEnabled);
        severity2FeaturesPage.CreateBool("Audio1 (Inside Your Head)", Color.white, true, severities2.SetHeadAudioEnabled);
        severity2FeaturesPage.CreateBool("Severity 2 Entity Images", Color.white, true, severities2.SetEntityImagesEnabled);
        severity2FeaturesPage.CreateBool("Audio2 on Entity Disappear", Color.white, true, severities2.SetEntityAudioEnabled);
        severity2FeaturesPage.CreateFunction("Play Random Audio Sound Now", Color.white, () => severities2.PlayRandomSpatialSoundNow());
        severity2FeaturesPage.CreateFunction("Play Random Audio1 Sound Now", Color.white, () => severities2.PlayRandomHeadSoundNow());
        severity2FeaturesPage.CreateFunction("Play Random Audio2 Sound Now", Color.white, () => severities2.PlayRandomEntitySoundNow());
        severity2FeaturesPage.CreateFunction("Spawn Severity 2 Entity Now", Color.white, () => severities2.SpawnEntityImageForDeveloper());
        severity2FeaturesPage.CreateFunction("Apply NO ESCAPE to Clipboards Now", Color.white, () => severities2.ApplyClipboardMessageNow());

        Page severity3FeaturesPage = developerPage.CreatePage("Severity 3 Features");
        severity3FeaturesPage.CreateBool("Contrast / Saturation / Red Tint", Color.white, true, severities3.SetVisualsEnabled);
        severity3FeaturesPage.CreateBool("Radial Menu: NO ESCAPE FOR YOU", Color.white, true, severities3.SetRadialMenuWordsEnabled);
        severity3FeaturesPage.CreateBool("Continuous Audio5 In-Head", Color.white, true, severities3.SetHeadAudioEnabled);
        severity3FeaturesPage.CreateBool("Severity 3 Entity Waves", Color.white, true, severities3.SetEntitySpawnsEnabled);
        severity3FeaturesPage.CreateBool("Automatic NPC Waves (30-60 sec)", Color.white, true, severities3.SetNpcWavesEnabled);
        severity3FeaturesPage.CreateBool("Audio3 Disappear Sounds", Color.white, true, severities3.SetDisappearSoundsEnabled);
        severity3FeaturesPage.CreateBool("Automatic Flash Images (5-15 sec)", Color.white, true, severities3.SetFlashImagesEnabled);
        severity3FeaturesPage.CreateFunction("Flash Menu Phrase Now", Color.white, () => severities3.FlashMenuPhraseNow());
        severity3FeaturesPage.CreateFunction("Play Random Audio5 Sound Now", Color.white, () => severities3.PlayRandomHeadSoundNow());
        severity3FeaturesPage.CreateFunction("Spawn Severity 3 Entity Wave Now", Color.white, () => severities3.SpawnEntityWaveNow());
        severity3FeaturesPage.CreateFunction("Play Random Audio3 Sound Now", Color.white, () => severities3.PlayRandomDisappearSoundNow());
        severity3FeaturesPage.CreateFunction("Flash Random Image Now", Color.white, () => severities3.FlashRandomImageNow());
        severity3FeaturesPage.CreateFunction("Start NPC Wave Now", Color.white, () => severities3.StartFakeFightNow());
        severity3FeaturesPage.CreateFunction("Stop / Clear NPC Wave Now", Color.white, () => severities3.StopFakeFightNow());

        Page initiateSpecificEntityPage = developerPage.CreatePage("Initiate Specific Entity");
        entityImageOptionsPage = initiateSpecificEntityPage.CreatePage("Severity 2 PNGs (entities)");
        entityImageOptionsPage.CreateFunction("Load / Refresh Severity 2 Entity List", Color.white,
            () => severities2.LoadEntityImageOptions());
        severity3EntityImageOptionsPage = initiateSpecificEntityPage.CreatePage("Severity 3 PNGs (entities1)");
        severity3EntityImageOptionsPage.CreateFunction("Load / Refresh Severity 3 Entity List", Color.white,
            () => severities3.LoadEntityImageOptions());

        Page initiateSpecificSoundPage = developerPage.CreatePage("Initiate Specific Sound");
        initiateSpecificSoundPage.CreateFunction("Load / Refresh All Sound Lists", Color.white,
            RefreshSpecificSoundList);
        spatialSoundOptionsPage = initiateSpecificSoundPage.CreatePage("Audio (Around You)");
        headSoundOptionsPage = initiateSpecificSoundPage.CreatePage("Audio1 (Inside Your Head)");
        entitySoundOptionsPage = initiateSpecificSoundPage.CreatePage("Audio2 (Severity 2 Entity Sounds)");
        medicationSoundOptionsPage = initiateSpecificSoundPage.CreatePage("Audio4 (Medication UI Sounds)");
        severity3DisappearSoundOptionsPage = initiateSpecificSoundPage.CreatePage("Audio3 (Severity 3 Disappear Sounds)");
        severity3HeadSoundOptionsPage = initiateSpecificSoundPage.CreatePage("Audio5 (Severity 3 In-Head)");

        // Severity 2 handlers are attached only after every sound and image page above exists, and
        // the image lists are loaded right away to fill the entity pages.
        severities2.AudioClipLoaded += AddSpecificSoundOption;
        severities2.EntityAudioClipLoaded += AddEntitySoundOption;
        severities2.MedicationAudioClipLoaded += AddMedicationSoundOption;
        severities2.EntityImageLoaded += AddEntityImageOption;
        severities2.LoadEntityImageOptions();
        severities3.LoadEntityImageOptions();
    }

    /// <summary>
    /// Routes a severity 2 clip either to the in-head page or to the spatial page based on
    /// playInsideHead, and uses a matching key prefix so the same clip can appear on both.
    /// </summary>
    private void AddSpecificSoundOption(AudioClip clip, bool playInsideHead)
    {
        if (clip == null)
        {
            return;
        }

        string categoryPrefix = playInsideHead ? "Audio1|" : "Audio|";
        string soundOptionKey = categoryPrefix + clip.name;
        // HashSet.Add returns false for a key already seen, which is how repeated loads avoid
        // duplicate buttons.
        if (!registeredSoundOptions.Add(soundOptionKey))
        {
            return;
        }

        Page targetPage = playInsideHead ? headSoundOptionsPage : spatialSoundOptionsPage;
        if (targetPage == null)
        {
            return;
        }

        // The lambda captures this clip and flag, so each button replays exactly the clip it was
        // created for.
        targetPage.CreateFunction(clip.name, Color.white,
            () => severities2.PlaySpecificSound(clip, playInsideHead));
    }

    /// <summary>
    /// Same register-once pattern as the spatial and in-head options, for severity 2 entity clips
    /// under the "Audio2|" prefix.
    /// </summary>
    private void AddEntitySoundOption(AudioClip clip)
    {
        if (clip == null || entitySoundOptionsPage == null)
        {
            return;
        }

        string soundOptionKey = "Audio2|" + clip.name;
        if (!registeredSoundOptions.Add(soundOptionKey))
        {
            return;
        }

        entitySoundOptionsPage.CreateFunction(clip.name, Color.white,
            () => severities2.PlaySpecificEntitySound(clip));
    }

    /// <summary>
    /// Same pattern for medication clips under the "Audio4|" prefix; these are the clips
    /// PlayMedicationSound draws from when medication is taken.
    /// </summary>
    private void AddMedicationSoundOption(AudioClip clip)
    {
        if (clip == null || medicationSoundOptionsPage == null)
        {
            return;
        }

        string soundOptionKey = "Audio4|" + clip.name;
        if (!registeredSoundOptions.Add(soundOptionKey))
        {
            return;
        }

        medicationSoundOptionsPage.CreateFunction(clip.name, Color.white,
            () => severities2.PlaySpecificMedicationSound(clip));
    }

    /// <summary>
    /// Raised by severity 3 for in-head clips, which are registered under "Audio5|".
    /// </summary>
    private void AddSeverity3SpecificSoundOption(AudioClip clip)
    {
        if (clip == null || severity3HeadSoundOptionsPage == null)
        {
            return;
        }

        string soundOptionKey = "Audio5|" + clip.name;
        if (!registeredSoundOptions.Add(soundOptionKey))
        {
            return;
        }

        severity3HeadSoundOptionsPage.CreateFunction(clip.name, Color.white,
            () => severities3.PlaySpecificHeadSound(clip));
    }

    /// <summary>
    /// Raised by severity 3 for disappear clips, which are registered under "Audio3|".
    /// </summary>
    private void AddSeverity3DisappearSoundOption(AudioClip clip)
    {
        if (clip == null || severity3DisappearSoundOptionsPage == null)
        {
            return;
        }

        string soundOptionKey = "Audio3|" + clip.name;
        if (!registeredSoundOptions.Add(soundOptionKey))
        {
            return;
        }

        severity3DisappearSoundOptionsPage.CreateFunction(clip.name, Color.white,
            () => severities3.PlaySpecificDisappearSoundNow(clip));
    }

    /// <summary>
    /// Reloads every clip folder. Clips already registered are skipped by the key check, so only
    /// new files add buttons.
    /// </summary>
    private void RefreshSpecificSoundList()
    {
        severities2.LoadAudioFiles();
        severities3.LoadAudioFiles();
        severities3.LoadEntityEventAudioFiles();
    }

    /// <summary>
    /// Adds a spawn button for one severity 2 entity image. The path is the identity, and the
    /// display name falls back to the file name without extension, so "entities/ghost.png" shows as
    /// "ghost".
    /// </summary>
    private void AddEntityImageOption(string imageName, string imagePath)
    {
        if (string.IsNullOrEmpty(imagePath) || entityImageOptionsPage == null)
        {
            return;
        }

        if (!registeredEntityImageOptions.Add(imagePath))
        {
            return;
        }

        string displayName = string.IsNullOrEmpty(imageName)
            ? Path.GetFileNameWithoutExtension(imagePath)
            : imageName;
        entityImageOptionsPage.CreateFunction(displayName, Color.white,
            () => severities2.SpawnSpecificEntityImageForDeveloper(imagePath));
    }

    /// <summary>
    /// Severity 3 counterpart of AddEntityImageOption, with its own set so the same path can appear
    /// under both severities.
    /// </summary>
    private void AddSeverity3EntityImageOption(string imageName, string imagePath)
    {
        if (string.IsNullOrEmpty(imagePath) || severity3EntityImageOptionsPage == null)
        {
            return;
        }

        if (!registeredSeverity3EntityImageOptions.Add(imagePath))
        {
            return;
        }

        string displayName = string.IsNullOrEmpty(imageName)
            ? Path.GetFileNameWithoutExtension(imagePath)
            : imageName;
        severity3EntityImageOptionsPage.CreateFunction(displayName, Color.white,
            () => severities3.SpawnSpecificEntityImageNow(imagePath));
    }

    /// <summary>
    /// The flag always updates, but the severity 1 controller is only started or stopped when
    /// severity 1 is active now; otherwise SetSeverity reads the flag on the next entry.
    /// </summary>
    private void ToggleSeverity1Audio(bool enabled)
    {
        severity1AudioEnabled = enabled;

        if (currentSeverity != 1)
        {
            return;
        }

        // Restarts with the time left in the current period, never less than one second.
        if (enabled)
            severities1?.Start(GetCurrentSeveritySecondsRemaining());
        else
            severities1?.Stop();
    }

    private void SetSeverityDelusionsEnabled(bool enabled)
    {
        severityDelusionsEnabled = enabled;
    }

    /// <summary>
    /// Muting applies only while the mod is also on; turning this off, or changing it while the mod
    /// is off, restores the captured volume.
    /// </summary>
    private void SetGameMusicMuteEnabled(bool enabled)
    {
        gameMusicMuteEnabled = enabled;

        if (enabled && schizophreniaEnabled)
        {
            KeepGameMusicMuted();
            return;
        }

        RestoreGameMusicVolume();
    }

    private void SetMedicationSoundEnabled(bool enabled)
    {
        medicationSoundEnabled = enabled;
    }

    /// <summary>
    /// The version bump ends the running cycle, and ResetToNormal clears timerRunning so
    /// StartSeverityCycle can begin a fresh normal period.
    /// </summary>
    private void RestartNormalCycleNow()
    {
        timerVersion++;
        pendingSeverityTimeAdjustmentSeconds = 0.0f;
        ResetToNormal();

        if (schizophreniaEnabled)
        {
            StartSeverityCycle();
        }
    }

    /// <summary>
    /// Removes entities from both severity 2 and severity 3 without changing the current severity.
    /// </summary>
    private void ClearAllSeverityEntities()
    {
        severities2?.DismissEntityForMedication();
        severities3?.ClearEntityImagesNow();
    }

    /// <summary>
    /// The version bump in both branches makes any running cycle exit at its next check.
    /// </summary>
    private void ToggleSchizophrenia(bool enabled)
    {
        schizophreniaEnabled = enabled;
        timerVersion++;

        if (schizophreniaEnabled)
        {
            if (gameMusicMuteEnabled)
                KeepGameMusicMuted();

            // ResetToNormal must come before StartSeverityCycle, because it clears timerRunning,
            // which would otherwise block the new cycle.
            ResetToNormal();
            StartSeverityCycle();
        }
        else
        {
            // Turning off stops the fake fight, restores music, dismisses entities and fades mod
            // audio before dropping to severity 0.
            severities3?.StopFakeFightNow();
            RestoreGameMusicVolume();
            severities2?.DismissEntityForMedication();
            SchizophreniaAudio.FadeOutCurrent();
            ResetToNormal();
        }
    }

    /// <summary>
    /// The first call stores the current music volume, and later calls only re-zero it. The
    /// captured value therefore stays the pre-mute volume until RestoreGameMusicVolume clears the
    /// flag.
    /// </summary>
    private void KeepGameMusicMuted()
    {
        try
        {
            if (!originalMusicVolumeCaptured)
            {
                originalMusicVolume = Audio3dManager.audio_Music;
                originalMusicVolumeCaptured = true;
            }

            // SetMusicVolume is skipped when the volume is already zero, which keeps the per-frame
            // call cheap.
            if (Audio3dManager.audio_Music != 0)
                Audio.SetMusicVolume(0);
        }
        catch (Exception)
        {
            if (!musicMuteFailureLogged)
            {
                musicMuteFailureLogged = true;
            }
        }
    }

    /// <summary>
    /// Does nothing unless a volume was captured, so it can be called freely from toggles and
    /// shutdown.
    /// </summary>
    private void RestoreGameMusicVolume()
    {
        if (!originalMusicVolumeCaptured)
        {
            return;
        }

        try
        {
            // The volume is written back to the field directly rather than through SetMusicVolume.
            Audio3dManager.audio_Music = originalMusicVolume;
        }
        catch (Exception)
        {
        }
        finally
        {
            // The flag is cleared even if the write throws, so the next mute captures the volume
            // again.
            originalMusicVolumeCaptured = false;
        }
    }

    /// <summary>
    /// Only one normal cycle may run at a time; ResetToNormal or StartDevelopmentSeverity decides
    /// when this flag is free or taken.
    /// </summary>
    private void StartSeverityCycle()
    {
        if (timerRunning)
        {
            return;
        }

        timerRunning = true;
        MelonCoroutines.Start(SeverityCycle(timerVersion));
    }

    /// <summary>
    /// Waits out a normal period, enters severity 1, then climbs 1 to 2 to 3. After reaching 3 it
    /// picks a different random level for each following period. For example, the ladder runs 1, 2,
    /// 3, and then from 3 the next level is 1 or 2.
    /// </summary>
    private IEnumerator SeverityCycle(int thisTimerVersion)
    {
        float normalcyDuration = RandomNormalcyDuration();
        // The label names the level about to start, which is only used in the countdown log.
        yield return WaitForDuration(normalcyDuration, thisTimerVersion, "Severity 1");

        if (!IsCurrentCycle(thisTimerVersion))
        {
            yield break;
        }

        float currentSeverityDuration = RandomSeverityDuration();
        SetSeverity(1, currentSeverityDuration);

        int nextSeverity = 2;
        bool randomFluctuationStarted = false;

        while (true)
        {
            // Every wait re-checks the version, so toggling, medication or a developer action ends
            // this loop without touching the new state.
            yield return WaitForDuration(currentSeverityDuration, thisTimerVersion,
                $"Severity {nextSeverity}");
            if (!IsCurrentCycle(thisTimerVersion))
            {
                yield break;
            }

            int activeSeverity = nextSeverity;
            currentSeverityDuration = RandomSeverityDuration();
            SetSeverity(activeSeverity, currentSeverityDuration);

            // Once level 3 is reached the flag locks in, so the ladder never restarts within this
            // cycle.
            if (!randomFluctuationStarted && activeSeverity < 3)
            {
                nextSeverity = activeSeverity + 1;
            }
            else
            {
                randomFluctuationStarted = true;
                nextSeverity = RandomDifferentSeverity(activeSeverity);
            }
        }
    }

    /// <summary>
    /// Waits in steps of at most one second so cancellation and developer shifts are noticed
    /// quickly. For example, a 2.5 second wait runs steps of 1, 1 and 0.5, and logs the countdown
    /// after each step that leaves time remaining.
    /// </summary>
    private IEnumerator WaitForDuration(float duration, int thisTimerVersion, string targetSeverity)
    {
        float remainingTime = duration;
        if (!string.IsNullOrEmpty(targetSeverity))
        {
            MelonLogger.Msg($"[Schizophrenia][Timer] {targetSeverity} in {FormatCountdown(remainingTime)}.");
        }

        while (remainingTime > 0.0f && IsCurrentCycle(thisTimerVersion))
        {
            float waitDuration = Mathf.Min(1.0f, remainingTime);
            yield return new WaitForSeconds(waitDuration);
            remainingTime -= waitDuration;

            // Shifts are only applied during an active severity. A pending -30 with 100 seconds
            // left leaves 70, and a shift larger than the time left clamps it to 0 and ends the
            // wait.
            if (IsCurrentCycle(thisTimerVersion) && currentSeverity > 0 && pendingSeverityTimeAdjustmentSeconds != 0.0f)
            {
                float adjustment = pendingSeverityTimeAdjustmentSeconds;
                if (currentSeverity == 1)
                {
                    // The severity 1 controller is told about the shift too, so its own schedule
                    // keeps pace with the new end of the period.
                    severities1?.AdjustSeverityDuration(adjustment);
                }

                remainingTime = Mathf.Max(0.0f, remainingTime + adjustment);
                pendingSeverityTimeAdjustmentSeconds = 0.0f;
                MelonLogger.Msg($"[Schizophrenia][Timer] Developer adjustment applied; {targetSeverity} in {FormatCountdown(remainingTime)}.");
            }

            if (!string.IsNullOrEmpty(targetSeverity) && remainingTime > 0.0f)
            {
                MelonLogger.Msg($"[Schizophrenia][Timer] {targetSeverity} in {FormatCountdown(remainingTime)}.");
            }
        }
    }

    /// <summary>
    /// Rounds up to whole seconds and clamps negatives to zero, so 125.2 becomes "02:06" and -3
    /// becomes "00:00".
    /// </summary>
    private string FormatCountdown(float seconds)
    {
        int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(seconds));
        int minutes = totalSeconds / 60;
        int remainder = totalSeconds % 60;
        return $"{minutes:00}:{remainder:00}";
    }

    /// <summary>
    /// A cycle stays valid only while its captured version is current and the mod is enabled.
    /// </summary>
    private bool IsCurrentCycle(int thisTimerVersion)
    {
        return thisTimerVersion == timerVersion && schizophreniaEnabled;
    }

    /// <summary>
    /// Unity's float Range includes both ends, so periods last from 300 to 600 seconds.
    /// </summary>
    private float RandomSeverityDuration()
    {
        return UnityEngine.Random.Range(MinimumSeverityDurationSeconds,
            MaximumSeverityDurationSeconds);
    }

    private float RandomNormalcyDuration()
    {
        return UnityEngine.Random.Range(MinimumNormalcyDurationSeconds,
            MaximumNormalcyDurationSeconds);
    }

    /// <summary>
    /// The integer Range excludes its maximum, so offset is 1 or 2, and the result is always one of
    /// the other two levels. From 3, offset 1 gives (2+1)%3+1 = 1 and offset 2 gives 2; from 1 the
    /// results are 2 or 3.
    /// </summary>
    private int RandomDifferentSeverity(int severity)
    {
        int offset = UnityEngine.Random.Range(1, 3);
        return ((severity - 1 + offset) % 3) + 1;
    }

    /// <summary>
    /// Stops the controller of the level being left and starts the controller of the level being
    /// entered. Setting the level already active shows a delusion again but restarts nothing, and
    /// SetSeverity(0) stops whichever controller was active.
    /// </summary>
    private void SetSeverity(int severity, float severityDurationSeconds = 0.0f)
    {
        int previousSeverity = currentSeverity;

        if (previousSeverity == 1 && severity != 1)
        {
            severities1?.Stop();
        }

        if (previousSeverity == 2 && severity != 2)
        {
            severities2?.Stop();
        }

        if (previousSeverity == 3 && severity != 3)
        {
            severities3?.Stop();
        }

        currentSeverity = severity;
        // A zero duration, as used by ResetToNormal, places the end time at the current time.
        currentSeverityEndTime = Time.time + Mathf.Max(0.0f, severityDurationSeconds);

        if (currentSeverity > 0)
        {
            ShowSeverityDelusion(currentSeverity);
        }

        // Severity 1 is the only controller given its period length, and it is skipped entirely
        // while automatic NPC audio is off.
        if (previousSeverity != 1 && currentSeverity == 1 && severity1AudioEnabled)
        {
            severities1?.Start(severityDurationSeconds);
        }

        if (previousSeverity != 2 && currentSeverity == 2)
        {
            severities2?.Start();
        }

        if (previousSeverity != 3 && currentSeverity == 3)
        {
            severities3?.Start();
        }
    }

    /// <summary>
    /// When the pick matches the previous index, adding an offset from 1 to Length-1 modulo Length
    /// always lands elsewhere. For example, with 15 entries, index 4 repeated with offset 11
    /// becomes 15 % 15 = 0.
    /// </summary>
    private void ShowSeverityDelusion(int severity, bool force = false)
    {
        if ((!severityDelusionsEnabled && !force) || Delusions.Length == 0)
        {
            return;
        }

        int delusionIndex = UnityEngine.Random.Range(0, Delusions.Length);
        if (Delusions.Length > 1 && delusionIndex == previousDelusionIndex)
        {
            delusionIndex = (delusionIndex + UnityEngine.Random.Range(1, Delusions.Length)) % Delusions.Length;
        }

        previousDelusionIndex = delusionIndex;

        // A failed notification is ignored, so a severity change never fails because of the popup.
        try
        {
            Notifier.Send(new Notification
            {
                Title = "Schizophrenia:",
                Message = Delusions[delusionIndex],
                ShowTitleOnPopup = true,
                PopupLength = 6.0f,
                Type = NotificationType.Information
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Entities and the NPC wave are cleared in every case. With the mod off this only fades audio
    /// and plays the sound; with it on, it also restarts from a fresh normal period with any
    /// pending shift discarded.
    /// </summary>
    private void TakeYourMeds()
    {
        severities3?.StopFakeFightNow();
        severities2?.DismissEntityForMedication();

        if (!schizophreniaEnabled)
        {
            SchizophreniaAudio.FadeOutCurrent();

            if (medicationSoundEnabled)
                severities2?.PlayMedicationSound();

            return;
        }

        timerVersion++;
        pendingSeverityTimeAdjustmentSeconds = 0.0f;
        ResetToNormal();
        StartSeverityCycle();
        SchizophreniaAudio.FadeOutCurrent();

        if (medicationSoundEnabled)
            severities2?.PlayMedicationSound();
    }

    /// <summary>
    /// Clears the pending shift as well, so a shift made during a cancelled period does not carry
    /// into the next one.
    /// </summary>
    private void ResetToNormal()
    {
        SetSeverity(0);
        timerRunning = false;
        pendingSeverityTimeAdjustmentSeconds = 0.0f;
    }

    /// <summary>
    /// Jumps straight to the requested level and runs a cycle without the initial normal period.
    /// Values outside 1 to 3 are ignored.
    /// </summary>
    private void StartDevelopmentSeverity(int severity)
    {
        if (severity < 1 || severity > 3)
        {
            return;
        }

        if (!schizophreniaEnabled)
        {
            // Setting Value updates the visible toggle; the second check calls ToggleSchizophrenia
            // directly in case setting Value did not enable the mod.
            if (schizophreniaToggleElement != null)
            {
                schizophreniaToggleElement.Value = true;
            }

            if (!schizophreniaEnabled)
                ToggleSchizophrenia(true);
        }

        // The bump cancels the cycle that ToggleSchizophrenia may have just started, and setting
        // timerRunning keeps StartSeverityCycle from launching another alongside this one.
        timerVersion++;
        timerRunning = true;
        pendingSeverityTimeAdjustmentSeconds = 0.0f;

        if (currentSeverity == 1)
        {
            severities1?.Stop();
        }
        else if (currentSeverity == 2)
        {
            severities2?.Stop();
        }
        else if (currentSeverity == 3)
        {
            severities3?.Stop();
        }

        // After stopping the active controller, zeroing the level makes SetSeverity treat the
        // request as a fresh entry. Requesting 2 while already at 2 therefore stops and restarts
        // severity 2.
        currentSeverity = 0;
        float selectedSeverityDuration = RandomSeverityDuration();
        SetSeverity(severity, selectedSeverityDuration);
        MelonLogger.Msg($"[Schizophrenia][Developer] Started Severity {severity} directly for " +
                  $"{FormatCountdown(selectedSeverityDuration)}.");

        // Severities 1 and 2 continue up the ladder, while 3 starts random hopping at once.
        int nextSeverity = severity < 3 ? severity + 1 : RandomDifferentSeverity(severity);
        bool randomFluctuationStarted = severity >= 3;
        MelonCoroutines.Start(DevelopmentSeverityCycle(timerVersion, selectedSeverityDuration, nextSeverity,
            randomFluctuationStarted));
    }

    /// <summary>
    /// Follows the same loop as SeverityCycle but starts from a level that is already set, and it
    /// also re-checks the version at the top of each pass.
    /// </summary>
    private IEnumerator DevelopmentSeverityCycle(int thisTimerVersion, float currentSeverityDuration,
        int nextSeverity, bool randomFluctuationStarted)
    {
        while (IsCurrentCycle(thisTimerVersion))
        {
            yield return WaitForDuration(currentSeverityDuration, thisTimerVersion,
                $"Severity {nextSeverity}");
            if (!IsCurrentCycle(thisTimerVersion))
            {
                yield break;
            }

            int activeSeverity = nextSeverity;
            currentSeverityDuration = RandomSeverityDuration();
            SetSeverity(activeSeverity, currentSeverityDuration);

            if (!randomFluctuationStarted && activeSeverity < 3)
            {
                nextSeverity = activeSeverity + 1;
            }
            else
            {
                randomFluctuationStarted = true;
                nextSeverity = RandomDifferentSeverity(activeSeverity);
            }
        }
    }

    /// <summary>
    /// Ignored while nothing is timed or the level is normal, which keeps shifts out of the normal
    /// period.
    /// </summary>
    private void ShiftCurrentSeverityTimer(float adjustmentSeconds)
    {
        if (!timerRunning || currentSeverity == 0)
        {
            return;
        }

        pendingSeverityTimeAdjustmentSeconds += adjustmentSeconds;
        // The end time moves immediately, while the running wait picks up the pending shift after
        // its next step.
        currentSeverityEndTime += adjustmentSeconds;
    }

    private float GetCurrentSeveritySecondsRemaining()
    {
        // Never returns less than one second, so a controller restarted at the very end of a
        // period still receives a positive duration.
        return Mathf.Max(1.0f, currentSeverityEndTime - Time.time);
    }
}
