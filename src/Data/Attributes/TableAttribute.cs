/*
 * Records a table name on a class; a class carries at most one, its subclasses inherit it, and
 * TableName can be changed after construction.
 */
using System;

namespace JALMENIA.ApplicationStandard.Data.Attributes
{
    /// <summary>
    /// Names the table that an entity class maps to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class TableAttribute : Attribute
    {
        #region Private fields
        private string _tableName;
        #endregion

        public TableAttribute(string tableName)
        {
            _tableName = tableName;
        }

        #region Public Properties
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }
        #endregion
    }
}
