using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

using JALMENIA.ApplicationStandard.Data.Common;

namespace JALMENIA.ApplicationStandard.Data.SqlClient
{
    /// <summary>Class responsable to control the connection of database. 
    /// </summary> 
    public class SqlConnectionControl: IConnectionControl, IDisposable
    {
        /// <summary>
        /// Declare a variable of type IDbConnection to be used to store and reference of the actual connection.
        /// </summary>
        private SqlConnection _connection;
        /// <summary>
        /// Variable read ConfigurationManager.ConnectionStrings["ConnectionString"].
        /// </summary>
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
        /// <summary>
        /// It was created a constructor to initialize the variable IDbConnection, all this pertinent to a specific actual provider.
        /// </summary>
        public SqlConnectionControl()
        {
            // The connection is created once per instance and reused by every open, close and
            // transaction call; it is not opened here.
            _connection = new SqlConnection(connectionString);
        }
        /// <summary>
        /// COllection garbage.
        /// </summary>
        ~SqlConnectionControl()
        {
            // The finalizer only closes an open connection; it never disposes it.
            if (_connection != null)
                if (_connection.State == System.Data.ConnectionState.Open) _connection.Close();
        }
        /// <summary>
        /// It was created public a called Connection that allows accessing property of the variable IDbConnection.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                return _connection;
            }
        }
        /// <summary>
        /// Method to open a connection.
        /// </summary>
        public void OpenConnection()
        {
            // Only a Closed connection is opened, so repeated calls do nothing; any other state is
            // left as it is.
            if (_connection.State == System.Data.ConnectionState.Closed) _connection.Open();
        }
        /// <summary>
        /// Method to close an existing connection.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection.State == System.Data.ConnectionState.Open) _connection.Close();
        }
        /// <summary>
        /// Method of start transaction.
        /// </summary>
        /// <returns>Return an object IDbTransaction corresponding to the current instance of the transaction.</returns>
        public IDbTransaction BeginTrans()
        {
            // BeginTransaction needs an open connection, so callers must call OpenConnection
            // first.
            if (_connection.State == System.Data.ConnectionState.Closed)
                throw new Exception("Connection closed");
            
            return _connection.BeginTransaction();
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reachable only through an IDisposable reference
        /// or a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            _connection.Dispose();
        }
    }
}
