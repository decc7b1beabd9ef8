/*
 * Resolves dot-separated member paths such as "Master.MProb.Code" on any object by compiling an
 * expression-tree getter for each runtime type and path pair, then caching it. GetValueByPath
 * takes the model's runtime type and fetches or builds the delegate through GetAccessor. It turns
 * any failure into a null result, including a null link partway down the path. The cache is static
 * and shared across threads, so each pair is reflected and compiled on first use and reused
 * afterwards.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace ZendeRix.Helper;

/// <summary>
/// Reflection utility functions for accessing nested object properties and fields.
/// </summary>
public static class ReflectionHelpers
{
    /// <summary>
    /// Keyed by full type name plus path; entries are never removed, so the cache grows with each
    /// distinct type and path pair seen.
    /// </summary>
    private static ConcurrentDictionary<string, Func<object, object>> _accessorCache = new();

    private static Func<object, object?> GetAccessor(Type modelType, string path)
    {
        string cacheKey = modelType.FullName + "::" + path;
        // The factory may run more than once for the same key when first calls race, but only one
        // result is stored.
        return _accessorCache.GetOrAdd(cacheKey, _ =>
        {
            var target = Expression.Parameter(typeof(object), "target");
            // Each segment is resolved against the declared type of the expression built so far,
            // not the runtime type of the nested value.
            var expr = (Expression)Expression.Convert(target, modelType);
            string[] parts = path.Split('.');

            foreach (var part in parts)
            {
                PropertyInfo? prop = null;
                try
                {
                    prop = expr.Type.GetProperty(
                        part,
                        BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                }
                catch (AmbiguousMatchException)
                {
                    // Two classes in the hierarchy declare the same-named property. Prefer exact
                    // case-sensitive match, then fall back to the first match.
                    prop = expr.Type.GetProperties(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(p => p.Name == part)
                        ?? expr.Type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                .FirstOrDefault(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase));
                }

                // Fields are tried only when no public instance property matches; in the ambiguous
                // case the exact-case field is preferred before a case-insensitive scan.
                if (prop == null)
                {
                    FieldInfo? fld = null;
                    try
                    {
                        fld = expr.Type.GetField(part,
                            BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    }
                    catch (AmbiguousMatchException)
                    {
                        fld = expr.Type.GetField(part, BindingFlags.Instance | BindingFlags.Public)
                            ?? expr.Type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                                      .FirstOrDefault(f => string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase));
                    }

                    // An unknown segment yields a delegate that always returns null, and that
                    // delegate is cached too, so later lookups for the same path skip reflection.
                    if (fld == null)
                        return Expression.Lambda<Func<object, object?>>(
                            Expression.Constant(null, typeof(object)), target).Compile();

                    expr = Expression.Field(expr, fld);
                    continue;
                }

                expr = Expression.Property(expr, prop);
                if (expr.Type.IsValueType) { /* box at the end */ }
            }

            // Boxes value-type results such as decimal or DateTime so the delegate can return
            // object.
            var box = Expression.Convert(expr, typeof(object));
            var lambda = Expression.Lambda<Func<object, object?>>(box, target);
            return lambda.Compile();
        });
    }

    /// <summary>
    /// Retrieve a value from an object using dot-separated property/field path notation.
    /// Supports arbitrary nesting like "Master.MProb.Code".
    /// </summary>
    public static object? GetValueByPath(object? model, string path)
    {
        if (model == null) return null;
        var getter = GetAccessor(model.GetType(), path);
        // A null intermediate member makes the compiled chain throw NullReferenceException; the
        // catch turns that, and any other getter exception, into null.
        try { return getter(model); } catch { return null; }
    }
}
