/*
 * Lists tickets and records replies, and every action needs a signed-in session. Dashboard pages
 * the tickets by the user's stored page size, which UserSettings shows and updates. A reply takes
 * two calls. Upload saves the files under generated ids and returns filename and fileuniqueid
 * pairs. UpdateTicket takes those pairs back as JSON, stores the comment, the file rows and the
 * ticket's new status, assignee and CCs in one SQL text, and then mails the requester with the
 * files attached from the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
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
            // Two result sets come back: the page of rows and the total count. With pageSize 20
            // and page 3, OFFSET is 40, which gives rows 41 to 60.
            var data = Db.Query(@"
SELECT t.ticket_id, t.subject, s.status_name, u.user_name AS assignee, t.created FROM tickets t
LEFT JOIN statuses s ON s.status_id = t.status_id LEFT JOIN users u ON u.user_id = t.assignee
ORDER BY t.ticket_id DESC LIMIT @p0 OFFSET @p1;
SELECT COUNT(*) AS total FROM tickets;", pageSize, (page - 1) * pageSize);
            // Only a value starting with "O$" reaches the view, with the prefix cut off: "O$1234"
            // becomes "1234". Any other value becomes null.
            ViewBag.ticketno = ticketno != null && ticketno.StartsWith("O$") ? ticketno.Substring(2) : null;
            ViewBag.page = page;
            // COUNT(*) comes back as a 64-bit number. With page 3 and size 20, 60 < 61 tickets is
            // true, but 60 tickets gives false.
            ViewBag.hasNext = page * pageSize < Convert.ToInt64(data[1][0]["total"]);
            return View(data[0]);
        }

        public ActionResult UserSettings(string returnUrl)
        {
            ViewBag.pagesize = Db.Query("SELECT page_size FROM users WHERE user_id = @p0", Session["UserID"])[0][0]["page_size"];
            ViewBag.returnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        public ActionResult UserSettings(string pagesize, string returnUrl)
        {
            // Text that is not an integer, and any number below 1, is rejected. The entered text
            // is echoed back into the form.
            if (!int.TryParse(pagesize, out int size) || size < 1)
            {
                ViewBag.pagesize = pagesize;
                ViewBag.returnUrl = returnUrl;
                ViewBag.Message = "Rows per page must be a whole number of 1 or more.";
                return View();
            }
            Db.Query("UPDATE users SET page_size = @p1 WHERE user_id = @p0", Session["UserID"], size);
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Dashboard");
        }

        public JsonResult ticketdata()
        {
            // The query returns four result sets in this order: users by team, priorities, brands
            // and statuses. `group` is quoted because GROUP is a reserved word.
            return Json(Db.Query(@"
SELECT team AS `group`, user_id, user_name FROM users ORDER BY team, user_name;
SELECT priority_id, priority_name FROM priorities ORDER BY priority_id;
SELECT brand_id, brand_name FROM brands ORDER BY brand_id;
SELECT status_id, status_name FROM statuses ORDER BY status_id;"), JsonRequestBehavior.AllowGet);
        }

        static string FilePath(string folder, string fileuniqueid, string filename)
        {
            // GetFileName keeps only the last part of the name the client sent, so "C:\docs\a.pdf"
            // becomes "a.pdf". The unique id is joined to that name with a fixed separator.
            // UpdateTicket rebuilds the same path.
            return Path.Combine(folder, fileuniqueid + "$@$" + Path.GetFileName(filename));
        }

        // the file types that the page lets a reply attach
        static readonly Regex AllowedFile = new Regex(@"\.(pdf|txt|doc|docx|ppt|pptx|xls|xlsx|zip|rar|png|jpg|jpeg|gif|csv|xml|wmz|ai|html|htm)$", RegexOptions.IgnoreCase);

        [HttpPost]
        public JsonResult Upload()
        {
            var folder = Server.MapPath("~/Uploads/TicketFiles");
            Directory.CreateDirectory(folder);
            var saved = new List<object>();
            for (int i = 0; i < Request.Files.Count; i++)
            {
                var file = Request.Files[i];
                // The extension is matched at the end of the name and case does not count.
                // "report.PDF" passes and "a.pdf.exe" does not.
                if (!AllowedFile.IsMatch(file.FileName))
                    return Json(new { ErrorMessage = "File type/extension not allowed!" });
                // The "N" format gives 32 hex digits with no hyphens.
                var fileuniqueid = Guid.NewGuid().ToString("N");
                file.SaveAs(FilePath(folder, fileuniqueid, file.FileName));
                saved.Add(new { filename = file.FileName, fileuniqueid });
            }
            return Json(saved);
        }

        [HttpPost]
        public JsonResult UpdateTicket(int ticket_id, string subject, string comment, string assignee, int laststatus,
            string attached_files, string arrPrevcomments, string ccs)
        {
            try
            {
                // The raised limit lets long lists of earlier comments deserialize.
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var files = json.Deserialize<List<Dictionary<string, string>>>(attached_files ?? "[]");
                // Entries whose filename is "0" are neither stored nor attached.
                files.RemoveAll(file => file["filename"] == "0");
                // The positions are fixed: @p0 ticket, @p1 user id, @p2 user name, @p3 comment,
                // @p4 status, @p5 assignee and @p6 CCs. File values follow from @p7.
                var values = new List<object> { ticket_id, Session["UserID"], Session["UserName"], comment, laststatus, assignee, ccs ?? "" };
                // The MySQL variable @row_id holds the new comment's id, so each file row can
                // reference it within the same statement batch.
                var sql = new StringBuilder(@"
INSERT INTO ticket_comments (ticket_id, user_id, user_name, comment, is_internalreply, created) VALUES (@p0, @p1, @p2, @p3, 0, NOW());
SET @row_id = LAST_INSERT_ID();");
                foreach (var file in files)
                {
                    // Count is read before the adds, so with two files the first gets @p7 and @p8
                    // and the second @p9 and @p10.
                    sql.AppendFormat("INSERT INTO ticket_files (ticket_id, reference_id, file_name, fileuniqueid) VALUES (@p0, @row_id, @p{0}, @p{1});",
                        values.Count, values.Count + 1);
                    values.Add(file["filename"]);
                    values.Add(file["fileuniqueid"]);
                }
                sql.Append("UPDATE tickets SET status_id = @p4, assignee = @p5, ccs = @p6 WHERE ticket_id = @p0;");
                sql.Append("SELECT generated_by FROM tickets WHERE ticket_id = @p0;");
                // The INSERT, SET and UPDATE statements return no columns, so Db skips them and
                // set [0] is this SELECT. Everything is committed before any mail is sent.
                var requester = (string)Db.Query(sql.ToString(), values.ToArray())[0][0]["generated_by"];

                var body = new StringBuilder(comment);
                // A null or "null" value yields an empty list. Only comments whose
                // is_internalreply reads "0" are added below the new one, with the name and date
                // HTML-encoded.
                foreach (var earlier in json.Deserialize<List<Dictionary<string, object>>>(arrPrevcomments ?? "[]") ?? new List<Dictionary<string, object>>())
                {
                    if (Convert.ToString(earlier["is_internalreply"]) == "0")
                        body.AppendFormat("<hr /><p><b>{0}</b> {1}</p>{2}", HttpUtility.HtmlEncode(earlier["user_name"]),
                            HttpUtility.HtmlEncode(earlier["created"]), earlier["comment"]);
                }
                using (var mail = new MailMessage { Subject = subject, Body = body.ToString(), IsBodyHtml = true })
                using (var smtp = new SmtpClient())
                {
                    mail.To.Add(requester);
                    foreach (var cc in (ccs ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        mail.CC.Add(cc.Trim());
                    var folder = Server.MapPath("~/Uploads/TicketFiles");
                    foreach (var file in files)
                        mail.Attachments.Add(new Attachment(FilePath(folder, file["fileuniqueid"], file["filename"])) { Name = file["filename"] });
                    smtp.Send(mail);
                }
                return Json(new { ticket_id });
            }
            catch (Exception ex)
            {
                // A failure in JSON, the database or mail is returned as ErrorMessage, the same
                // shape SignedIn uses for an expired session.
                return Json(new { ErrorMessage = ex.Message });
            }
        }
    }
}
