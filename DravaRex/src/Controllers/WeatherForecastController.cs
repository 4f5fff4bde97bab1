/*
 * Sample controller routed at /WeatherForecast whose single GET returns a fixed string, with a
 * logger supplied by dependency injection.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace DravaRex.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class WeatherForecastController : ControllerBase
    {
        private static readonly string[] Summaries = new[]
        {
            "Freezing", "Bracing", "Chilly", "Cool", "Mild", "Warm", "Balmy", "Hot", "Sweltering", "Scorching"
        };

        private readonly ILogger<WeatherForecastController> _logger;

        /// <summary>
        /// The framework's container injects a logger typed to this controller each time one is
        /// constructed.
        /// </summary>
        public WeatherForecastController(ILogger<WeatherForecastController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public dynamic Get()
        {
            return "value" ;
        }
    }
}
