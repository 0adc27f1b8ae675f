/*
 * Severity 2 is tested here. It covers the colour Volume fading in, the radial menu, UI text and
 * lore clipboards turning red, and those texts coming back exactly. It also covers timed sounds
 * from Audio and Audio1, and an entity picture from entities that vanishes when the player looks
 * at it. Texts() takes a snapshot before the severity starts, so later snapshots can be compared
 * against it.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Schizophrenia.Tests
{
    public class Severity2Tests
    {
        private static void Feature(string name) => ModWorld.Press("Developer Options", "Severity 2 Features", name);

        private static void StartSeverity2() => ModWorld.Press("Developer Options", "Severity Controls", "Start Severity 2 Now");

        /// <summary>
        /// SingleOrDefault returns null when no entity exists and throws when there are two, so
        /// every call also asserts there is at most one.
        /// </summary>
        private static GameObject Entity() => ModWorld.Named("Schizophrenia Severity 2 Entity").SingleOrDefault()!;

        /// <summary>Every text the severities may change, with its colour.</summary>
        private static List<string> Texts()
        {
            // Each entry joins name, text and colour, so a string only matches when all three are
            // restored. Comparing whole lists also requires the same order.
            return ModWorld.All<TMP_Text>().Select(t => $"{t.name}:{t.text}:{t.color}")
                .Concat(ModWorld.All<UnityEngine.UI.Text>().Select(t => $"{t.name}:{t.text}:{t.color}"))
                .Concat(ModWorld.All<LoreClipboard>().Select(c => $"{c.title}:{c.body}"))
                .ToList();
        }

        [Fact]
        public void VolumeFadesInAndMenuAndClipboardsTurnRed()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            StartSeverity2();
            world.Run(2.5f);

            Volume volume = ModWorld.All<Volume>().Single();
            // The weight is about half at 2.5 seconds and exactly 1 after 5.1 seconds, which fits
            // a fade of about five seconds.
            Assert.InRange(volume.weight, 0.4f, 0.6f);
            ColorAdjustments colour = (ColorAdjustments)volume.profile.components.Single();
            Assert.Equal((50f, -25f), (colour.contrast.value, colour.saturation.value));
            // A URP volume only applies parameters whose overrideState is set, so both flags must
            // be true for the contrast and saturation to take effect.
            Assert.True(colour.contrast.overrideState && colour.saturation.overrideState);
            world.Run(2.6f);
            Assert.Equal(1f, volume.weight);

            // The true argument includes inactive labels, so hidden radial menu entries must
            // change too.
            Assert.All(ModWorld.Named("CANVAS_RADIALUI").Single().GetComponentsInChildren<TMP_Text>(true), label =>
                Assert.Equal(("Error.", Color.red), (label.text, label.color)));
            Assert.Equal(("Error.", Color.red), ModWorld.All<UnityEngine.UI.Text>().Select(t => (t.text, t.color)).Single());
            Assert.All(ModWorld.All<LoreClipboard>(), clipboard =>
            {
                Assert.Equal(("", "NO ESCAPE"), (clipboard.title, clipboard.body));
                Assert.Equal("", clipboard.tmp_title.text);
                Assert.Equal(("NO ESCAPE", Color.red), (clipboard.tmp_body.text, clipboard.tmp_body.color));
            });
        }

        [Fact]
        public void TextsAndColoursComeBackExactlyWhenTogglesGoOffOrTheSeverityEnds()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            List<string> original = Texts();

            StartSeverity2();
            world.Run(1f);
            // An empty intersection means every text or colour entry differs from the snapshot
            // after one second.
            Assert.Empty(Texts().Intersect(original));
            Feature("Radial Menu: Error");
            Feature("NO ESCAPE Clipboards");
            // Switching both toggles off restores the snapshot at once, without any Run.
            Assert.Equal(original, Texts());

            Feature("Radial Menu: Error");
            Feature("NO ESCAPE Clipboards");
            world.Run(1f);
            Assert.Empty(Texts().Intersect(original));
            ModWorld.Press("Developer Options", "Severity Controls", "Return to Normal");
            Assert.Equal(original, Texts());

            // Severity 3 changes these texts as well. Pressing its radial toggle off restores the
            // full snapshot, so in this setup that toggle accounts for every such change.
            ModWorld.Press("Developer Options", "Severity Controls", "Start Severity 3 Now");
            world.Run(1f);
            Assert.NotEqual(original, Texts());
            ModWorld.Press("Developer Options", "Severity 3 Features", "Radial Menu: NO ESCAPE FOR YOU");
            Assert.Equal(original, Texts());
            ModWorld.Press("Developer Options", "Severity 3 Features", "Radial Menu: NO ESCAPE FOR YOU");
            world.Run(1f);
            ModWorld.Press("Developer Options", "Severity Controls", "Return to Normal");
            Assert.Equal(original, Texts());
        }

        [Fact]
        public void SoundsPlayAroundAndInsideTheHeadNeverTheSameClipTwiceRunning()
        {
            using ModWorld world = new ModWorld();
            // Files.Wav takes a length in seconds. Audio clips last 1 second and Audio1 clips last
            // 3, which the gap check for in-head sounds relies on.
            world.AddFile("Audio", "steps.wav", Files.Wav(1f));
            world.AddFile("Audio", "knock.wav", Files.Wav(1f));
            world.AddFile("Audio1", "hum.wav", Files.Wav(3f));
            world.AddFile("Audio1", "whisper.wav", Files.Wav(3f));
            world.Init();
            StartSeverity2();
            List<(float Time, Sound Sound)> heard = world.Record(200f, 0.05f);

            List<(float Time, Sound Sound)> around = heard.Where(h => h.Sound.Group == "NPCVocals").ToList();
            List<(float Time, Sound Sound)> inHead = heard.Where(h => h.Sound.Group == "InHead").ToList();
            Assert.True(around.Count >= 6 && inHead.Count >= 6);
            Assert.All(around, h => Assert.InRange(Vector3.Distance(h.Sound.Position, ModWorld.Head.transform.position), 1.5f, 4.6f));
            for (int index = 1; index < around.Count; index++)
            {
                // With only two clips in each folder, never repeating one means the clips
                // alternate. Around sounds start 10 to 30 seconds apart.
                Assert.NotEqual(around[index - 1].Sound.Clip, around[index].Sound.Clip);
                Assert.InRange(around[index].Time - around[index - 1].Time, 9.9f, 30.1f);
            }

            for (int index = 1; index < inHead.Count; index++)
            {
                Assert.NotEqual(inHead[index - 1].Sound.Clip, inHead[index].Sound.Clip);
                // The in-head wait starts when the previous clip ends, and a 3-second clip at
                // pitch p lasts 3/p seconds. At pitch 1.2 it lasts 2.5 seconds, so the next start
                // must fall between 12.4 and 22.6 seconds later.
                float clipSeconds = 3f / inHead[index - 1].Sound.Pitch;
                Assert.InRange(inHead[index].Time - inHead[index - 1].Time, 10f + clipSeconds - 0.1f, 20f + clipSeconds + 0.1f);
            }
        }

        [Fact]
        public void EntityAppearsBehindOrBesideFacingThePlayerAndVanishesWhenLookedAt()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.AddFile("Audio2", "gasp.wav", Files.Wav(1f));
            world.Init();
            StartSeverity2();
            world.Run(29f);
            Assert.Null(Entity());
            // The entity is still absent at 29 seconds but present at 60.1 seconds.
            world.Run(31.1f);

            GameObject entity = Entity();
            Assert.Equal("face", entity.GetComponent<SpriteRenderer>().sprite.name);
            Transform head = ModWorld.Head.transform;
            Vector3 toEntity = entity.transform.position - head.position;
            Assert.InRange(toEntity.magnitude, 1.52f, 15.25f);
            // A dot product of at most 0.01 with the head's forward means the entity is not in
            // front of the player: it is behind or level beside.
            Assert.True(Vector3.Dot(toEntity, head.forward) <= 0.01f);
            // The entity's forward points back at the head to within one degree.
            Assert.True(Vector3.Angle(entity.transform.forward, -toEntity) < 1f);

            Vector3 where = entity.transform.position;
            head.rotation = Quaternion.LookRotation(toEntity, Vector3.up);
            // Mark records the current point in the sound log, and Sounds(mark) returns only the
            // sounds played after it.
            int mark = world.Mark;
            world.Run(0.3f);
            Assert.Null(Entity());
            Sound gasp = world.Sounds(mark).Single();
            Assert.Equal("gasp", gasp.Clip);
            // The gasp from Audio2 plays at the entity's last position.
            Assert.True(Vector3.Distance(where, gasp.Position) < 0.01f);
        }

        [Fact]
        public void EntityStaysWhileOffCentreBrieflyCentredOrBehindAWall()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.Init();
            Feature("Spawn Severity 2 Entity Now");
            GameObject entity = Entity();
            Transform head = ModWorld.Head.transform;
            Vector3 toEntity = entity.transform.position - head.position;
            Quaternion atEntity = Quaternion.LookRotation(toEntity, Vector3.up);

            // Looking 15 degrees off centre for a full second does not count as looking at the
            // entity.
            head.rotation = Quaternion.AngleAxis(15f, Vector3.up) * atEntity;
            world.Run(1f);
            head.rotation = atEntity;
            world.Run(0.2f);
            // Two 0.2-second centred looks split by a glance away do not add up. The look must be
            // unbroken and last more than 0.2 seconds, while 0.3 seconds is enough.
            head.rotation = Quaternion.identity;
            world.Run(0.1f);
            head.rotation = atEntity;
            world.Run(0.2f);
            Assert.NotNull(Entity());

            GameObject wall = new GameObject("Wall");
            wall.transform.position = head.position + toEntity * 0.5f;
            // A half-metre box halfway along the line of sight blocks the look, so the entity
            // stays even after a full second centred on it.
            wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            // Looking away first restarts the look timer before the wall test.
            head.rotation = Quaternion.identity;
            world.Run(0.1f);
            head.rotation = atEntity;
            world.Run(1f);
            Assert.NotNull(Entity());

            Object.Destroy(wall);
            // With the wall gone, 0.3 seconds of centred look removes the entity again.
            world.Run(0.3f);
            Assert.Null(Entity());
        }
    }
}
