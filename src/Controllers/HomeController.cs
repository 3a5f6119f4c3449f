using System.Web.Mvc;
using Helpdesk.Models;

namespace Helpdesk.Controllers
{
    public class HomeController : Controller
    {
        // The menu's Logout comes here: the session ends and the sign-in form shows.
        public ActionResult Login(string returnUrl)
        {
            Session.Clear();
            Session.Abandon();
            ViewBag.returnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        public ActionResult Login(string user_id, string password, string returnUrl)
        {
            var users = Db.Query("SELECT user_id, user_name FROM users WHERE user_id = @p0 AND password_hash = SHA2(@p1, 256)",
                user_id ?? "", password ?? "")[0];
            if (users.Count == 0)
            {
                ViewBag.returnUrl = returnUrl;
                ViewBag.Error = "Invalid user id or password";
                return View();
            }
            Session["UserID"] = users[0]["user_id"];
            Session["UserName"] = users[0]["user_name"];
            if (!string.IsNullOrEmpty(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Dashboard", "Tickets");
        }
    }
}
