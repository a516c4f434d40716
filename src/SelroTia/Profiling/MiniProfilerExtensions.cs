/*
 * Renders a MiniProfiler session as a plain-text timing report and exposes the profiler's elapsed
 * time. ToReport walks the timing tree depth first and writes one line per timing with its
 * duration and start offset. Each custom timing follows on its own lines, with its command text
 * and an optional stack snippet. Timings still running are measured against the profiler's
 * stopwatch, so a report can be built before the profiler stops. GetRoundedMilliseconds turns the
 * stopwatch readings into milliseconds with one decimal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using StackExchange.Profiling;

// ReSharper disable once CheckNamespace
namespace SelroTia.Profiling
{
  public static class MiniProfilerExtensions
  {
    /// <summary>
    /// Matches any run of 32 hex digits, and the 5-second timeout bounds matching time on long
    /// command strings.
    /// </summary>
    private static readonly Regex _md5Hash = new Regex("[a-fA-F0-9]{32}", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(5));

    public static string ToReport(this MiniProfiler profiler, bool htmlEncode = false)
    {
      // A null profiler yields an empty report rather than an exception.
      if (profiler == null) return string.Empty;

      var stopwatch = Stopwatch.StartNew();
      // Elapsed time of the whole profiler so far, used as the end point for any timing whose
      // DurationMilliseconds is still null. For example, elapsed 250 and start 40 prints 210 with
      // " so far".
      var durationMilliseconds = GetRoundedMilliseconds(profiler.GetStopwatch().ElapsedTicks, profiler.GetStopwatch().Frequency);

      var sb = new StringBuilder();

      // Create a header
      sb.Append(htmlEncode ? WebUtility.HtmlEncode(Environment.MachineName) : Environment.MachineName).Append(" at ").Append(DateTime.UtcNow).AppendLine();
      // An explicit stack gives a pre-order walk. Children are pushed last-to-first below, so they
      // pop in their original order and each subtree is written completely before its next
      // sibling.
      var allTimings = new Stack<Timing>();
      allTimings.Push(profiler.Root);
      while (allTimings.Count > 0)
      {
        var timing = allTimings.Pop();
        // For a depth-2 timing named query this prints, for example, ">> query = 12.5[ms]
        // +40[ms]"; the format shows up to two decimals with digit grouping.
        sb.AppendFormat(
          "{0} {1} = {2:###,##0.##}[ms]{3} +{4:###,##0.##}[ms]",
          new string('>', (int)timing.Depth),
          htmlEncode ? WebUtility.HtmlEncode(timing.Name) : timing.Name,
          // Use this to add in the duration if it was never stopped
          timing.DurationMilliseconds ?? durationMilliseconds - timing.StartMilliseconds,
          timing.DurationMilliseconds == null ? " so far" : string.Empty,
          timing.StartMilliseconds);
        if (timing.HasCustomTimings)
        {
          // Custom timings of all types are gathered into one list, pre-sized to their total
          // count, so they can be listed in start order across types. Meanwhile each type gets a
          // summary with its total time and command count.
          var timers = new List<KeyValuePair<string, CustomTiming>>(timing.CustomTimings.Sum(ct => ct.Value.Count));
          foreach (var kvp in timing.CustomTimings)
          {
            var type = kvp.Key;
            var customTimings = kvp.Value;

            timers.AddRange(kvp.Value.Select(ct => KeyValuePair.Create(type, ct)));
            sb.AppendFormat(" ({0} = {1:###,##0.##}[ms] in {2} cmd{3})",
              type,
              customTimings.Sum(ct => ct.DurationMilliseconds ?? durationMilliseconds - ct.StartMilliseconds),
              customTimings.Count,
              customTimings.Count == 1 ? string.Empty : "s");
          }
          foreach (var kvp in timers.OrderBy(kvp => kvp.Value.StartMilliseconds))
          {
            var type = kvp.Key;
            var customTiming = kvp.Value;

            sb.AppendLine();
            var timingLine = string.Format(
              "{0}{1} {2:###,##0.##}[ms]{3} +{4:###,##0.##}[ms] ",
              new string(' ', (int)timing.Depth + 2),
              type,
              // Use this to add in the duration if it was never stopped
              customTiming.DurationMilliseconds ?? durationMilliseconds - customTiming.StartMilliseconds,
              customTiming.DurationMilliseconds == null ? " so far" : string.Empty,
              customTiming.StartMilliseconds);
            sb.Append(timingLine);

            //Hide md-5 hashes from public server reports
            var hiddenCommandString = _md5Hash.Replace(customTiming.CommandString, "********");

            // Continuation lines of a multi-line command are padded to the prefix width so they
            // line up under the first command line.
            var cmdIndent = new string(' ', timingLine.Length);
            string cmd;
            using (var sr = new StringReader(hiddenCommandString))
            {
              while ((cmd = sr.ReadLine()) != null)
              {
                sb.Append(cmd);
                // When stack snippets are excluded, the last command line gets no trailing newline
                // and padding. Otherwise the snippet lands on its own padded line after the
                // command.
                if (sr.Peek() == -1 && profiler.Options.ExcludeStackTraceSnippetFromCustomTimings) break;
                sb.AppendLine();
                sb.Append(cmdIndent);
              }
            }

            if (!profiler.Options.ExcludeStackTraceSnippetFromCustomTimings)
            {
              sb.Append(customTiming.StackTraceSnippet);
            }
          }
        }
        // end this line
        sb.AppendLine();
        if (timing.HasChildren)
        {
          var children = timing.Children;
          for (var i = children.Count - 1; i >= 0; i--)
          {
            allTimings.Push(children[i]);
          }
        }
      }
      sb.AppendFormat("This report was generated in {0:###,##0.##}[ms]", GetRoundedMilliseconds(stopwatch.ElapsedTicks, Stopwatch.Frequency));
      stopwatch.Stop();
      return sb.ToString();
    }

    public static decimal DurationMillisecondsSoFar(this MiniProfiler profiler)
    {
      var st = profiler.GetStopwatch();
      return GetRoundedMilliseconds(st.ElapsedTicks, st.Frequency);
    }

    /// <summary>
    /// Converts stopwatch ticks to milliseconds truncated to one decimal. Ticks divided by
    /// frequency is seconds, and multiplying by TicksPerMillisecond (10,000) gives tenths of a
    /// millisecond. The int cast drops the fraction, and dividing by 10 returns to milliseconds.
    /// Example: 12,345,678 ticks at 10,000,000 Hz gives 12,345 tenths, returned as 1234.5.
    /// </summary>
    private static decimal GetRoundedMilliseconds(long ticks, long frequency)
    {
      var scale = TimeSpan.TicksPerMillisecond;
      var scaledTicks = scale * ticks;
      var roundedMilliseconds = (decimal)(int)(scaledTicks / frequency);
      return roundedMilliseconds / 10;
    }

  }
}
