using System;
using System.Data;

namespace JALMENIA.ApplicationStandard.Data.Attributes
{
    /// <summary>
    /// Marks the property that maps to a key column; it carries the same values as a ColumnAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class KeyAttribute : ColumnAttribute
    {
        public KeyAttribute(string columnName, DbType type, int size, bool isIdentity)
            : base(columnName, type, size, isIdentity)
        {
        }
    }
}
