using System.Collections.Generic;
using System.Data.SqlClient;

namespace JALMENIA.ApplicationStandard.Data
{
    /// <summary>
    /// Clase para la creacion de consultar a nivel de objetos
    /// </summary>
    public class QueryAdditional
    {        
        private string _query;
        private List<object> _conditions;

        /// <summary>
        /// Constructor
        /// </summary>
        public QueryAdditional()
        {
            this._conditions = new List<object>();
        }

        /// <summary>
        /// Constructor sobrecargado
        /// </summary>
        /// <param name="query">Consulta</param>
        /// <param name="conditions">valores que se asocian a la consulta</param>
        public QueryAdditional(string query, params object[] conditions)
        {
            this._query = query;
            this._conditions = new List<object>();

            // An explicit null array throws NullReferenceException here; calling with no values
            // gives an empty list.
            foreach (object condition in conditions)
                this._conditions.Add(condition);
        }        

        public string Query
        {
            set { _query = value; }
        }
        
        public List<object> Conditions
        {
            set { _conditions = value; }
        }

        /// <summary>
        /// Método encargado de retornar la instrucción final; cada valor queda como el parámetro
        /// @queryAdditional{n} que GetParameters entrega
        /// </summary>
        /// <returns>Retorna instrucción</returns>
        public string GetQuery()
        {
            object[] parameterNames = new object[this._conditions.Count];
            for (int i = 0; i < parameterNames.Length; i++)
                parameterNames[i] = "@queryAdditional" + i;
            // Placeholders {0}, {1}... become parameter names, e.g. "Id = {0} AND Name = {1}" with
            // two conditions gives "Id = @queryAdditional0 AND Name = @queryAdditional1". A
            // placeholder index at or beyond the condition count throws FormatException.
            return string.Format(_query, parameterNames);
        }

        /// <summary>
        /// Método encargado de retornar los valores de la instrucción como parámetros
        /// </summary>
        /// <returns>Retorna parámetros</returns>
        public SqlParameter[] GetParameters()
        {
            SqlParameter[] parameters = new SqlParameter[this._conditions.Count];
            for (int i = 0; i < parameters.Length; i++)
                parameters[i] = new SqlParameter("@queryAdditional" + i, this._conditions[i]);
            return parameters;
        }
    }
}
