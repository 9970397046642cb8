// Stand-in for the SQLite-Net Extensions library, which NuGet does not serve here: writes and
// deletes that keep relationship keys in step, written from the calls in
// src/SQLiteNetExtensionsAsync.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions
{
    public static class WriteOperations
    {
        public static void InsertWithChildren(this SQLiteConnection conn, object element, bool recursive = false)
        {
            Write(conn, element, recursive, false);
        }

        /// <summary>
        /// Replaces the row whose key is set; a row whose auto-increment key is still 0 is
        /// inserted, and its new key is written back.
        /// </summary>
        public static void InsertOrReplaceWithChildren(this SQLiteConnection conn, object element, bool recursive = false)
        {
            Write(conn, element, recursive, true);
        }

        public static void InsertAllWithChildren(this SQLiteConnection conn, IEnumerable elements, bool recursive = false)
        {
            foreach (var element in elements)
            {
                Write(conn, element, recursive, false);
            }
        }

        public static void InsertOrReplaceAllWithChildren(this SQLiteConnection conn, IEnumerable elements, bool recursive = false)
        {
            foreach (var element in elements)
            {
                Write(conn, element, recursive, true);
            }
        }

        /// <summary>
        /// Updates the row, and points the foreign keys of its one-to-many children at it.
        /// </summary>
        public static void UpdateWithChildren(this SQLiteConnection conn, object element)
        {
            Relationships.Prepare(conn, element);
            conn.Update(element);
            WriteChildren(conn, element, false, false);
        }

        /// <summary>
        /// With recursive set, the objects held in CascadeDelete relationships are deleted too.
        /// </summary>
        public static void Delete(this SQLiteConnection conn, object element, bool recursive)
        {
            if (recursive)
            {
                var type = element.GetType();
                foreach (var property in Relationships.Of<OneToManyAttribute>(type).Concat(Relationships.Of<ManyToOneAttribute>(type)))
                {
                    if (Relationships.Cascades(property, CascadeOperation.CascadeDelete))
                    {
                        foreach (var related in Relationships.Values(element, property).ToList())
                        {
                            Delete(conn, related, true);
                        }
                    }
                }
            }
            conn.Delete(element);
        }

        public static void DeleteAll(this SQLiteConnection conn, IEnumerable objects, bool recursive)
        {
            foreach (var element in objects.Cast<object>().ToList())
            {
                Delete(conn, element, recursive);
            }
        }

        public static void DeleteAllIds<T>(this SQLiteConnection conn, IEnumerable<object> primaryKeyValues)
        {
            var keys = primaryKeyValues.ToArray();
            if (keys.Length == 0)
            {
                return;
            }
            var map = conn.GetMapping(typeof(T));
            conn.Execute($"delete from \"{map.TableName}\" where \"{map.PK.Name}\" in ({string.Join(",", keys.Select(k => "?"))})", keys);
        }

        static void Write(SQLiteConnection conn, object element, bool recursive, bool replace)
        {
            Relationships.Prepare(conn, element);
            var pk = conn.GetMapping(element.GetType()).PK;
            if (replace && !(pk != null && pk.IsAutoInc && System.Convert.ToInt64(pk.GetValue(element)) == 0))
            {
                conn.InsertOrReplace(element);
            }
            else
            {
                conn.Insert(element);
            }
            WriteChildren(conn, element, recursive, replace);
        }

        /// <summary>
        /// Sets each one-to-many child's foreign key to element's key. With recursive set, the
        /// children of CascadeInsert relationships are written too; the others get only the new
        /// key in their rows.
        /// </summary>
        static void WriteChildren(SQLiteConnection conn, object element, bool recursive, bool replace)
        {
            var type = element.GetType();
            var key = Relationships.Key(conn, element);
            foreach (var property in Relationships.Of<OneToManyAttribute>(type))
            {
                var childType = Relationships.ElementType(property.PropertyType);
                var childMap = conn.GetMapping(childType);
                var foreignKey = Relationships.ForeignKey(childType, type);
                foreach (var child in Relationships.Values(element, property).ToList())
                {
                    Relationships.SetKey(foreignKey, child, key);
                    if (recursive && Relationships.Cascades(property, CascadeOperation.CascadeInsert))
                    {
                        Write(conn, child, true, replace);
                    }
                    else
                    {
                        conn.Execute($"update \"{childMap.TableName}\" set \"{childMap.FindColumnWithPropertyName(foreignKey.Name).Name}\" = ? where \"{childMap.PK.Name}\" = ?", key, childMap.PK.GetValue(child));
                    }
                }
            }
        }
    }
}
