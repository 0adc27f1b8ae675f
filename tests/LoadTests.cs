using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace Schizophrenia.Tests
{
    public class LoadTests
    {
        [Fact]
        public void InitializeBuildsTheMenuAndAudio4PlaysOnRequest()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "pills.wav", Files.Wav(1f));
            world.Init();

            Page page = (Page)ModWorld.Find("Schizophrenia");
            Assert.Equal(
                new[] { "Schizophrenia", "Take Your Meds", "Developer Options" },
                page.Elements.Select(e => e.Name));

            ModWorld.Press("Developer Options", "Global Effects", "Play Random Audio4 Medication Sound Now");

            AudioSource source = Assert.Single(ModWorld.Playing());
            Assert.Equal("pills", source.clip.name);
        }
    }
}
