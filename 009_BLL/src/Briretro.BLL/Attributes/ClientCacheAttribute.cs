/*
 * After the action runs, replaces any Cache-Control header on the response. Public lets shared
 * caches store it as well as the browser.
 */
using System;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace Briretro.BLL.Attributes
{
    // Lets the browser cache the response for the given number of hours.
    public class ClientCacheAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// When unset, Hours is 0, which gives max-age=0. Hours = 2 gives 7200 seconds.
        /// </summary>
        public int Hours { get; set; }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Response != null)
            {
                actionExecutedContext.Response.Headers.CacheControl = new CacheControlHeaderValue
                {
                    Public = true,
                    MaxAge = TimeSpan.FromHours(Hours)
                };
            }
        }
    }
}
