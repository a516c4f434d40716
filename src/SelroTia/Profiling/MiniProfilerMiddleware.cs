/*
 * ASP.NET Core middleware that profiles each request. It starts a MiniProfiler named after the
 * HTTP method and path and runs the rest of the pipeline. It then stops the profiler and logs its
 * text report inside a logging scope.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using StackExchange.Profiling;

// ReSharper disable once CheckNamespace
namespace SelroTia.Profiling
{
  public class MiniProfilerMiddleware
  {
    private readonly RequestDelegate _next;
    private readonly ILogger<MiniProfilerMiddleware> _logger;

    public MiniProfilerMiddleware(RequestDelegate next, ILogger<MiniProfilerMiddleware> logger)
    {
      if (next == null) throw new ArgumentNullException(nameof(next));
      if (logger == null) throw new ArgumentNullException(nameof(logger));

      _next = next;
      _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
      var pathSegments = new Uri(context.Request.GetDisplayUrl()).AbsolutePath; //hide query string from name, since it could contain personal data
      MiniProfiler.StartNew($"{context.Request.Method} {pathSegments}");
      try
      {
        await _next.Invoke(context).ConfigureAwait(false);
      }
      finally
      {
        // Runs in finally, so a report is logged even when later middleware throws, and the
        // exception still propagates afterwards. total_ms is added to the context built from the
        // request's Items before the scope opens.
        MiniProfiler.Current.Stop();
        var logContext = context.Items.ToLogContext();
        logContext.Add("total_ms", MiniProfiler.Current.DurationMilliseconds);
        using (_logger.BeginScope(logContext))
        {
          _logger.LogInformation("Timing details:" + Environment.NewLine + MiniProfiler.Current.ToReport());
        }
      }
    }
  }
}
