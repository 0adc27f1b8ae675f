/*
 * Checks the "Global Effects" entries: the delusion popup switch and its send button, the music
 * mute switch, the Audio4-on-meds switch, the fade button and the entity clear button. Each test
 * presses a switch and then checks that a start, a press or a run no longer does what it otherwise
 * would.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;
using Xunit;

namespace Schizophrenia.Tests
{
    public class GlobalEffectsTests
    {
        private static void Effect(string name) => ModWorld.Press("Developer Options", "Global Effects", name);

        [Fact]
        public void DelusionsCanBeSilencedAndSentOnDemandNeverTheSameTwiceRunning()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            Effect("Severity Delusion Notifications");
            ModWorld.Press("Developer Options", "Severity Controls", "Start Severity 1 Now");
            // With the popup switch pressed, starting a severity sends no popup.
            Assert.Empty(world.Notifications());

            for (int press = 0; press < 60; press++)
            {
                Effect("Send Random Delusion Now");
            }

            List<string> sent = world.Notifications();
            Assert.Equal(60, sent.Count);
            Assert.All(sent, line => Assert.StartsWith("[Notification] Schizophrenia: ", line));
            // Skip(1).Zip pairs each popup with the one before it, so no two popups in a row may
            // match across the 60 sends.
            Assert.All(sent.Skip(1).Zip(sent), pair => Assert.NotEqual(pair.First, pair.Second));
        }

        [Fact]
        public void MusicMedsSoundFadeAndClearControls()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "pills.wav", Files.Wav(5f));
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.AddFile("entities1", "shadow.png", Files.Png(4, 4));
            world.Init();
            ModWorld.Press("Schizophrenia");
            Effect("Mute Game OST While Mod Is On");
            Assert.Equal(1f, Audio3dManager.audio_Music);
            world.Run(1f);
            // With the mute switch pressed, switching the mod on and running a second of frames
            // leave the music at 1.
            Assert.Equal(1f, Audio3dManager.audio_Music);

            Effect("Audio4 on Take Your Meds");
            ModWorld.Press("Take Your Meds");
            // With the Audio4 switch pressed, taking the meds leaves no AudioSource.
            Assert.Empty(ModWorld.All<AudioSource>());

            Effect("Play Random Audio4 Medication Sound Now");
            AudioSource pills = Assert.Single(ModWorld.Playing());
            float start = pills.volume;
            Effect("Fade Out All Mod Audio Now");
            world.Run(0.375f);
            // After 0.375 s the volume must be 40 to 60 percent of its start, and by 0.775 s the
            // source must be gone.
            Assert.InRange(pills.volume, start * 0.4f, start * 0.6f);
            world.Run(0.4f);
            Assert.Empty(ModWorld.All<AudioSource>());

            ModWorld.Press("Developer Options", "Severity 2 Features", "Spawn Severity 2 Entity Now");
            ModWorld.Press("Developer Options", "Severity 3 Features", "Spawn Severity 3 Entity Wave Now");
            Assert.NotEmpty(ModWorld.All<SpriteRenderer>());
            Effect("Clear All Severity Entities Now");
            // Clearing must remove every SpriteRenderer that the two spawn buttons made.
            Assert.Empty(ModWorld.All<SpriteRenderer>());
        }
    }
}
