/*
 * Marks a property with the column name, DbType, size and identity flag given to the constructor,
 * so reflection code can map the property to a data column. Each value is kept in a private field
 * behind a getter and setter.
 */
using System;
using System.Data;

namespace JALMENIA.ApplicationStandard.Data.Attributes
{
    /// <summary>
    /// AllowMultiple is false, so a property can carry only one column mapping.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property,AllowMultiple = false, Inherited = true)]
    public class ColumnAttribute : Attribute
    {
        #region Private fields
        private string _columnName;
        private DbType _columnType;
        private int _size;
        private bool _isIdentity;
        #endregion


        public ColumnAttribute(string columnName, DbType type, int size, bool isIdentity)
        {
            _columnName = columnName;
            _columnType = type;
            _size = size;
            _isIdentity = isIdentity;
        }

        #region Public Properties
        public string ColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }

        /// <summary>
        /// Internal, so only code in this assembly can read or change the DbType.
        /// </summary>
        internal DbType ColumnType
        {
            get { return _columnType; }
            set { _columnType = value; }
        }

        public int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public bool IsIdentity
        {
            get { return _isIdentity; }
            set { _isIdentity = value; }
        }
        #endregion

   

    }
}
