using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TellaLor.Cloud;

/// <summary>
/// A bill number handed out once. While a bill is only on screen it carries
/// a placeholder from <see cref="For"/>, and <see cref="Give"/> swaps every
/// placeholder for the number the sale was given.
/// </summary>
internal static partial class BillNumbers
{
    // The last tag handed out, so two placeholders made in the same tick
    // never share one.
    private static long _lastTag;

    // #BILL{tag}#{lead}#{pad}#
    [GeneratedRegex(@"#BILL([A-Za-z0-9._-]{1,40})#([^#""\\]{0,40})#([1-9])#", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    /// <summary>The placeholder the bill gets while the bill is only on
    /// screen, with its lead and a padding of 1 to 9.</summary>
    public static string For(string lead, int pad)
    {
        // At least the clock, and always above the last tag: two calls in the same tick get
        // consecutive values instead of equal ones.
        var tag = Math.Max(DateTime.UtcNow.Ticks, Interlocked.Increment(ref _lastTag));
        // Exchange, not compare-and-swap, so two threads racing here can still reach the same tag.
        Interlocked.Exchange(ref _lastTag, tag);
        return $"#BILL{tag}#{lead}#{Math.Clamp(pad, 1, 9)}#";
    }

    /// <summary>True while the text still carries a placeholder.</summary>
    public static bool Waiting(string? text) => text is not null && Placeholder().IsMatch(text);

    /// <summary>Put the numbers in, everywhere in the object graph under
    /// <paramref name="root"/>.</summary>
    public static void Give(object? root, IReadOnlyDictionary<string, string> numbers)
    {
        // Nothing to swap, so the graph is not walked at all.
        if (numbers.Count == 0) return;

        // Compared by reference, so a node reached twice or a cycle is walked once and objects
        // with custom Equals are not merged.
        Walk(root, numbers, new HashSet<object>(ReferenceEqualityComparer.Instance));
    }

    private static string Replace(string text, IReadOnlyDictionary<string, string> numbers)
    {
        // Every tag present, not just the first.
        if (!text.Contains("#BILL", StringComparison.Ordinal)) return text;

        foreach (var (tag, number) in numbers)
            text = text.Replace(tag, number, StringComparison.Ordinal);

        return text;
    }

    private static void Walk(object? node, IReadOnlyDictionary<string, string> numbers, HashSet<object> seen)
    {
        // Value types are skipped, so strings inside structs are never replaced.
        if (node is null || node is string || node.GetType().IsValueType || !seen.Add(node)) return;

        // Strings in a list are written back in place when the list allows it.
        if (node is IList list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] is string text)
                {
                    var replaced = Replace(text, numbers);
                    // Replace returns the same instance when nothing matched, so an unchanged
                    // string is never written back; a read-only list is left as it is.
                    if (!ReferenceEquals(replaced, text) && !list.IsReadOnly) list[i] = replaced;
                }
                else Walk(list[i], numbers, seen);
            }
            return;
        }

        // Any other collection, a dictionary or set included, is not entered.
        if (node is IEnumerable) return;

        // Only this program's own types are walked; anything else is left alone.
        if (node.GetType().Namespace?.StartsWith("TellaLor", StringComparison.Ordinal) is not true) return;

        foreach (var prop in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.GetIndexParameters().Length > 0 || !prop.CanRead) continue;
            if (prop.PropertyType == typeof(string))
            {
                // A read-only string property is left as it is, even when it holds a placeholder.
                if (prop.CanWrite && prop.GetValue(node) is string text)
                {
                    var replaced = Replace(text, numbers);
                    if (!ReferenceEquals(replaced, text)) prop.SetValue(node, replaced);
                }
            }
            else if (!prop.PropertyType.IsValueType)
                Walk(prop.GetValue(node), numbers, seen);
        }
    }
}
