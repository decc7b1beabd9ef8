/*
 * Reads a dot-separated member path from an object at runtime by compiling an expression-tree
 * accessor for each model type and path, then caching it. GetValueByPath gets its accessor from
 * GetAccessor, which resolves each segment with FindProperty and falls back to a public field. A
 * path with an unknown segment yields an accessor that returns null, and exceptions raised while
 * reading are also turned into null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace ZendeRix.Helper;

public static class ReflectionHelpers
{
    // Compiled accessors, cached per model type and property path.
    private static ConcurrentDictionary<string, Func<object, object>> _accessorCache = new();

    // Walks from the most derived type upward so a member hidden with 'new' resolves to the nearest declaration.
    private static PropertyInfo? FindProperty(Type type, string name)
    {
        for (Type? t = type; t != null; t = t.BaseType)
        {
            // DeclaredOnly limits each lookup to one level of the hierarchy, and IgnoreCase lets
            // "total" match a property named Total.
            PropertyInfo? p = t.GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly);
            if (p != null)
                return p;
        }
        return null;
    }

    private static Func<object, object> GetAccessor(Type modelType, string path)
    {
        // For example, "Ns.Order::Customer.Name"; each key is compiled once.
        string cacheKey = modelType.FullName + "::" + path;
        return _accessorCache.GetOrAdd(cacheKey, _ =>
        {
            ParameterExpression param = Expression.Parameter(typeof(object), "target");
            // Each later segment resolves against the previous expression's static type, so in
            // "Customer.Name" the Name member is looked up on Customer's declared type.
            Expression body = Expression.Convert(param, modelType);
            string[] parts = path.Split('.');

            foreach (string part in parts)
            {
                PropertyInfo? prop = FindProperty(body.Type, part);

                if (prop is null)
                {
                    FieldInfo? field = body.Type.GetField(part,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                    // The null accessor is itself cached, so the missing member is not looked up
                    // again for this type and path.
                    if (field is null)
                    {
                        // property was not found on modelType — return a null-producing accessor
                        // instead of throwing, allowing the report to continue without this column
                        return Expression.Lambda<Func<object, object>>(
                            Expression.Constant(null, typeof(object)),
                            param).Compile();
                    }

                    body = Expression.Field(body, field);
                }
                else
                {
                    body = Expression.Property(body, prop);
                }
            }

            // Boxes value-type results, such as decimal, to match the object return type.
            Expression converted = Expression.Convert(body, typeof(object));
            return Expression.Lambda<Func<object, object>>(converted, param).Compile();
        });
    }

    public static object? GetValueByPath(object? model, string path)
    {
        if (model == null)
            return null;

        var accessor = GetAccessor(model.GetType(), path);
        // A null intermediate in the path throws while reading, which returns null.
        try { return accessor(model); } catch { return null; }
    }
}
