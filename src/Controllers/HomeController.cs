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
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Dashboard", "Tickets");
        }

        [SignedIn]
        public ActionResult ChangePassword()
        {
            return View();
        }

        [HttpPost, SignedIn]
        public ActionResult ChangePassword(string current, string newpassword, string confirm)
        {
            var userId = Session["UserID"];
            if (Db.Query("SELECT user_id FROM users WHERE user_id = @p0 AND password_hash = SHA2(@p1, 256)", userId, current ?? "")[0].Count == 0)
                ViewBag.Message = "The current password is wrong.";
            else if (string.IsNullOrEmpty(newpassword))
                ViewBag.Message = "The new password is empty.";
            else if (newpassword != confirm)
                ViewBag.Message = "The new password and its confirmation differ.";
            else
            {
                Db.Query("UPDATE users SET password_hash = SHA2(@p1, 256) WHERE user_id = @p0", userId, newpassword);
                ViewBag.Message = "Your password has been changed.";
            }
            return View();
        }
    }
}
