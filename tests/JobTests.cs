using System.Linq;
using Verse;
using Xunit;

namespace FictionPrimer.Tests
{
    public class JobTests
    {
        [Fact]
        public void NewColonyGetsPrimerPassageAndArchiveLetter()
        {
            Host.NewColony();
            var letter = Host.Letter<ChoiceLetter_PrimerArchive>();
            Assert.NotNull(letter);
            Assert.Contains("<color=#85D1ED>Mo</color>", letter.Text.ToString());
        }
    }
}
