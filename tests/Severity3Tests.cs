using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Schizophrenia.Tests
{
    public class Severity3Tests
    {
        private static void Feature(string name) => ModWorld.Press("Developer Options", "Severity 3 Features", name);

        private static void StartSeverity3() => ModWorld.Press("Developer Options", "Severity Controls", "Start Severity 3 Now");

        private static List<GameObject> Npcs() => ModWorld.All<GameObject>().Where(g => g.GetComponent<BehaviourBaseNav>() != null).ToList();

        private static Player_Health Health() => ModWorld.All<Player_Health>().Single();

        /// <summary>Runs frames until an object of that name exists, for at most the given time.</summary>
        private static List<GameObject> RunUntil(ModWorld world, string name, float seconds)
        {
            // Stops as soon as one object exists, so the result holds the wave or flash at the
            // moment it first appears.
            for (float waited = 0f; waited < seconds && ModWorld.Named(name).Count == 0; waited += 1f / 60f)
            {
                world.Run(1f / 60f);
            }

            return ModWorld.Named(name);
        }

        [Fact]
        public void RedTintMenuWordsAndAudio5BackToBack()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio5", "drone.wav", Files.Wav(1f));
            world.AddFile("Audio5", "choir.wav", Files.Wav(1f));
            world.Init();
            int mark = world.Mark;
            StartSeverity3();
            // One frame after starting, the label already shows the first word.
            world.Run(1f / 60f);

            TMP_Text label = ModWorld.All<TMP_Text>().First(t => t.name == "Label Eject");
            List<string> words = new List<string>();
            for (int step = 0; step < 5; step++)
            {
                words.Add(label.text);
                world.Run(0.5f);
            }

            // The word changes every 0.5 s and loops back to NO after YOU.
            Assert.Equal(new[] { "NO", "ESCAPE", "FOR", "YOU", "NO" }, words);
            Assert.Equal(Color.red, label.color);
            ColorAdjustments colour = (ColorAdjustments)ModWorld.All<Volume>().Single().profile.components.Single();
            // Severity 3 adds the red colour filter on top of severity 2's contrast and
            // saturation.
            Assert.Equal(new Color(1f, 0.45f, 0.45f, 1f), colour.colorFilter.value);
            Assert.True(colour.colorFilter.overrideState);
            Assert.Equal((50f, -25f), (colour.contrast.value, colour.saturation.value));

            List<Sound> played = world.Sounds(mark);
            // About 2.5 s of one-second clips played back to back gives three sounds, all in the
            // head at pitch 1. No clip may play twice running.
            Assert.Equal(3, played.Count);
            Assert.All(played, sound => Assert.Equal(("InHead", 1f), (sound.Group, sound.Pitch)));
            Assert.True(played[0].Clip != played[1].Clip && played[1].Clip != played[2].Clip);
        }

        [Fact]
        public void EntityWavesAppearAroundThePlayerAndVanishWithAudio3()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("entities1", "shadow.png", Files.Png(4, 4));
            world.AddFile("entities1", "figure.png", Files.Png(4, 4));
            world.AddFile("Audio3", "shriek.wav", Files.Wav(1f));
            world.Init();
            StartSeverity3();
            world.Run(9.9f);
            // No wave appears in the first 9.9 s, and one arrives by 15.1 s.
            Assert.Empty(ModWorld.Named("Schizophrenia Severity 3 Entity"));

            List<GameObject> wave = RunUntil(world, "Schizophrenia Severity 3 Entity", 5.2f);
            Assert.InRange(wave.Count, 1, 3);
            Vector3 head = ModWorld.Head.transform.position;
            List<Vector3> places = wave.Select(e => e.transform.position).ToList();
            // Each entity is about 1.5 to 3 m from the head and at least 0.6 m from every other
            // one.
            Assert.All(places, place => Assert.InRange(Vector3.Distance(place, head), 1.52f, 3.05f));
            for (int index = 1; index < places.Count; index++)
            {
                Assert.All(places.Take(index), other => Assert.True(Vector3.Distance(places[index], other) >= 0.6f));
            }

            int mark = world.Mark;
            world.Run(5.05f);
            // Destroyed Unity objects compare equal to null, so every entity must be gone after
            // 5.05 s.
            Assert.All(wave, entity => Assert.True(entity == null));
            List<Sound> shrieks = world.Sounds(mark).Where(s => s.Clip == "shriek").ToList();
            Assert.Equal(wave.Count, shrieks.Count);
            // There is one shriek per entity, each at one entity's position.
            Assert.All(places, place => Assert.Contains(shrieks, s => Vector3.Distance(s.Position, place) < 0.01f));
        }

        [Fact]
        public void FlashFillsTheViewForAMoment()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("flash", "eye.png", Files.Png(8, 4));
            world.Init();
            StartSeverity3();
            world.Run(4.9f);
            Assert.Empty(ModWorld.Named("Schizophrenia Severity 3 Flash"));

            GameObject flash = RunUntil(world, "Schizophrenia Severity 3 Flash", 10.2f).Single();
            Camera head = ModWorld.Head;
            // The flash is parented to the camera and centred in its view.
            Assert.Same(head.transform, flash.transform.parent);
            Vector3 viewport = head.WorldToViewportPoint(flash.transform.position);
            Assert.Equal(0.5f, viewport.x, 3);
            Assert.Equal(0.5f, viewport.y, 3);
            Sprite sprite = flash.GetComponent<SpriteRenderer>().sprite;
            Assert.Equal("eye", sprite.name);
            // The visible height at distance z is 2·z·tan(fov/2). The 8×4 image is stretched on
            // each axis to exactly that height and to height × aspect.
            float viewHeight = 2f * viewport.z * Mathf.Tan(head.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Assert.Equal(viewHeight, sprite.bounds.size.y * flash.transform.localScale.y, 3);
            Assert.Equal(viewHeight * head.aspect, sprite.bounds.size.x * flash.transform.localScale.x, 3);

            // The flash is gone within 0.04 s.
            world.Run(0.04f);
            Assert.True(flash == null);
        }

        [Fact]
        public void NpcWaveSpawnsThreeChasersOnOpenGroundAroundThePlayer()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            Feature("Start NPC Wave Now");
            world.Run(0.5f);

            List<GameObject> npcs = Npcs();
            // The names are sorted so the check does not depend on spawn order.
            Assert.Equal(
                new[] { "c1534c5a-2ab7-46fe-b0d6-7495466f7264", "c1534c5a-4583-48b5-ac3f-eb9543726162", "c1534c5a-d82d-4f65-89fd-a4954e756c6c" },
                npcs.Select(n => n.name).OrderBy(n => n));
            TriggerRefProxy player = ModWorld.All<TriggerRefProxy>().Single();
            Vector3 head = ModWorld.Head.transform.position;
            foreach (GameObject npc in npcs)
            {
                BehaviourBaseNav behaviour = npc.GetComponent<BehaviourBaseNav>();
                // Each NPC chases the player's TriggerRefProxy.
                Assert.Equal(BehaviourBaseNav.LocoState.CHASE, behaviour.locoState);
                Assert.Same(player, behaviour.Target);
                // The flat distance ignores height. All NPCs stand at y 0.05 and at least 0.9 m
                // apart.
                Assert.InRange(ModWorld.Flat(npc.transform.position, head), 1.52f, 3.05f);
                Assert.Equal(0.05f, npc.transform.position.y, 3);
                Assert.All(npcs.Where(other => other != npc), other =>
                    Assert.True(Vector3.Distance(npc.transform.position, other.transform.position) >= 0.9f));
            }
        }

        [Fact]
        public void DamageIsSkippedOnlyWhileAnNpcWaveRuns()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            // Health starts at 100, and outside a wave damage applies.
            Health().TAKEDAMAGE(10f);
            Assert.Equal(90f, Health().curr_Health);

            Feature("Start NPC Wave Now");
            Health().TAKEDAMAGE(10f);
            // Damage is skipped while a wave runs.
            Assert.Equal(90f, Health().curr_Health);
            world.Run(9.9f);
            Assert.Equal(3, Npcs().Count);
            // The wave still stands at 9.9 s and is gone by 15.1 s, after which damage applies
            // again.
            world.Run(5.2f);
            Assert.Empty(Npcs());
            Health().TAKEDAMAGE(10f);
            Assert.Equal(80f, Health().curr_Health);

            Feature("Start NPC Wave Now");
            // Stopping the wave ends the damage skipping with it.
            Feature("Stop / Clear NPC Wave Now");
            Assert.Empty(Npcs());
            Health().TAKEDAMAGE(10f);
            Assert.Equal(70f, Health().curr_Health);

            Feature("Start NPC Wave Now");
            // A level unload clears the wave and ends the skipping.
            Hooking.RaiseLevelUnloaded();
            Assert.Empty(Npcs());
            Health().TAKEDAMAGE(10f);
            Assert.Equal(60f, Health().curr_Health);

            Feature("Start NPC Wave Now");
            // Shutdown clears the wave and ends the skipping.
            MelonHost.Shutdown();
            Assert.Empty(Npcs());
            Health().TAKEDAMAGE(10f);
            Assert.Equal(50f, Health().curr_Health);
        }
    }
}
