/*
 * Runs commands through SqlClient, with each operation in two forms. One form opens its own
 * connection with OpenConnection and closes it before returning. The other runs on
 * transaction.Connection and leaves that connection open for the transaction's owner.
 * CreateCommand builds every command, so null parameter values reach the server as NULL. The
 * own-connection ExecuteReader hands its connection to the reader instead of closing it. Inside a
 * transaction, GetSchema becomes a parameterized INFORMATION_SCHEMA query run through
 * ExecuteDataset.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.Data
{
	/// <summary>
	/// Runs commands against the database named by ConfigurationManager.ConnectionStrings["ConnectionString"],
	/// either on a connection of its own or on the connection of a given transaction.
	/// </summary>
	public static class SqlHelper
	{
		#region Private helpers
		private static SqlConnection OpenConnection()
		{
			// If there is no "ConnectionString" entry, the lookup gives null and this line throws
			// NullReferenceException. The caller must dispose the open connection this returns.
			SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
			connection.Open();
			return connection;
		}

		private static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
		{
			SqlCommand command = new SqlCommand(commandText, connection, transaction);
			command.CommandType = commandType;
			if (commandParameters != null)
			{
				foreach (SqlParameter parameter in commandParameters)
				{
					// SqlClient treats a null Value as no value supplied, so DBNull is set here to
					// send NULL; this changes the caller's own parameter object. Add throws if
					// another command still holds the parameter, so every call needs parameter
					// objects of its own.
					if (parameter.Value == null)
						parameter.Value = DBNull.Value;
					command.Parameters.Add(parameter);
				}
			}
			return command;
		}
		#endregion

		#region ExecuteNonQuery
		public static int ExecuteNonQuery(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			// Returns the number of rows affected, or -1 for statements other than insert, update
			// and delete. Both objects are disposed even when execution throws.
			using (SqlConnection connection = OpenConnection())
			using (SqlCommand command = CreateCommand(connection, null, commandType, commandText, commandParameters))
			{
				return command.ExecuteNonQuery();
			}
		}

		public static int ExecuteNonQuery(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			// After a commit or rollback, the transaction's Connection is null, and the command
			// then fails when it is executed.
			using (SqlCommand command = CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters))
			{
				return command.ExecuteNonQuery();
			}
		}
		#endregion

		#region ExecuteScalar
		public static object ExecuteScalar(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlConnection connection = OpenConnection())
			using (SqlCommand command = CreateCommand(connection, null, commandType, commandText, commandParameters))
			{
				return command.ExecuteScalar();
			}
		}

		public static object ExecuteScalar(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlCommand command = CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters))
			{
				return command.ExecuteScalar();
			}
		}
		#endregion

		#region ExecuteReader
		/// <summary>
		/// The reader closes its connection when it is closed.
		/// </summary>
		public static SqlDataReader ExecuteReader(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			// The connection stays out of a using because the reader needs it after this method
			// returns. CloseConnection closes it when the caller closes the reader, and the catch
			// closes it only when no reader came back.
			SqlConnection connection = OpenConnection();
			try
			{
				SqlCommand command = CreateCommand(connection, null, commandType, commandText, commandParameters);
				return command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				connection.Close();
				throw;
			}
		}

		public static SqlDataReader ExecuteReader(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			SqlCommand command = CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters);
			// Closing this reader leaves the transaction's connection open. Until the reader is
			// closed, that connection can run no other command unless MARS is on.
			return command.ExecuteReader();
		}
		#endregion

		#region ExecuteDataset
		public static DataSet ExecuteDataset(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlConnection connection = OpenConnection())
			{
				// Fill leaves an already open connection open, so the using closes it. The
				// returned DataSet keeps its rows in memory.
				return FillDataset(CreateCommand(connection, null, commandType, commandText, commandParameters));
			}
		}

		public static DataSet ExecuteDataset(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return FillDataset(CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters));
		}

		private static DataSet FillDataset(SqlCommand command)
		{
			DataSet dataSet = new DataSet();
			using (command)
			using (SqlDataAdapter dataAdapter = new SqlDataAdapter(command))
			{
				dataAdapter.Fill(dataSet);
			}
			return dataSet;
		}
		#endregion

		#region UpdateDataSet
		/// <summary>
		/// Applies the added, changed and deleted rows of the first table of the DataSet.
		/// </summary>
		public static void UpdateDataSet(string insertCommandText, string updateCommandText, string deleteCommandText, DataSet dataSet,
			SqlParameter[] insertParameters, SqlParameter[] updateParameters, SqlParameter[] deleteParameters)
		{
			using (SqlConnection connection = OpenConnection())
			{
				UpdateDataSet(connection, null, insertCommandText, updateCommandText, deleteCommandText, dataSet, insertParameters, updateParameters, deleteParameters);
			}
		}

		public static void UpdateDataSet(SqlTransaction transaction, string insertCommandText, string updateCommandText, string deleteCommandText, DataSet dataSet,
			SqlParameter[] insertParameters, SqlParameter[] updateParameters, SqlParameter[] deleteParameters)
		{
			UpdateDataSet(transaction.Connection, transaction, insertCommandText, updateCommandText, deleteCommandText, dataSet, insertParameters, updateParameters, deleteParameters);
		}

		/// <summary>
		/// Update runs InsertCommand for Added rows, UpdateCommand for Modified rows and
		/// DeleteCommand for Deleted rows of Tables[0], filling each command's parameters from the
		/// row through their SourceColumn. A command that affects no rows makes Update throw
		/// DBConcurrencyException.
		/// </summary>
		private static void UpdateDataSet(SqlConnection connection, SqlTransaction transaction, string insertCommandText, string updateCommandText, string deleteCommandText, DataSet dataSet,
			SqlParameter[] insertParameters, SqlParameter[] updateParameters, SqlParameter[] deleteParameters)
		{
			using (SqlDataAdapter dataAdapter = new SqlDataAdapter())
			{
				dataAdapter.InsertCommand = CreateCommand(connection, transaction, CommandType.Text, insertCommandText, insertParameters);
				dataAdapter.UpdateCommand = CreateCommand(connection, transaction, CommandType.Text, updateCommandText, updateParameters);
				dataAdapter.DeleteCommand = CreateCommand(connection, transaction, CommandType.Text, deleteCommandText, deleteParameters);
				dataAdapter.Update(dataSet.Tables[0]);
			}
		}
		#endregion

		#region GetSchema
		public static DataTable GetSchema(string collectionName)
		{
			// The cast selects the string[] overload, since a bare null would also fit the
			// SqlTransaction one.
			return GetSchema(collectionName, (string[])null);
		}

		public static DataTable GetSchema(string collectionName, string[] restrictionValues)
		{
			using (SqlConnection connection = OpenConnection())
			{
				return connection.GetSchema(collectionName, restrictionValues);
			}
		}

		public static DataTable GetSchema(string collectionName, SqlTransaction transaction)
		{
			return GetSchema(collectionName, null, transaction);
		}

		/// <summary>
		/// SqlConnection.GetSchema refuses a connection with a pending transaction, so "Tables" and
		/// "Columns" are read from INFORMATION_SCHEMA on the transaction.
		/// </summary>
		public static DataTable GetSchema(string collectionName, string[] restrictionValues, SqlTransaction transaction)
		{
			string[] restrictionColumns;
			// The names are compared case-sensitively, so "tables" throws. The columns follow the
			// restriction order that SqlConnection.GetSchema uses for each collection.
			if (collectionName == "Tables")
				restrictionColumns = new string[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" };
			else if (collectionName == "Columns")
				restrictionColumns = new string[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME" };
			else
				throw new ArgumentException("Collection not supported in a transaction: " + collectionName, "collectionName");

			System.Text.StringBuilder commandSQL = new System.Text.StringBuilder();
			SqlParameter[] parameters = new SqlParameter[restrictionColumns.Length];
			// "where 1 = 1" lets every restriction be appended with " and".
			commandSQL.AppendFormat("select * from INFORMATION_SCHEMA.{0} where 1 = 1", collectionName.ToUpper());
			for (int i = 0; i < restrictionColumns.Length; i++)
			{
				// A null parameter makes its clause true, so a missing restriction matches all
				// rows. For example, {null, "dbo", "Orders"} sets only @p1 and @p2 and gives every
				// row of dbo.Orders. Values past the fourth are ignored.
				commandSQL.AppendFormat(" and (@p{0} is null or {1} = @p{0})", i, restrictionColumns[i]);
				parameters[i] = new SqlParameter("@p" + i, SqlDbType.NVarChar, 128);
				if (restrictionValues != null && i < restrictionValues.Length && restrictionValues[i] != null)
					parameters[i].Value = restrictionValues[i];
			}

			DataSet dataSet = ExecuteDataset(transaction, CommandType.Text, commandSQL.ToString(), parameters);
			DataTable dataTable = dataSet.Tables[0];
			// A DataTable belongs to at most one DataSet, so it is removed here to let callers add
			// it to another one.
			dataSet.Tables.Remove(dataTable);
			dataTable.TableName = collectionName;
			return dataTable;
		}
		#endregion
	}
}
