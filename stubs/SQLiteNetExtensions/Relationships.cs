// Stand-in for the SQLite-Net Extensions library, which NuGet does not serve here: how the
// relationship attributes tie a type to its keys, its children and its blobs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions
{
    internal static class Relationships
    {
        internal static IEnumerable<PropertyInfo> Of<TAttribute>(Type type) where TAttribute : Attribute
        {
            return type.GetRuntimeProperties().Where(p => p.GetCustomAttribute<TAttribute>(true) != null);
        }

        internal static bool Cascades(PropertyInfo property, CascadeOperation operation)
        {
            return (property.GetCustomAttribute<RelationshipAttribute>(true).CascadeOperations & operation) == operation;
        }

        /// <summary>
        /// The property of owner marked [ForeignKey] with a type that target is or derives from.
        /// </summary>
        internal static PropertyInfo ForeignKey(Type owner, Type target)
        {
            return Of<ForeignKeyAttribute>(owner).First(p => p.GetCustomAttribute<ForeignKeyAttribute>(true).ForeignType.IsAssignableFrom(target));
        }

        internal static Type ElementType(Type collectionType)
        {
            return collectionType.GetGenericArguments()[0];
        }

        internal static object Key(SQLiteConnection conn, object element)
        {
            return conn.GetMapping(element.GetType()).PK.GetValue(element);
        }

        internal static void SetKey(PropertyInfo foreignKey, object element, object key)
        {
            var type = Nullable.GetUnderlyingType(foreignKey.PropertyType) ?? foreignKey.PropertyType;
            foreignKey.SetValue(element, key == null ? null : Convert.ChangeType(key, type));
        }

        /// <summary>
        /// The objects a relationship holds: a collection's items, or the single related object.
        /// </summary>
        internal static IEnumerable<object> Values(object element, PropertyInfo property)
        {
            var value = property.GetValue(element);
            if (value == null)
            {
                return Enumerable.Empty<object>();
            }
            return value is IEnumerable items ? items.Cast<object>() : new[] { value };
        }

        internal static object Collection(Type collectionType, List<object> items)
        {
            var list = (IList)Activator.CreateInstance(collectionType);
            foreach (var item in items)
            {
                list.Add(item);
            }
            return list;
        }

        internal static void ReadBlobs(object element)
        {
            var type = element.GetType();
            foreach (var property in Of<TextBlobAttribute>(type))
            {
                var text = (string)type.GetRuntimeProperty(property.GetCustomAttribute<TextBlobAttribute>(true).TextProperty).GetValue(element);
                property.SetValue(element, text == null ? null : JsonConvert.DeserializeObject(text, property.PropertyType));
            }
        }

        /// <summary>
        /// Before a row is written: blobs go into their text properties, and each many-to-one key
        /// takes the key of the object it holds.
        /// </summary>
        internal static void Prepare(SQLiteConnection conn, object element)
        {
            var type = element.GetType();
            foreach (var property in Of<TextBlobAttribute>(type))
            {
                var value = property.GetValue(element);
                type.GetRuntimeProperty(property.GetCustomAttribute<TextBlobAttribute>(true).TextProperty).SetValue(element, value == null ? null : JsonConvert.SerializeObject(value));
            }
            foreach (var property in Of<ManyToOneAttribute>(type))
            {
                var related = property.GetValue(element);
                if (related != null)
                {
                    SetKey(ForeignKey(type, property.PropertyType), element, Key(conn, related));
                }
            }
        }
    }
}
