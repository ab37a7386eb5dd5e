/*
 * These tests check the rules the jobs depend on: how deaths, breaks and arrivals are classified,
 * which events are skipped, how model failures are worded, and how pausing, the daily cap and the
 * burst threshold limit the calls. Several tests call Host.NewColony more than once, so each phase
 * starts from default settings and a fresh colony. CategorizeError is called directly, without a
 * colony.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Verse;
using Xunit;

namespace FictionPrimer.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void DeathClassFollowsTheHitsAndIneligibleDeathsKeepTheGameLetter()
        {
            // With a ten-day minimum, Kira, who joins and dies within about 900 ticks, falls far
            // short of the service rule.
            Host.NewColony(s => s.deathMomentMinDays = 10);
            // With no class argument, the kill is expected to be classed as lingering from its
            // hits.
            Host.Do("kill Mo", "tick 200");
            Assert.Equal("lingering", Host.Letter<ChoiceLetter_DeathMoment>().deathClass);
            Host.Do("kill Jun violent", "tick 200");
            Assert.Equal("violent", Host.Letter<ChoiceLetter_DeathMoment>().deathClass);

            // A colonist who joined after the start must have served the minimum days; an animal must be bonded.
            Host.Do("tick 700", "join Kira", "tick 200", "kill Kira sudden", "kill Spot sudden", "tick 200");
            // Only Mo and Jun get mod letters; Kira and Spot keep the game's Death letter, which
            // gives two of each kind.
            Assert.Equal(2, Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_DeathMoment>().Count());
            Assert.Equal(2, Find.LetterStack.LettersListForReading.Count(l => l.def.defName == "Death"));
        }

        [Fact]
        public void MinorBreaksAreSkippedAndNonViolentOnesUseTheNegativeLetter()
        {
            Host.NewColony();
            // SadWander counts as a minor break and produces no letter at all.
            Host.Do("break Ada SadWander");
            Assert.Null(Host.Letter<ChoiceLetter_MentalBreak>());
            Host.Do("break Mo HideInRoom");
            var letter = Host.Letter<ChoiceLetter_MentalBreak>();
            Assert.Equal("FictionPrimer_MentalBreak_Negative", letter.def.defName);
            Assert.False(letter.isViolent);
        }

        [Fact]
        public void ArrivalsAreClassifiedAndEarlyJoinsIgnored()
        {
            Host.NewColony();
            // A join right after the start, before tick 700, gets no first-impression letter.
            Host.Do("join Kira", "tick 200");
            Assert.Null(Host.Letter<ChoiceLetter_FirstImpression>());

            Host.NewColony();
            Host.Do("tick 700", "join Bo", "join Tam rescued", "join Kira refugee", "tick 200");
            var classes = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_FirstImpression>().Select(l => l.arrivalClass);
            // The classes are sorted before comparing, so letter order does not matter: no
            // argument gives earned, "rescued" gives rescued-bedside, and "refugee" gives
            // refugee_group.
            Assert.Equal(new[] { "earned", "refugee_group", "rescued-bedside" }, classes.OrderBy(c => c));
        }

        [Fact]
        public void ModelFailuresReachThePlayerAsPlainReasons()
        {
            Host.NewColony(s => s.apiKey = "wrong", Host.StartServer("secret"));
            Assert.Contains("Authentication failed (HTTP 401)", Host.Do("windows"));

            // A connection to port 1 is expected to fail, for the primer and for the settings
            // connection test alike.
            Host.NewColony(port: "1");
            Assert.Contains("Endpoint unreachable", Host.Do("windows"));
            Assert.Contains("FAIL:", JobTests.TestConnection());

            Host.NewColony(s => s.maxTokens = 20);
            // A 20-token cap is expected to cut the primer off, which must surface as the
            // token-limit reason.
            Assert.Contains("Generation hit the token limit", Host.Do("windows"));
        }

        [Fact]
        public void CancelStopsAPrimerStillWaitingForTheModel()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);   // takes the connection and never answers
            silent.Start();
            Host.NewColony(port: ((IPEndPoint)silent.LocalEndpoint).Port.ToString());
            Assert.Contains("Writing the opening passage...", Host.Do("windows"));   // the keyed label
            // Cancel must end the waiting primer, so no archive letter is created afterwards.
            Assert.Contains("generation canceled", Host.Do("click Cancel"));
            Assert.Null(Host.Letter<ChoiceLetter_PrimerArchive>());
            silent.Stop();
        }

        [Fact]
        public void PauseDailyCapAndBurstLimitTheCalls()
        {
            Host.NewColony(s => s.pauseAllGeneration = true);
            // With the master switch on, the start makes no call and writes no primer letter.
            Assert.Null(Host.Letter<ChoiceLetter_PrimerArchive>());

            // The primer spends the only call of the day, so the death keeps the game's letter.
            Host.NewColony(s => s.dailyCallCap = 1);
            Host.Do("kill Jun sudden", "tick 200");
            Assert.Null(Host.Letter<ChoiceLetter_DeathMoment>());

            // The second death within the burst window keeps the mod's letter, without prose.
            Host.NewColony(s => s.deathBurstThreshold = 2);
            Host.Do("kill Jun sudden", "kill Ada sudden", "tick 200");
            var letters = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_DeathMoment>().ToList();
            // Letters are listed in arrival order: Jun's letter has prose, and Ada's, the second
            // death within the burst window, has none.
            Assert.Equal(new[] { true, false }, letters.Select(l => l.generated));
        }

        [Fact]
        public void FailedDeathProseKeepsTheGameTextUnderTheReason()
        {
            Host.NewColony(port: "1");
            Host.Do("kill Jun sudden", "tick 200");
            string text = Host.Letter<ChoiceLetter_DeathMoment>().Text.ToString();
            Assert.Contains("Endpoint unreachable", text);
            // The failure reason comes first and the game's own death text stays at the end of the
            // letter.
            Assert.EndsWith("Jun has died.", text);
        }

        [Fact]
        public void ErrorCategoriesMatchInOrder()
        {
            Assert.StartsWith("Provider error", PrimerGameComponent.CategorizeError("HTTP 504 Gateway Timeout"));
            // A 401 with empty content is still classed as an empty response, so the empty-content
            // check is matched before the HTTP code; a null message falls through to the unknown
            // category.
            Assert.StartsWith("The model returned an empty response", PrimerGameComponent.CategorizeError("HTTP 401: empty content"));
            Assert.StartsWith("Request timed out", PrimerGameComponent.CategorizeError("Request timed out after 30 s"));
            Assert.Equal("Generation failed (unknown error).", PrimerGameComponent.CategorizeError(null));
        }
    }
}
