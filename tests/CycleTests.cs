/*
 * Runs the severity cycle through the main switch and the "Severity Controls" entries. It checks
 * the cycle through the "[Timer]" lines, the popups, the music volume, the first "Label Eject"
 * text and the post-processing Volume weight. Timer lines count down one second at a time, so a
 * line whose seconds go up marks a new countdown. Tests read only the output after a mark, so they
 * see just what one action caused.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Audio;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Schizophrenia.Tests
{
    public class CycleTests
    {
        private static readonly string[] SeverityControls = { "Developer Options", "Severity Controls" };

        private static void Control(string name) => ModWorld.Press(SeverityControls.Append(name).ToArray());

        /// <summary>The severity each countdown led to, in order, with its full length in seconds.</summary>
        private static List<(int Severity, int Seconds)> Countdowns(ModWorld world)
        {
            List<(int Severity, int Seconds)> lines = world.Timer();
            // Keeps the first line and each line with more seconds than the line before it, which
            // is where a fresh countdown began: ticks 301, 300, then 540 give the countdowns 301
            // and 540.
            return lines.Where((line, index) => index == 0 || line.Seconds > lines[index - 1].Seconds).ToList();
        }

        // A replaced countdown still logs once more when it wakes, so only the first and last lines are read.
        private static void AssertRestartedFromNormal(ModWorld world, int mark)
        {
            List<(int Severity, int Seconds)> lines = world.Timer(mark);
            Assert.Equal(1, lines[0].Severity);
            Assert.InRange(lines[0].Seconds, 300, 900);
            Assert.Equal(1, lines[^1].Severity);
        }

        private static string FirstLabel() => ModWorld.All<TMP_Text>().First(t => t.name == "Label Eject").text;

        [Fact]
        public void MainSwitchMutesMusicRunsTheTimerAndOffClearsEverything()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio1", "hum.wav", Files.Wav(5f));
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.Init();

            ModWorld.Press("Schizophrenia");
            // Switching on sets the music to 0; setting it back to 0.6 by hand and running 3 s
            // shows the mod keeps it at 0 while on.
            Assert.Equal(0f, Audio3dManager.audio_Music);
            Audio3dManager.audio_Music = 0.6f;
            int mark = world.Mark;
            world.Run(3f);
            Assert.Equal(0f, Audio3dManager.audio_Music);
            List<(int Severity, int Seconds)> ticks = world.Timer(mark);
            Assert.Equal(3, ticks.Count);
            Assert.All(ticks, tick => Assert.Equal(1, tick.Severity));
            // Three seconds of frames give three timer lines, each one second below the last.
            Assert.Equal(new[] { 1, 1 }, ticks.Zip(ticks.Skip(1), (a, b) => a.Seconds - b.Seconds));

            Control("Start Severity 2 Now");
            ModWorld.Press("Developer Options", "Severity 2 Features", "Spawn Severity 2 Entity Now");
            ModWorld.Press("Developer Options", "Severity 2 Features", "Play Random Audio1 Sound Now");
            ModWorld.Press("Developer Options", "Severity 3 Features", "Start NPC Wave Now");
            world.Run(1f);
            // The three barcodes are counted a second after the wave is started, and the test
            // expects three objects across them.
            Assert.Equal(3, ModWorld.Named("c1534c5a-d82d-4f65-89fd-a4954e756c6c").Count
                + ModWorld.Named("c1534c5a-4583-48b5-ac3f-eb9543726162").Count
                + ModWorld.Named("c1534c5a-2ab7-46fe-b0d6-7495466f7264").Count);

            ModWorld.Press("Schizophrenia");
            Assert.Equal(1f, Audio3dManager.audio_Music);
            Assert.Empty(ModWorld.Named("Schizophrenia Severity 2 Entity"));
            Assert.DoesNotContain(ModWorld.All<GameObject>(), g => g.name.StartsWith("c1534c5a"));
            // After switching off, 1.1 s passes before the mark, and the 4 s that follow must
            // leave no AudioSource, the label and Volume weight reset, and no timer line.
            world.Run(1.1f);
            mark = world.Mark;
            world.Run(4f);
            Assert.Empty(ModWorld.All<AudioSource>());
            Assert.Equal("Eject", FirstLabel());
            Assert.Equal(0f, ModWorld.All<Volume>().Single().weight);
            Assert.Empty(world.Timer(mark));
        }

        [Fact]
        public void TakeYourMedsEndsTheSeverityPlaysAudio4AndRestartsFromNormal()
        {
            using ModWorld world = new ModWorld();
            world.AddFile("Audio4", "pills.wav", Files.Wav(2f));
            world.AddFile("entities", "face.png", Files.Png(4, 4));
            world.Init();
            Control("Start Severity 2 Now");
            ModWorld.Press("Developer Options", "Severity 2 Features", "Spawn Severity 2 Entity Now");
            world.Run(1f);

            int mark = world.Mark;
            ModWorld.Press("Take Your Meds");
            Assert.Empty(ModWorld.Named("Schizophrenia Severity 2 Entity"));
            Assert.Equal("pills", Assert.Single(ModWorld.Playing()).clip.name);
            // 5.1 s outlasts the 2 s pills clip; by then the effects are back to normal and a
            // countdown from normal has started.
            world.Run(5.1f);
            Assert.Equal(0f, ModWorld.All<Volume>().Single().weight);
            Assert.Equal("Eject", FirstLabel());
            AssertRestartedFromNormal(world, mark);
        }

        [Fact]
        public void StartSeverityNowSwitchesTheModOnAndContinuesTheCycleFromThere()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            BoolElement toggle = (BoolElement)ModWorld.Find("Schizophrenia", "Schizophrenia");

            int mark = world.Mark;
            Control("Start Severity 2 Now");
            Assert.True(toggle.Value);
            Assert.Equal(0f, Audio3dManager.audio_Music);
            // Starting a severity from the menu while the mod is off turns the main switch on and
            // mutes the music, with exactly one popup.
            Assert.Single(world.Notifications(mark));
            world.Run(1f);
            Assert.Equal("Error.", FirstLabel());
            // During severity 2 the label reads "Error." and the timer counts to severity 3;
            // starting severity 1 below makes it count to 2.
            Assert.Equal(3, world.Timer(mark)[^1].Severity);

            mark = world.Mark;
            Control("Start Severity 1 Now");
            world.Run(1f);
            Assert.Equal("Eject", FirstLabel());
            Assert.Equal(2, world.Timer(mark)[^1].Severity);
        }

        [Fact]
        public void CycleRunsNormalThenOneTwoThreeThenNeverTheSameSeverityTwice()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            ModWorld.Press("Schizophrenia");
            // 4600 s in half-second frames is 9200 steps; even with the longest waits, 900 + 4 ×
            // 600 = 3300 s, a sixth countdown has begun by then.
            world.Run(4600f, 0.5f);

            List<(int Severity, int Seconds)> countdowns = Countdowns(world);
            Assert.True(countdowns.Count >= 6);
            Assert.Equal(new[] { 1, 2, 3 }, countdowns.Take(3).Select(c => c.Severity));
            Assert.InRange(countdowns[0].Seconds, 300, 900);
            for (int index = 1; index < countdowns.Count; index++)
            {
                Assert.InRange(countdowns[index].Seconds, 300, 600);
                if (index > 2)
                {
                    // From the fourth countdown on, each must differ from the one before it; the
                    // first three are fixed at 1, 2, 3.
                    Assert.NotEqual(countdowns[index - 1].Severity, countdowns[index].Severity);
                }
            }

            // The test expects one popup fewer than there are countdowns.
            Assert.Equal(countdowns.Count - 1, world.Notifications().Count);
        }

        [Fact]
        public void ReturnToNormalRestartsTheCycleFromNormal()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            Control("Start Severity 3 Now");
            world.Run(2f);

            int mark = world.Mark;
            Control("Return to Normal");
            world.Run(2f);
            AssertRestartedFromNormal(world, mark);
            Assert.Equal("Eject", FirstLabel());
        }

        [Fact]
        public void AdvanceAndRewindMoveOnlyARunningSeverityByThirtySeconds()
        {
            using ModWorld world = new ModWorld();
            world.Init();
            ModWorld.Press("Schizophrenia");
            world.Run(1f);
            int before = world.Timer()[^1].Seconds;
            Control("Advance Severity Timer 30 Seconds");
            world.Run(1f);
            // Before any severity runs, advancing does nothing: one second later the count is only
            // one lower.
            Assert.Equal(before - 1, world.Timer()[^1].Seconds);

            Control("Start Severity 2 Now");
            world.Run(1f);
            before = world.Timer()[^1].Seconds;
            Control("Advance Severity Timer 30 Seconds");
            world.Run(1f);
            // With severity 2 running, advancing takes 30 s off, so a second later the count is 31
            // lower; rewinding adds the 30 back, leaving only the 2 s of the two runs.
            Assert.Equal(before - 31, world.Timer()[^1].Seconds);
            Control("Rewind Severity Timer 30 Seconds");
            world.Run(1f);
            Assert.Equal(before - 2, world.Timer()[^1].Seconds);

            // The countdown that a restart replaces wakes first and must leave the adjustment to the new one.
            world.Run(0.5f);
            int mark = world.Mark;
            Control("Start Severity 2 Now");
            Control("Advance Severity Timer 30 Seconds");
            world.Run(1.2f);
            List<(int Severity, int Seconds)> lines = world.Timer(mark);
            // The adjustment must land on the countdown the restart began: 30 s plus the one
            // second of the run.
            Assert.Equal(lines[0].Seconds - 31, lines[^1].Seconds);
        }

        [Fact]
        public void AfterAdvanceTheRestartedNpcAudioPainPhaseStartsThreeMinutesBeforeTheRealEnd()
        {
            using ModWorld world = new ModWorld();
            ModWorld.GameClip("npc_voice_hello", 0.5f);
            ModWorld.GameClip("brett_pain_big_01", 0.5f);
            world.Init();
            Control("Start Severity 1 Now");
            world.Run(1.5f);
            Control("Advance Severity Timer 30 Seconds");
            world.Run(1f);
            float end = Time.time + world.Timer()[^1].Seconds;

            string[] features = { "Developer Options", "Severity 1 Features", "Automatic NPC Audio" };
            ModWorld.Press(features);
            // Pressing the toggle twice turns the feature off and on again, so it restarts under
            // the advanced timer.
            ModWorld.Press(features);
            // Frames run, in 0.1 s steps, until 22 s past the point 180 s before the end: with 400
            // s left that is 400 - 180 + 22 = 242 s.
            List<(float Time, Sound Sound)> heard = world.Record(end - 180f + 22f - Time.time, 0.1f);

            // Sounds pitched below 0.85 may not come earlier than 181 s before the end, a second
            // of slack for the timer's whole seconds, and the brett_pain_big_01 clip must be heard
            // at such a pitch.
            Assert.DoesNotContain(heard, h => h.Sound.Pitch < 0.85f && h.Time < end - 181f);
            Assert.Contains(heard, h => h.Sound.Pitch < 0.85f && h.Sound.Clip == "brett_pain_big_01");
        }
    }
}
