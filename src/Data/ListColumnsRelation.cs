using System;
using System.Collections.Generic;
using JALMENIA.ApplicationStandard.Data.Attributes;

namespace JALMENIA.ApplicationStandard.Data
{
    /// <summary>
    /// Clase para relacionar una lista de tipos con una lista de columnas
    /// </summary>
    public class ColumnsRelation
    {
        private List<string> _columns;
        private Type _valueType;
        private object _value;

        public ColumnsRelation()
        {
            _columns = new List<string>();
        }

        public Type ValueType
        {
            get { return _valueType; }
            set { _valueType = value; }
        }

        public List<string> Columns
        {
            get { return _columns; }
            set { _columns = value; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    /// <summary>
    /// Clase hereda de List(Of ColumnsRelation)
    /// </summary>
    public class ListColumnsRelation : List<ColumnsRelation>
    {
        /// <summary>
        /// Metodo para obtener un objeto de la lista 
        /// </summary>
        /// <param name="name">Nombre de la tabla</param>
        /// <returns>Devuelve un objeto ColumnsRelation</returns>
        public ColumnsRelation this[string name]
        {
            get
            {
                foreach (var subitem in this)
                {
                    // Every stored ValueType must carry a TableAttribute: for a type without one,
                    // myAttributes[0] throws IndexOutOfRangeException, even if a later entry would
                    // match.
                    object[] myAttributes = subitem.ValueType.GetCustomAttributes(typeof(TableAttribute), true);

                    // Ordinal, case-sensitive comparison; the first matching entry wins, and null
                    // is returned when none matches.
                    if (name == ((TableAttribute)myAttributes[0]).TableName)
                        return subitem;
                }

                return null;
            }
        }

        /// <summary>
        /// Metodo para Adicionar valores a la lista
        /// </summary>
        /// <param name="valueType">Tipo de valor</param>
        public void Add(Type valueType)
        {
            // The cast picks the four-argument overload with a null array, so Columns ends up null
            // rather than an empty list.
            Add(valueType, null, (string[])null);
        }

        /// <summary>
        /// Metodo para Adicionar valores a la lista
        /// </summary>
        /// <param name="valueType">Tipo de valor</param>
        /// <param name="valueObject">Valor asociado al tipo</param>
        public void Add(Type valueType, object valueObject)
        {
            // The null goes in as the params array itself, so Columns is null here too.
            Add(valueType, valueObject, null);
        }

        /// <summary>
        /// Metodo para Adicionar valores a la lista
        /// </summary>
        /// <param name="valueType">Tipo de valor</param>
        /// <param name="columns">Lista de columnas</param>
        public void Add(Type valueType, params string[] columns)
        {
            // Called with no column names, params gives an empty array, so Columns stays an empty
            // list rather than null.
            Add(valueType, null, columns);
        }

        /// <summary>
        /// Metodo para Adicionar valores a la lista
        /// </summary>
        /// <param name="valueType">Tipo de valor</param>
        /// <param name="valueObject">Valor asociado al tipo</param>
        /// <param name="columns">Lista de columnas</param>
        public void Add(Type valueType, object valueObject, params string[] columns)
        {
            // Only the type is required; the value may be null.
            if (valueType == null)
                throw new ArgumentNullException("valueType");

            ColumnsRelation typeColumn = new ColumnsRelation();
            typeColumn.Value = valueObject;
            typeColumn.ValueType = valueType;

            // Readers must handle both cases: a null array stores null Columns, while an empty
            // array keeps the empty list from the constructor.
            if (columns == null)
                typeColumn.Columns = null;
            else
            {
                foreach (var column in columns)
                {
                    typeColumn.Columns.Add(column);
                }
            }
            // Duplicates are not checked; adding the same type twice keeps both entries, and the
            // indexer returns the first.
            base.Add(typeColumn);
        }
    }
}
