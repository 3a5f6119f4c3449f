using System.Web.Mvc;

namespace Helpdesk.Controllers
{
    // Pages need a signed-in user: a page request goes to the sign-in form, an AJAX call gets the message.
    public class SignedInAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var http = filterContext.HttpContext;
            if (http.Session["UserID"] != null)
                return;
            if (http.Request.IsAjaxRequest())
                filterContext.Result = new JsonResult
                {
                    Data = new { ErrorMessage = "Your session has expired, please sign in again." },
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };
            else
                filterContext.Result = new RedirectResult(new UrlHelper(filterContext.RequestContext)
                    .Action("Login", "Home", new { returnUrl = http.Request.RawUrl }));
        }
    }
}
