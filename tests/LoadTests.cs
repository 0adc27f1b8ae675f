using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace Schizophrenia.Tests
{
    public class LoadTests
    {
        private static string[] Buttons(params string[] path)
        {
            // Paths are read below the mod's Developer Options page. Each step must be a Page, or
            // the cast throws.
            Page page = (Page)ModWorld.Find(new[] { "Schizophrenia", "Developer Options" }.Concat(path).ToArray());
            return page.Elements.Select(e => e.Name).ToArray();
        }

        [Fact]
        public void InitializeBuildsTheMenuAndAudio4PlaysOnRequest()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "pills.wav", Files.Wav(1f));
            world.AddFile("Audio1", "hum.wav", Files.Wav(1f));
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.Init();

            Page page = (Page)ModWorld.Find("Schizophrenia");
            Assert.Equal(
                new[] { "Schizophrenia", "Take Your Meds", "Developer Options" },
                page.Elements.Select(e => e.Name));
            Assert.Equal(new[] { "hum" }, Buttons("Initiate Specific Sound", "Audio1 (Inside Your Head)"));
            Assert.Equal(new[] { "pills" }, Buttons("Initiate Specific Sound", "Audio4 (Medication UI Sounds)"));
            // Entity lists begin with their refresh button. File buttons follow, named without the
            // file ending.
            Assert.Equal(
                new[] { "Load / Refresh Severity 2 Entity List", "face" },
                Buttons("Initiate Specific Entity", "Severity 2 PNGs (entities)"));

            ModWorld.Press("Developer Options", "Global Effects", "Play Random Audio4 Medication Sound Now");

            AudioSource source = Assert.Single(ModWorld.Playing());
            Assert.Equal("pills", source.clip.name);
        }
    

        [Fact]
        public void BrokenFilesAreSkippedOtherFilesStillLoadAndOtherEndingsAreIgnored()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "broken.wav", new byte[] { 1, 2, 3, 4, 5 });
            // Valid wav data under another ending is still ignored, so files are picked by their
            // ending, not their content.
            world.AddFile("Audio4", "notes.txt", Files.Wav(1f));
            world.AddFile("Audio4", "pills.wav", Files.Wav(1f));
            world.AddFile("entities", "broken.png", new byte[] { 1, 2, 3, 4, 5 });
            world.AddFile("entities", "face.jpg", Files.Png(4, 4));
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.Init();

            Assert.Equal(new[] { "pills" }, Buttons("Initiate Specific Sound", "Audio4 (Medication UI Sounds)"));
            // An unreadable .png still gets a button, unlike an unreadable .wav. Pressing that
            // button must spawn nothing.
            Assert.Equal(
                new[] { "Load / Refresh Severity 2 Entity List", "broken", "face" },
                Buttons("Initiate Specific Entity", "Severity 2 PNGs (entities)"));
            ModWorld.Press("Developer Options", "Initiate Specific Entity", "Severity 2 PNGs (entities)", "broken");
            Assert.Empty(ModWorld.All<SpriteRenderer>());
            ModWorld.Press("Developer Options", "Initiate Specific Entity", "Severity 2 PNGs (entities)", "face");
            Assert.Equal("face", ModWorld.All<SpriteRenderer>().Single().sprite.name);
        }
    }
}
