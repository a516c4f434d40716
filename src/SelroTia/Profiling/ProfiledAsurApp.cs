/*
 * Decorates an IAsurApp so that each Send call is timed as a MiniProfiler step. The step name is
 * the wrapped object's concrete type name, then ".Send", then the URL. The step ends when the
 * awaited call finishes or throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

// ReSharper disable once CheckNamespace
namespace SelroTia.Profiling
{
  public class ProfiledAsurApp : IAsurApp
  {
    private readonly IAsurApp _wrapped;
    private readonly string _wrappedName;

    public ProfiledAsurApp(IAsurApp wrapped)
    {
      if (wrapped == null) throw new ArgumentNullException(nameof(wrapped));

      _wrapped = wrapped;
      _wrappedName = wrapped.GetType().Name;
    }

    public async Task Send(string url, string soapAction, string xml, IDictionary<string, object> logContext)
    {
      using (MiniProfiler.Current.Step($"{_wrappedName}.Send {url}"))
      {
        await _wrapped.Send(url, soapAction, xml, logContext).ConfigureAwait(false);
      }
    }
  }
}
