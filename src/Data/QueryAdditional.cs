using System.Collections.Generic;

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
        /// Método encargado de retornar la instrucción final
        /// </summary>
        /// <returns>Retorna instrucción</returns>
        public string GetQuery()
        {
            return string.Format(_query, this._conditions.ToArray());
        }
    }
}
