using Microsoft.AspNetCore.Mvc;

namespace DravaRex.Controllers
{
    /// <summary>
    /// Holds the paths of the auditors' Power BI report files, which Startup sets in the
    /// GingerExAuditor mode.
    /// </summary>
    public class CommandsController : ControllerBase
    {
        public static string AdAuditPBixFilePath { get; set; }
        public static string FsAuditPBixFilePath { get; set; }
        public static string LogonAuditPBixFilePath { get; set; }
    }
}
