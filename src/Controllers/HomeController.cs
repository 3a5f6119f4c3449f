/*
 * Handles sign-in, sign-out and password change. The POST Login finds the user by id, verifies the
 * password against the stored PBKDF2 string, and puts UserID and UserName in the session, which
 * the SignedIn filter and the ticket controllers read. ChangePassword checks the current password
 * of the session's user before storing a new salt and hash.
 */
using System;
using System.Security.Cryptography;
using System.Web.Mvc;
using Helpdesk.Models;

namespace Helpdesk.Controllers
{
    public class HomeController : Controller
    {
        // A password is stored as "salt:hash" (Base64): PBKDF2-SHA256 with a random salt of its own.
        static string HashPassword(string password, string salt)
        {
            // 100000 iterations and a 32-byte key. With the 16-byte salt made in ChangePassword,
            // the stored text is 24 Base64 characters, a colon and 44 more, 69 in all.
            using (var kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 100000, HashAlgorithmName.SHA256))
                return salt + ":" + Convert.ToBase64String(kdf.GetBytes(32));
        }

        static bool CheckPassword(string password, string stored)
        {
            // The part before the colon is reused as the salt, so the right password rebuilds the
            // whole stored string and a wrong one does not.
            return HashPassword(password, stored.Split(':')[0]) == stored;
        }

        // The menu's Logout comes here: the session ends and the sign-in form shows.
        public ActionResult Login(string returnUrl)
        {
            // Clear empties the values at once, so nothing later in this request sees a user.
            // Abandon discards the session when the request ends.
            Session.Clear();
            Session.Abandon();
            ViewBag.returnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        public ActionResult Login(string user_id, string password, string returnUrl)
        {
            // A null id binds as empty text. An unknown id and a wrong password get the same
            // message.
            var users = Db.Query("SELECT user_id, user_name, password_hash FROM users WHERE user_id = @p0", user_id ?? "")[0];
            if (users.Count == 0 || !CheckPassword(password ?? "", (string)users[0]["password_hash"]))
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
            // The checks run in order, and only the first failing one sets the message.
            if (!CheckPassword(current ?? "", (string)Db.Query("SELECT password_hash FROM users WHERE user_id = @p0", userId)[0][0]["password_hash"]))
                ViewBag.Message = "The current password is wrong.";
            else if (string.IsNullOrEmpty(newpassword))
                ViewBag.Message = "The new password is empty.";
            else if (newpassword != confirm)
                ViewBag.Message = "The new password and its confirmation differ.";
            else
            {
                // Each change gets a new 16-byte salt, so the stored string differs even when the
                // same password is set again.
                var salt = new byte[16];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(salt);
                Db.Query("UPDATE users SET password_hash = @p1 WHERE user_id = @p0", userId, HashPassword(newpassword, Convert.ToBase64String(salt)));
                ViewBag.Message = "Your password has been changed.";
            }
            return View();
        }
    }
}
