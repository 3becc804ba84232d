/*
 * Serves a JPEG image for an id that has timing data in LogUsage.Timings.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Web;

namespace AppCompleteGeneric.Controllers
{
    public class WorkController : Controller
    {

        public ActionResult GetWorkImg(string id)
        {
            if (AppCompleteGeneric.admin.LogUsage.Timings.ContainsKey(id)) {
                MemoryStream ms = AppCompleteGeneric.admin.CommonServer.CreateAndWriteImageToStream(id);
                return File(ms, "image/jpeg");
            } else {
                // An unknown id gets an empty JPEG response instead of an error.
                return File(new System.IO.MemoryStream(), "image/jpeg");
            }
        }

    }
}
