/*
 * Serves the SharepointToDoClient index.html from wwwroot and renders an error view tagged with an
 * identifier for the request.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.Mvc;

namespace DravaRex.Controllers
{
    public class WebController : Controller
    {
        public WebController()
        {
        }

        public IActionResult Index()
        {
            // Resolved against the working directory.
            var path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "SharepointToDoClient", "index.html");
            return PhysicalFile(path, "text/html");
        }

        public IActionResult Error()
        {
            // Prefers the current diagnostic Activity id and falls back to the request's
            // TraceIdentifier when no Activity is active.
            ViewData["RequestId"] = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
            return View();
        }
    }
}
