using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Helpdesk.Models;

namespace Helpdesk.Controllers
{
    [SignedIn]
    public class TicketsController : Controller
    {
        public ActionResult Dashboard(string ticketno, int page = 1)
        {
            int pageSize = Convert.ToInt32(Db.Query("SELECT page_size FROM users WHERE user_id = @p0", Session["UserID"])[0][0]["page_size"]);
            page = Math.Max(page, 1);
            var data = Db.Query(@"
SELECT t.ticket_id, t.subject, s.status_name, u.user_name AS assignee, t.created FROM tickets t
LEFT JOIN statuses s ON s.status_id = t.status_id LEFT JOIN users u ON u.user_id = t.assignee
ORDER BY t.ticket_id DESC LIMIT @p0 OFFSET @p1;
SELECT COUNT(*) AS total FROM tickets;", pageSize, (page - 1) * pageSize);
            ViewBag.ticketno = ticketno != null && ticketno.StartsWith("O$") ? ticketno.Substring(2) : null;
            ViewBag.page = page;
            ViewBag.hasNext = page * pageSize < Convert.ToInt64(data[1][0]["total"]);
            return View(data[0]);
        }

        public JsonResult ticketdata()
        {
            return Json(Db.Query(@"
SELECT team AS `group`, user_id, user_name FROM users ORDER BY team, user_name;
SELECT priority_id, priority_name FROM priorities ORDER BY priority_id;
SELECT brand_id, brand_name FROM brands ORDER BY brand_id;
SELECT status_id, status_name FROM statuses ORDER BY status_id;"), JsonRequestBehavior.AllowGet);
        }

        static string FilePath(string folder, string fileuniqueid, string filename)
        {
            return Path.Combine(folder, fileuniqueid + "$@$" + Path.GetFileName(filename));
        }

        [HttpPost]
        public JsonResult Upload()
        {
            var folder = Server.MapPath("~/Uploads/TicketFiles");
            Directory.CreateDirectory(folder);
            var saved = new List<object>();
            for (int i = 0; i < Request.Files.Count; i++)
            {
                var file = Request.Files[i];
                var fileuniqueid = Guid.NewGuid().ToString("N");
                file.SaveAs(FilePath(folder, fileuniqueid, file.FileName));
                saved.Add(new { filename = file.FileName, fileuniqueid });
            }
            return Json(saved);
        }
    }
}
