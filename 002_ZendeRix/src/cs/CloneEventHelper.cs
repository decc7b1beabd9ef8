using System;
using System.Reflection;

namespace ZendeRix.cs
{
    /// <summary>
    /// A memberwise copy carries the original's event subscribers; DetachEvents drops them so a
    /// change on the copy does not notify whoever listens to the original.
    /// </summary>
    public static class CloneEventHelper
    {
        /// <summary>Clears the subscriber list of every field-like event of <paramref name="obj"/> (base types included) and returns it.</summary>
        public static T DetachEvents<T>(T obj)
        {
            if (obj == null) return obj;
            for (Type? type = obj.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A field-like event keeps its subscribers in a delegate field of the event's name.
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && type.GetEvent(field.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null)
                        field.SetValue(obj, null);
                }
            }
            return obj;
        }
    }
}
