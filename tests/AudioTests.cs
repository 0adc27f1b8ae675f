/*
 * Checks the volume the mod gives its own clips against the game audio around them, and checks
 * that fading one sound category, or a clip reaching its end, removes only the matching
 * AudioSources. Each test presses menu entries and reads either the "[Audio]" lines printed after
 * a mark or the live AudioSource objects.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Schizophrenia.Tests
{
    public class AudioTests
    {
        private static float PlayAudio4(ModWorld world)
        {
            // The mark limits the read to the line this press prints; Single throws if the press
            // printed no sound or more than one.
            int mark = world.Mark;
            ModWorld.Press("Developer Options", "Global Effects", "Play Random Audio4 Medication Sound Now");
            return world.Sounds(mark).Single().Volume;
        }

        [Fact]
        public void ModSoundsPlayAtTheFallbackUntilTheGameMixIsMeasuredThenQuietForSilence()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "pills.wav", Files.Wav(0.5f));
            // With settle false no frame runs, so this first play comes before any game audio has
            // been looked at and must get 0.85; one silent second later the play must get 0.7.
            world.Init(settle: false);
            Assert.Equal(0.85f, PlayAudio4(world));
            world.Run(1f);
            Assert.Equal(0.7f, PlayAudio4(world));
        }

        [Fact]
        public void LoudGameMixRaisesTheVolumeAndTheModsOwnClipIsNotMeasured()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "pills.wav", Files.Wav(3f, 0.9f));
            AudioSource radio = new GameObject("Radio").AddComponent<AudioSource>();
            radio.clip = ModWorld.GameClip("radio_song", 60f, 0.5f);
            radio.Play();
            world.Init();
            Assert.Equal(1f, PlayAudio4(world));

            radio.Stop();
            world.Run(12f);
            Assert.Equal(0.7f, PlayAudio4(world));
            // This run falls inside the 3 s pills clip at amplitude 0.9 that was just played, so a
            // second 0.7 shows that loud clip was not counted as game audio.
            world.Run(2f);
            Assert.Equal(0.7f, PlayAudio4(world));
        }

        [Fact]
        public void FadingOneCategoryLeavesTheOthersAndFinishedSourcesGoOnTheNextUpdate()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio1", "hum.wav", Files.Wav(5f));
            world.AddFile("Audio4", "pills.wav", Files.Wav(2f));
            world.Init();
            ModWorld.Press("Developer Options", "Severity 2 Features", "Play Random Audio1 Sound Now");
            PlayAudio4(world);
            AudioSource pills = ModWorld.Playing().Single(s => s.clip.name == "pills");

            ModWorld.Press("Developer Options", "Severity 2 Features", "Audio1 (Inside Your Head)");
            world.Run(0.8f);
            Assert.Same(pills, ModWorld.All<AudioSource>().Single());
            Assert.True(pills.isPlaying);

            // The time the clip still has to run at its pitch: a 2 s clip at pitch 0.8 lasts 2.5
            // s, and minus the 0.8 s already run that leaves 1.7 s.
            float left = pills.clip.length / pills.pitch - 0.8f;
            world.Run(left - 0.05f);
            Assert.True(pills != null);
            // Unity's == null is true for a destroyed object, so this shows the source was removed
            // within 0.05 s after the clip's end.
            world.Run(0.1f);
            Assert.True(pills == null);
        }
    }
}
