/*
 * Serves a static HTML page from a wwwroot subfolder under the process working directory, and
 * renders an error view tagged with a request id.
 */
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using System.IO;

namespace DravaRex.Controllers
{
    public class GingerExAuditorController : Controller
    {
        public IActionResult Index()
        {
            var currentDirectory = Directory.GetCurrentDirectory();
            // The path is built from the working directory, not the content root.
            var pathToIndex = Path.Combine(currentDirectory, "wwwroot", "GingerExAuditor", "index.html");
            return PhysicalFile(pathToIndex, "text/html");
        }

        public IActionResult Error()
        {
            ViewData["RequestId"] = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
            return View();
        }
    }
}
