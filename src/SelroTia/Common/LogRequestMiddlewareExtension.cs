/*
 * Registers request logging before response logging, so the fields the request logger puts in
 * Items exist when the response logger reads them.
 */
using Microsoft.AspNetCore.Builder;

namespace SelroTia
{
    public static class LogRequestMiddlewareExtension
    {
        public static IApplicationBuilder UseLogMiddleware(this IApplicationBuilder app)
        {
            return app
                .UseMiddleware<LogRequestMiddleware>()
                .UseMiddleware<LogResponseMiddleware>();
        }
    }
}
