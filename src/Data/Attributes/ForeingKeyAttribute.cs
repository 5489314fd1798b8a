using System;

namespace JALMENIA.ApplicationStandard.Data.Attributes
{
    /// <summary>
    /// At most one per property, and inherited by overriding properties, so a property carries a
    /// single foreign key definition.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ForeingKeyAttribute : Attribute
    {
        private string _tableName;
        private string _ColumnName;
        private ForeingKeyOptions _foreingKeyOption;

        /// <summary>
        /// Construnctor para iniciar el item
        /// </summary>
        /// <param name="tableName">Nombre de la tabla</param>
        /// <param name="ColumnName">Nombre de la columna</param>
        /// <param name="foreingKeyOption">Definicion de la relacion</param>
        public ForeingKeyAttribute(string tableName, string ColumnName, ForeingKeyOptions foreingKeyOption)
        {
            // Values are stored as given; table and column names are not checked for null or
            // empty, and both stay settable afterwards.
            this._tableName = tableName;
            this._ColumnName = ColumnName;
            this._foreingKeyOption = foreingKeyOption;
        }

        /// <summary>
        /// Propiedad para obtener o establecer el nombre de la tabla
        /// </summary>
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }
       
        /// <summary>
        /// Propiedad para obtener o establecer el nombre de la columna
        /// </summary>
        public string ColumnName
        {
            get { return _ColumnName; }
            set { _ColumnName = value; }
        }

        /// <summary>
        /// Propiedad para obtener o establecer la definicion de la relacion
        /// </summary>
        public ForeingKeyOptions ForeingKeyOption
        {
            get { return _foreingKeyOption; }
            set { _foreingKeyOption = value; }
        }
    }
}
