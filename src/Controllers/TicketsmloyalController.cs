/*
 * Shows one ticket for signed-in users. The page action passes only the id to its view.
 * ViewTicketDetail returns the ticket, its comments in order, its files and its assignee as JSON.
 */
using System.Web.Mvc;
using Helpdesk.Models;

namespace Helpdesk.Controllers
{
    [SignedIn]
    public class TicketsmloyalController : Controller
    {
        public ActionResult brimetecViewTicket(int ticketid)
        {
            ViewBag.ticketid = ticketid;
            return View();
        }

        public JsonResult ViewTicketDetail(int ticketid)
        {
            // reference_id matches the comment row_id that UpdateTicket stores through @row_id.
            return Json(Db.Query(@"
SELECT ticket_id, subject, created, generated_by_name, generated_by, ccs, brand_id, isSupportEmail FROM tickets WHERE ticket_id = @p0;
SELECT row_id, user_id, user_name, comment, is_internalreply, created FROM ticket_comments WHERE ticket_id = @p0 ORDER BY row_id;
SELECT reference_id, file_name, fileuniqueid FROM ticket_files WHERE ticket_id = @p0;
SELECT assignee AS tickettoreply FROM tickets WHERE ticket_id = @p0;", ticketid), JsonRequestBehavior.AllowGet);
        }
    }
}
