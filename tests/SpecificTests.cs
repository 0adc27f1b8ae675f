/*
 * Specific entities and sounds are started here through the developer menu. Refresh buttons
 * rebuild the page lists so that files added after world.Init appear. Each entity button spawns an
 * entity showing its picture. Each sound button plays its clip in the way the tests expect for
 * that folder: placed around the head, at a fixed distance, or in the InHead group.
 */
using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace Schizophrenia.Tests
{
    public class SpecificTests
    {
        /// <summary>
        /// Menu paths below the root "Schizophrenia" page, which Names adds in front.
        /// </summary>
        private static readonly string[] Entities = { "Developer Options", "Initiate Specific Entity" };
        private static readonly string[] Sounds = { "Developer Options", "Initiate Specific Sound" };

        private static string[] Names(params string[] path)
        {
            // The element found at the path is cast to a Page, and its element names are returned
            // in menu order.
            return ((Page)ModWorld.Find(new[] { "Schizophrenia" }.Concat(path).ToArray())).Elements.Select(e => e.Name).ToArray();
        }

        [Fact]
        public void EntityButtonsSpawnTheirPictureAndRefreshAddsNewFiles()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.AddFile("entities1", "shadow.png", Files.Png(4, 4));
            world.Init();
            // eyes.png is added after Init, so it only appears once the refresh button is pressed.
            world.AddFile("entities", "eyes.png", Files.Png(4, 4));
            ModWorld.Press(Entities.Append("Severity 2 PNGs (entities)").Append("Load / Refresh Severity 2 Entity List").ToArray());
            // The refresh button comes first. "face" is listed before "eyes", which is not
            // alphabetical order.
            Assert.Equal(new[] { "Load / Refresh Severity 2 Entity List", "face", "eyes" }, Names(Entities.Append("Severity 2 PNGs (entities)").ToArray()));

            ModWorld.Press(Entities.Append("Severity 2 PNGs (entities)").Append("eyes").ToArray());
            ModWorld.Press(Entities.Append("Severity 3 PNGs (entities1)").Append("shadow").ToArray());
            GameObject eyes = ModWorld.Named("Schizophrenia Severity 2 Entity").Single();
            GameObject shadow = ModWorld.Named("Schizophrenia Severity 3 Entity").Single();
            Assert.Equal("eyes", eyes.GetComponent<SpriteRenderer>().sprite.name);
            Assert.Equal("shadow", shadow.GetComponent<SpriteRenderer>().sprite.name);

            world.Run(5.05f);
            // Unity's overloaded == treats a destroyed object as null. After 5.05 seconds the
            // Severity 3 entity is gone, but the Severity 2 entity, which nobody has looked at,
            // remains.
            Assert.True(shadow == null);
            Assert.True(eyes != null);
        }

        [Fact]
        public void RefreshLoadsNewSoundsAndEachButtonPlaysItTheWayItsFolderDoes()
        {
            using ModWorld world = new ModWorld();
            // Init runs before any sound file exists, so the clips can only arrive through the
            // refresh button.
            world.Init();
            string[] folders = { "Audio", "Audio1", "Audio2", "Audio3", "Audio4", "Audio5" };
            foreach (string folder in folders)
            {
                world.AddFile(folder, folder.ToLowerInvariant() + "_clip.wav", Files.Wav(1f));
            }

            ModWorld.Press(Sounds.Append("Load / Refresh All Sound Lists").ToArray());
            world.Run(0.2f);
            string[] pages =
            {
                "Audio (Around You)", "Audio1 (Inside Your Head)", "Audio2 (Severity 2 Entity Sounds)",
                "Audio3 (Severity 3 Disappear Sounds)", "Audio4 (Medication UI Sounds)", "Audio5 (Severity 3 In-Head)"
            };
            Transform head = ModWorld.Head.transform;
            for (int index = 0; index < folders.Length; index++)
            {
                string clip = folders[index].ToLowerInvariant() + "_clip";
                // Each page lists exactly one button, named after its file without the extension.
                Assert.Equal(new[] { clip }, Names(Sounds.Append(pages[index]).ToArray()));
                int mark = world.Mark;
                ModWorld.Press(Sounds.Append(pages[index]).Append(clip).ToArray());
                Sound sound = world.Sounds(mark).Single();
                Assert.Equal(clip, sound.Clip);
                float distance = Vector3.Distance(sound.Position, head.position);
                // Audio sounds are placed around the head like the automatic ones. Audio2 and
                // Audio3 sounds play at fixed distances. Audio1, Audio4 and Audio5 sounds go to
                // the InHead group.
                switch (folders[index])
                {
                    case "Audio":
                        Assert.Equal("NPCVocals", sound.Group);
                        Assert.InRange(distance, 1.52f, 4.58f);
                        break;
                    case "Audio2":
                        // With precision 1, both values are rounded to one decimal place, so the
                        // distance must round to 9.1 (roughly 9.05 to 9.15). Likewise the next
                        // check needs a distance that rounds to 2.1.
                        Assert.Equal(9.14f, distance, 1);
                        break;
                    case "Audio3":
                        Assert.Equal(2.13f, distance, 1);
                        break;
                    default:
                        Assert.Equal("InHead", sound.Group);
                        break;
                }
            }
        }
    }
}
