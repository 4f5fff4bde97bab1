/*
 * Returns the WebClient index.html from wwwroot as a text/html file, located relative to the
 * process working directory.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;

namespace DravaRex.Controllers
{
    public class WebClientController : ControllerBase
    {
        public IActionResult Index()
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "WebClient", "index.html");
            return PhysicalFile(path, "text/html");
        }
    }
}
