/*
 * Each test starts a fresh colony through Host.NewColony, drives it with host commands through
 * Host.Do, and then inspects the letter stack or the text the host printed. The tests share static
 * game and settings state, which is why the assembly turns off parallel test runs and why every
 * test begins by resetting that state. Host.Letter returns the newest letter of a type, so a later
 * letter of the same type hides an earlier one. TestConnection is internal so that RuleTests can
 * reuse its polling for the failing case.
 */
using System.Linq;
using System.Threading;
using Verse;
using Xunit;

namespace FictionPrimer.Tests
{
    /// <summary>One test per job, each through the example host's commands.</summary>
    public class JobTests
    {
        [Fact]
        public void NewColonyGetsPrimerPassageAndArchiveLetter()
        {
            Host.NewColony();
            var letter = Host.Letter<ChoiceLetter_PrimerArchive>();
            Assert.NotNull(letter);
            // The archive letter's text must hold the colonist name Mo inside this colour tag, not
            // just the bare name.
            Assert.Contains("<color=#85D1ED>Mo</color>", letter.Text.ToString());
        }

        [Fact]
        public void ColonistDeathReplacesTheGameLetterWithProseAndEpitaph()
        {
            Host.NewColony();
            // The letter is read only after ticking on from the kill, so the prose and epitaph
            // must be in place by then.
            Host.Do("kill Jun sudden", "tick 200");
            var letter = Host.Letter<ChoiceLetter_DeathMoment>();
            Assert.True(letter.generated);
            Assert.Equal("sudden", letter.deathClass);
            Assert.Contains("Jun", letter.prose);
            Assert.False(string.IsNullOrEmpty(letter.epitaph));
            // No letter with the game's Death def may remain, so the mod's letter replaces the
            // game's letter rather than sitting beside it.
            Assert.DoesNotContain(Find.LetterStack.LettersListForReading, l => l.def.defName == "Death");
        }

        [Fact]
        public void MemorialWallOnHistoryStatisticsListsTheDead()
        {
            Host.NewColony();
            Host.Do("click Continue", "kill Jun sudden", "tick 200");
            // These four commands run in one Do call, so their printed output is searched
            // together; the "windows" command is what prints the open dialog's heading.
            string shown = Host.Do("history", "click Statistics", "click Memorial Wall", "windows");
            Assert.Contains("== Dialog_MemorialWall ==", shown);
            Assert.Contains("Jun 'Jun' Park", shown);
            Assert.Contains("Beside them were <color=#85D1ED>Mo</color>", Host.Do("click area 1"));   // the witness, in the expanded prose
            // Deleting and confirming prints the wall's entry count, and the matching death letter
            // is then expected to be gone from the letter stack as well.
            Assert.Contains("(1 entries)", Host.Do("click Delete", "click Confirm"));
            Assert.Null(Host.Letter<ChoiceLetter_DeathMoment>());
        }

        [Fact]
        public void MentalBreakGetsItsOwnLetter()
        {
            Host.NewColony();
            Host.Do("break Ada Berserk");
            var letter = Host.Letter<ChoiceLetter_MentalBreak>();
            // A Berserk break is expected to pick the Threat letter def and the violent flag;
            // RuleTests checks the non-violent counterpart.
            Assert.Equal("FictionPrimer_MentalBreak_Threat", letter.def.defName);
            Assert.True(letter.isViolent);
            Assert.Contains("Ada", letter.prose);
        }

        [Fact]
        public void StrangersJoiningTogetherShareOneFirstImpressionLetter()
        {
            Host.NewColony();
            // Joins right after the start are ignored, so time is ticked on first; both strangers
            // join before the tick, and Single() fails if they were given separate letters.
            Host.Do("tick 700", "join Kira", "join Tam", "tick 200");
            var letter = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_FirstImpression>().Single();
            Assert.Equal("stranger", letter.arrivalClass);
            Assert.Equal("First impression: Kira and Tam", letter.Label.ToString());
            Assert.Contains("Kira", letter.prose);
        }

        [Fact]
        public void SettingsConnectionTestReportsTheReply()
        {
            Host.NewColony();
            Assert.Contains("OK - reply:", TestConnection());
        }

        internal static string TestConnection()
        {
            // The settings window is opened in its own Do call, so the later polling output is not
            // mixed with its opening output.
            Host.Do("settings");
            string shown = Host.Do("click Test connection");
            // Polls at most 50 times, 100 ms apart (about five seconds), rereading the windows
            // until an OK or FAIL line appears; it returns the last output either way, so each
            // caller asserts which outcome it expects.
            for (int i = 0; i < 50 && !shown.Contains("OK - reply") && !shown.Contains("FAIL:"); i++)
            {
                Thread.Sleep(100);
                shown = Host.Do("windows");
            }
            return shown;
        }

        [Fact]
        public void SettingsWindowSavesWhatIsChangedOnClose()
        {
            Host.NewColony();
            // The saved settings file is deleted in the finally block, so it does not outlive this
            // test.
            string file = System.IO.Path.Combine(Mod.ConfigFolder, "Mod_fictionprimer.fictionprimer_FictionPrimerSettings.xml");
            try
            {
                // The first slider on the opening tab is set to 7, which must read back as
                // dailyCallCap; the kill switch sits on the Gameplay tab, and "close" is the only
                // step that can have written the file.
                Host.Do("settings", "type slider 0 [0..200] => 7", "click Gameplay", "click [ ] Pause all generation  (master kill switch)", "close");
                var reloaded = new FictionPrimerSettings();
                // Loading into a fresh instance makes the assertions read what reached the file
                // rather than the live settings.
                Scribe.LoadFrom(file, reloaded);
                Assert.True(reloaded.pauseAllGeneration);
                Assert.Equal(7, reloaded.dailyCallCap);
            }
            finally { System.IO.File.Delete(file); }
        }

        [Fact]
        public void DebugActionDumpsThePromptWithTheColonists()
        {
            Host.NewColony();
            string shown = Host.Do("debug Dump prompt to log");
            Assert.Contains("[Fiction Primer] Prompt:", shown);
            // The dumped prompt must carry colonist data down to a skill level, not just the
            // prompt header.
            Assert.Contains("Medicine 12", shown);
        }

        [Fact]
        public void LettersSurviveSaveAndLoad()
        {
            Host.NewColony();
            Host.Do("kill Jun sudden", "tick 200");
            string prose = Host.Letter<ChoiceLetter_DeathMoment>().prose;
            string file = System.IO.Path.GetTempFileName();
            // Saving and then loading through a temp file must bring back the same prose string
            // and the primer archive letter.
            Host.Do("save " + file, "load " + file);
            Assert.Equal(prose, Host.Letter<ChoiceLetter_DeathMoment>().prose);
            Assert.NotNull(Host.Letter<ChoiceLetter_PrimerArchive>());
        }
    }
}
