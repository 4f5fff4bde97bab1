using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class WebAppTests
    {
        [Fact]
        public async Task WebAppsAreServedAndErrorViewShowsTheRequestId()
        {
            using var host = new ProgramHost();
            var client = host.CreateClient();
            // Each route serves the page of its own app, told apart by the title.
            foreach (var (route, app) in new[] { ("/Grid", "Grid"), ("/GingerExAuditor", "GingerExAuditor"), ("/Web", "SharepointToDoClient"), ("/WebClient", "WebClient") })
                Assert.Contains("<title>" + app + "</title>", await client.GetStringAsync(route));

            var error = await client.GetAsync("/Grid/Error");
            // The error view shows a non-empty request id.
            Assert.Matches("Request ID:</strong> <code>[^<]+</code>", await error.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TemplateEndpointsAnswerAsWritten()
        {
            using var host = new ProgramHost();
            var client = host.CreateClient();
            var body = new StringContent("\"x\"", Encoding.UTF8, "application/json");
            // These endpoints give fixed answers and ignore the request body.
            Assert.Equal("[\"value1\",\"value2\"]", await client.GetStringAsync("/api/values"));
            Assert.Equal("value", await client.GetStringAsync("/api/values/5"));
            Assert.True((await client.PostAsync("/api/values", body)).IsSuccessStatusCode);
            Assert.True((await client.PutAsync("/api/values/5", body)).IsSuccessStatusCode);
            Assert.True((await client.DeleteAsync("/api/values/5")).IsSuccessStatusCode);
            Assert.Equal("value", await client.GetStringAsync("/WeatherForecast"));
        }
    }
}
