// Stand-in for the SQLite-Net Extensions library, which NuGet does not serve here: reads that
// fill relationships and text blobs, written from the calls in src/SQLiteNetExtensionsAsync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions
{
    public static class ReadOperations
    {
        public static List<T> GetAllWithChildren<T>(this SQLiteConnection conn, Expression<Func<T, bool>> filter = null, bool recursive = false) where T : new()
        {
            var query = conn.Table<T>();
            var elements = (filter == null ? query : query.Where(filter)).ToList();
            foreach (var element in elements)
            {
                conn.GetChildren(element, recursive);
            }
            return elements;
        }

        public static T GetWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : new()
        {
            var element = conn.Get<T>(pk);
            conn.GetChildren(element, recursive);
            return element;
        }

        public static T FindWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : new()
        {
            var element = conn.Find<T>(pk);
            if (element != null)
            {
                conn.GetChildren(element, recursive);
            }
            return element;
        }

        /// <summary>
        /// Fills every relationship of element; with recursive set, the loaded objects' own
        /// CascadeRead relationships are filled in turn.
        /// </summary>
        public static void GetChildren<T>(this SQLiteConnection conn, T element, bool recursive = false)
        {
            Fill(conn, element, recursive, false);
        }

        public static void GetChild<T>(this SQLiteConnection conn, T element, PropertyInfo relationshipProperty, bool recursive = false)
        {
            if (relationshipProperty.GetCustomAttribute<TextBlobAttribute>(true) != null)
            {
                // A text-blob property makes this stub deserialize every blob of element, not only
                // the one named, unlike SQLite-Net Extensions, which reads just that property.
                Relationships.ReadBlobs(element);
                return;
            }
            foreach (var loaded in Load(conn, element, relationshipProperty))
            {
                if (recursive && Relationships.Cascades(relationshipProperty, CascadeOperation.CascadeRead))
                {
                    Fill(conn, loaded, true, true);
                }
                else
                {
                    Relationships.ReadBlobs(loaded);
                }
            }
        }

        public static PropertyInfo GetProperty<T>(this Expression<Func<T, object>> expression)
        {
            var body = expression.Body is UnaryExpression conversion ? conversion.Operand : expression.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }

        /// <summary>
        /// Only one-to-many and many-to-one properties are filled in this stub, unlike SQLite-Net
        /// Extensions, which also loads one-to-one and many-to-many relationships.
        /// </summary>
        static void Fill(SQLiteConnection conn, object element, bool recursive, bool cascadedOnly)
        {
            Relationships.ReadBlobs(element);
            var type = element.GetType();
            foreach (var property in Relationships.Of<OneToManyAttribute>(type).Concat(Relationships.Of<ManyToOneAttribute>(type)))
            {
                if (!cascadedOnly || Relationships.Cascades(property, CascadeOperation.CascadeRead))
                {
                    conn.GetChild(element, property, recursive);
                }
            }
        }

        /// <summary>
        /// Reads one relationship of element from the database into its property and returns the
        /// objects read. One-to-many children get their many-to-one back to element set.
        /// </summary>
        static IEnumerable<object> Load(SQLiteConnection conn, object element, PropertyInfo property)
        {
            var type = element.GetType();
            if (property.GetCustomAttribute<ManyToOneAttribute>(true) != null)
            {
                var key = Relationships.ForeignKey(type, property.PropertyType).GetValue(element);
                var related = key == null ? null : conn.Find(key, conn.GetMapping(property.PropertyType));
                property.SetValue(element, related);
                return related == null ? new object[0] : new[] { related };
            }
            var childType = Relationships.ElementType(property.PropertyType);
            var childMap = conn.GetMapping(childType);
            var foreignKey = childMap.FindColumnWithPropertyName(Relationships.ForeignKey(childType, type).Name);
            var children = conn.Query(childMap, $"select * from \"{childMap.TableName}\" where \"{foreignKey.Name}\" = ?", Relationships.Key(conn, element));
            var inverse = Relationships.Of<ManyToOneAttribute>(childType).FirstOrDefault(p => p.PropertyType.IsAssignableFrom(type));
            foreach (var child in children)
            {
                inverse?.SetValue(child, element);
            }
            // This stub builds the collection with Activator.CreateInstance and casts it to IList,
            // so an array-typed one-to-many fails here; SQLite-Net Extensions also fills arrays.
            property.SetValue(element, Relationships.Collection(property.PropertyType, children));
            return children;
        }
    }
}
