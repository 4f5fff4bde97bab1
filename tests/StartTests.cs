using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public async Task ProgramStartsWithShippedSettingsCreatesDatabaseAndAnswers()
        {
            using var host = new ProgramHost();
            string answer = await host.CreateClient().GetStringAsync("/api/values");
            Assert.Equal("[\"value1\",\"value2\"]", answer);
            Assert.True(File.Exists(Path.Combine(host.ContentRoot, "Data", "DravaRex.sqlite")));
        }
    }
}
