/*
 * Converts between the object-keyed HttpContext.Items shape and the string-keyed shape used as
 * logging scope, and merges string-keyed dictionaries.
 */
using System.Linq;
using System.Collections.Generic;

namespace SelroTia
{
    public static class LoggerExtentions
    {
        public static IDictionary<object, object> ToHttpContext(this IDictionary<string, object> state)
        {
            return state.ToDictionary(pair => (object) pair.Key, pair => pair.Value);
        }

        public static IDictionary<string, object> ToLogContext(this IDictionary<object, object> state)
        {
            // Entries with non-string keys are dropped rather than converted.
            return state.Where(pair => pair.Key is string).ToDictionary(pair => (string) pair.Key, pair => pair.Value);
        }

        public static IDictionary<string, object> Append(this IDictionary<string, object> state,
            IDictionary<string, object> replaceOrAddValues)
        {
            // Works on a copy, so the input dictionary is left unchanged. A null state starts
            // empty, and values from replaceOrAddValues win on matching keys.
            var result =
                state == null
                    ? new Dictionary<string, object>()
                    : new Dictionary<string, object>(state);

            foreach (var pair in replaceOrAddValues)
            {
                result[pair.Key] = pair.Value;
            }

            return result;
        }
    }
}
