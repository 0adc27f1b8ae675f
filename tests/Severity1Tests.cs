/*
 * Severity 1 behaviour is driven through the developer menu of a simulated world. Each test
 * registers game clips with ModWorld.GameClip before world.Init, presses menu buttons with
 * ModWorld.Press, advances time with world.Run and then checks what played. The tests cover random
 * NPC voices placed around the head, the sorting of clips by name, and the lowered-pitch Ford
 * big-pain sound.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Schizophrenia.Tests
{
    public class Severity1Tests
    {
        private static void Feature(string name) => ModWorld.Press("Developer Options", "Severity 1 Features", name);

        [Fact]
        public void GameNpcVoicesPlayAroundThePlayer()
        {
            using ModWorld world = new ModWorld();
            ModWorld.GameClip("npc_voice_hello", 100f);
            world.Init();
            ModWorld.Press("Developer Options", "Severity Controls", "Start Severity 1 Now");
            // Nothing may play in the first 19.9 seconds, but something must have played after a
            // further 40.2 seconds (60.1 in total). This brackets when the first voice is due.
            world.Run(19.9f);
            Assert.Empty(ModWorld.Playing());
            world.Run(40.2f);

            AudioSource voice = ModWorld.Playing().First();
            Assert.Equal(("npc_voice_hello", "NPCVocals"), (voice.clip.name, voice.outputAudioMixerGroup.name));
            // The bounds are slightly wider than 1.5 to 4.6 metres, which leaves room for float
            // error.
            Assert.InRange(Vector3.Distance(voice.transform.position, ModWorld.Head.transform.position), 1.52f, 4.58f);
            Assert.InRange(voice.pitch, 0.9f, 1.1f);
        }

        [Fact]
        public void ClipsAreSortedByNpcKeywordsAndThePainPhaseTakesOnlyFordsBigPain()
        {
            using ModWorld world = new ModWorld();
            ModWorld.GameClip("npc_voice_hello", 0.5f);
            ModWorld.GameClip("ambient_wind", 0.5f);
            ModWorld.GameClip("brett_pain_small_01", 0.5f);
            ModWorld.GameClip("brett_pain_big_01", 0.5f);
            ModWorld.GameClip("nullbody_brett_pain_big_03", 0.5f);
            GameObject ford = new GameObject("Ford");
            // The Ford object's AudioSource clip, line_01, counts as a game clip too, and it later
            // shows up among the random sounds.
            ford.AddComponent<AudioSource>().clip = ModWorld.GameClip("line_01", 0.5f);
            world.Init();

            for (int press = 0; press < 100; press++)
            {
                Feature("Play Random NPC Sound Now");
                Feature("Play Ford Big Pain Now");
            }

            List<Sound> played = world.Sounds();
            // Pain sounds are told apart by pitch alone. Ford big pain plays at 0.8 or lower, and
            // the random sounds play higher. Exactly 100 such sounds means one per press, and only
            // brett_pain_big_01 qualifies, not nullbody_brett_pain_big_03.
            List<Sound> pain = played.Where(s => s.Pitch <= 0.8f).ToList();
            Assert.Equal(100, pain.Count);
            Assert.All(pain, sound => Assert.Equal("brett_pain_big_01", sound.Clip));
            // Apart from the pain sounds, every clip except ambient_wind is picked at random at
            // least once, brett_pain_big_01 included.
            Assert.Equal(
                new[] { "brett_pain_big_01", "brett_pain_small_01", "line_01", "npc_voice_hello", "nullbody_brett_pain_big_03" },
                played.Except(pain).Select(s => s.Clip).Distinct().OrderBy(c => c));
        }

        [Fact]
        public void NoClipPlaysWhereNoneQualifies()
        {
            using ModWorld world = new ModWorld();
            ModWorld.GameClip("ambient_wind", 0.5f);
            ModWorld.GameClip("brett_pain_small_01", 0.5f);
            world.Init();
            ModWorld.Press("Developer Options", "Severity Controls", "Start Severity 1 Now");
            Feature("Play Random NPC Sound Now");
            Feature("Play Ford Big Pain Now");
            world.Run(600f, 0.5f);

            Assert.NotEmpty(world.Sounds());
            // Ford big pain finds no qualifying clip and plays nothing. Of the two clips, only
            // brett_pain_small_01 qualifies, at normal pitch.
            Assert.All(world.Sounds(), sound => Assert.True(sound.Clip == "brett_pain_small_01" && sound.Pitch >= 0.9f));
        }
    }
}
