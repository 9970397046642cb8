// Stand-in for the SQLite-Net Extensions library, which NuGet does not serve here: the
// relationship attributes that the models use, written from their callers.
using System;
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    [Flags]
    public enum CascadeOperation
    {
        None = 0,
        CascadeRead = 1,
        CascadeInsert = 2,
        CascadeDelete = 4,
        All = CascadeRead | CascadeInsert | CascadeDelete
    }

    /// <summary>
    /// A relationship is not a column: deriving from Ignore makes sqlite-net leave it out of the
    /// table.
    /// </summary>
    public abstract class RelationshipAttribute : IgnoreAttribute
    {
        public CascadeOperation CascadeOperations { get; set; }
    }

    /// <summary>
    /// The children are the rows of the element type whose ForeignKey property names this type.
    /// </summary>
    public class OneToManyAttribute : RelationshipAttribute
    {
    }

    /// <summary>
    /// The related row is found by this type's ForeignKey property that names the related type.
    /// </summary>
    public class ManyToOneAttribute : RelationshipAttribute
    {
    }

    /// <summary>
    /// The property is stored as JSON in the string property named by textProperty.
    /// </summary>
    public class TextBlobAttribute : RelationshipAttribute
    {
        public TextBlobAttribute(string textProperty)
        {
            TextProperty = textProperty;
        }

        public string TextProperty { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; }
    }
}
