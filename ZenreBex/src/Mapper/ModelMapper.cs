/*
 * Converts between contract and server models by creating a new T and copying values across by
 * property name. Reference values such as lists are shared, not copied, and a null source throws.
 */
using System.Reflection;

namespace ZenreBex.Mapper
{
    /// <summary>
    /// Kopiert gleichnamige öffentliche Eigenschaften zwischen Vertragsmodellen und Server-Modellen.
    /// </summary>
    public static class ModelMapper
    {
        public static T Map<T>(object source) where T : new()
        {
            T target = new T();
            foreach (PropertyInfo prop in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                PropertyInfo targetProp = typeof(T).GetProperty(prop.Name, BindingFlags.Instance | BindingFlags.Public);
                // A property is skipped when the target lacks it or cannot set it, the source
                // cannot read it, it is an indexer, or the types do not fit. For example, a string
                // Id copied onto an int Id is dropped, leaving 0.
                if (targetProp != null && targetProp.CanWrite && prop.CanRead && prop.GetIndexParameters().Length == 0
                    && targetProp.PropertyType.IsAssignableFrom(prop.PropertyType))
                {
                    targetProp.SetValue(target, prop.GetValue(source, null), null);
                }
            }
            return target;
        }
    }
}
