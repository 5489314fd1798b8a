/*
 * Turns an entity type's attributes into T-SQL for SQL Server and runs it. TableAttribute on the
 * type names the table, and KeyAttribute, ColumnAttribute and ForeingKeyAttribute on its
 * properties name columns, keys and joins. Most public methods build their command text in a
 * StringBuilder, collect SqlParameter objects from the entity's property values through GetColumns
 * or GetColumnsAndType, and run the command through SqlHelper, using the transaction overload
 * whenever a transaction is passed. Reads come back through FillObject and FillObjectList, which
 * copy reader columns into new entities by the same attribute mapping. Filters start from where 1
 * = 1 so each condition is appended as " and ...", and DataRelation adds joins by recursing over
 * foreign keys in MountRelation.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using JALMENIA.ApplicationStandard.Data.Attributes;
using JALMENIA.ApplicationStandard.Data.Common;
using JALMENIA.ApplicationStandard.Util;
using JALMENIA.ApplicationStandard.ApplicationBlocks.Data;

namespace JALMENIA.ApplicationStandard.Data.SqlClient
{
    /// <summary>
    /// The class keeps no fields; the mapping is read afresh through reflection on each call that
    /// needs it, and ValueObjectType decides the default table and properties.
    /// </summary>
    public class SqlDataAccessMembers<ValueObjectType> : IDataAccessMembers<ValueObjectType>
    {
        #region Métodos Auxiliares Protegidos

        /// <summary>
        /// Get TableName
        /// </summary>
        /// <returns>TableName</returns>
        protected String GetTableName()
        {
            // Passing null makes the overload below fall back to ValueObjectType.
            return GetTableName(null);
        }

        protected String GetTableName(Type type)
        {
            Object[] attributes;
            if (type == null)
                attributes = typeof(ValueObjectType).GetCustomAttributes(typeof(TableAttribute), true);
            else
                attributes = type.GetCustomAttributes(typeof(TableAttribute), true);
            // Only the first TableAttribute is read; a type with none leaves the array empty and
            // indexing it throws IndexOutOfRangeException.
            return ((TableAttribute)attributes[0]).TableName;
        }

        /// <summary>
        /// Get ColumnKey of the Entity.
        /// </summary>
        /// <returns>Array of String</returns>
        protected String[] GetColumnKey()
        {
            Object[] attributes;

            PropertyInfo[] apropertyInfo = typeof(ValueObjectType).GetProperties();

            List<String> list = new List<string>();
            // Key columns come back in the order GetProperties returns the properties, which is
            // the order Update writes its where conditions in; a type with no KeyAttribute gives
            // an empty array.
            foreach (PropertyInfo propertyInfo in apropertyInfo)
            {
                attributes = propertyInfo.GetCustomAttributes(typeof(KeyAttribute), true);
                if (attributes.Length > 0)
                    list.Add(((KeyAttribute)attributes[0]).ColumnName);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Get Column from the Model
        /// </summary>
        /// <param name="column">string</param>
        /// <returns>column from table</returns>
        protected String GetColumn(String column)
        {
            // Delegates with a null type so the lookup runs over ValueObjectType; unlike
            // GetColumn(PropertyInfo), this path throws for a name it cannot map instead of
            // returning null.
            return GetColumn(column, null);
        }

        protected SortedList<String, String[]> GetColumnForeingKey()
        {
            // A null type again means ValueObjectType.
            return GetColumnForeingKey(null);
        }

        /// <summary>
        /// Returns, for each property with a ForeingKeyAttribute, an entry keyed by the referenced
        /// table and holding three strings: the join kind, the referenced table's column from the
        /// ForeingKeyAttribute, and this type's own column from its ColumnAttribute.
        /// </summary>
        protected SortedList<String, String[]> GetColumnForeingKey(Type type)
        {
            Object[] attributes;
            SortedList<String, String[]> list;
            PropertyInfo[] apropertyInfo;

            String tableName = "";
            String columnName = "";
            String foreingKeyColumn = "";
            String foreingKeyOptions = "";

            if (type == null)
                apropertyInfo = typeof(ValueObjectType).GetProperties();
            else
                apropertyInfo = type.GetProperties();

            // Keyed by the referenced table name, so SortedList.Add throws ArgumentException if
            // two properties point at the same table, and the entries are enumerated in table-name
            // order.
            list = new SortedList<string, string[]>();
            foreach (PropertyInfo propertyInfo in apropertyInfo)
            {
                attributes = propertyInfo.GetCustomAttributes(typeof(ForeingKeyAttribute), true);

                if (attributes.Length > 0)
                {
                    tableName = ((ForeingKeyAttribute)attributes[0]).TableName;
                    foreingKeyColumn = ((ForeingKeyAttribute)attributes[0]).ColumnName;
                    // Inner maps to "inner" and Left to "left"; any other option value becomes
                    // "right", and the word is written straight before "join" by MountRelation.
                    if (((ForeingKeyAttribute)attributes[0]).ForeingKeyOption == ForeingKeyOptions.Inner)
                        foreingKeyOptions = "inner";
                    else if (((ForeingKeyAttribute)attributes[0]).ForeingKeyOption == ForeingKeyOptions.Left)
                        foreingKeyOptions = "left";
                    else
                        foreingKeyOptions = "right";
                    // The property must also carry a ColumnAttribute, since its column is the
                    // local side of the join; without one the array is empty and indexing it
                    // throws.
                    attributes = propertyInfo.GetCustomAttributes(typeof(ColumnAttribute), true);
                    columnName = ((ColumnAttribute)attributes[0]).ColumnName;

                    // A property with ForeingKey(TableName "Cliente", ColumnName "Id", Inner) and
                    // Column "ClienteId" gives the entry Cliente -> {"inner", "Id", "ClienteId"}.
                    list.Add(tableName, new string[] { foreingKeyOptions, foreingKeyColumn, columnName });
                }
            }

            return list;
        }

        /// <summary>
        /// Get Model Column from a specific column on the table.
        /// </summary>
        /// <param name="column">String</param>
        /// <returns>Column</returns>
        protected String GetColumn(String column, Type type)
        {
            Object[] attributes;
            PropertyInfo[] apropertyInfo;

            if (type == null)
                apropertyInfo = typeof(ValueObjectType).GetProperties();
            else
                apropertyInfo = type.GetProperties();

            // The property name must match exactly and case-sensitively, and a KeyAttribute wins
            // over a ColumnAttribute on the same property; a matched property with neither
            // attribute falls through and the search goes on.
            foreach (PropertyInfo propertyInfo in apropertyInfo)
            {
                if (propertyInfo.Name == column)
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(KeyAttribute), true);

                    if (attributes.Length > 0)
                        return ((KeyAttribute)attributes[0]).ColumnName;

                    attributes = propertyInfo.GetCustomAttributes(typeof(ColumnAttribute), true);

                    if (attributes.Length > 0)
                        return ((ColumnAttribute)attributes[0]).ColumnName;
                }
            }

            // Unknown or unmapped property names end here with an ArgumentException that names the
            // requested name.
            throw new ArgumentException("column not found " + column);
        }

        protected String GetColumn(PropertyInfo property)
        {
            // Same key-before-column precedence as the name-based overload, but an unmapped
            // property yields null, which FillObject and FillObjectList use to skip it.
            Object[] attributes = property.GetCustomAttributes(typeof(KeyAttribute), true);

            if (attributes.Length > 0)
                return ((KeyAttribute)attributes[0]).ColumnName;

            else
            {
                attributes = property.GetCustomAttributes(typeof(ColumnAttribute), true);

                if (attributes.Length > 0)
                    return ((ColumnAttribute)attributes[0]).ColumnName;
                else
                    return null;
            }
        }

        /// <summary>
        /// Get all the Model Column from the table
        /// </summary>
        /// <param name="valueObject">ValueObjectType</param>
        /// <param name="isKeyColumns">Flag : Include the key columns</param>
        /// <param name="listParameter">List of SqlParameter</param>
        /// <returns>Array of String</returns>
        protected String[] GetColumns(ref ValueObjectType valueObject, Boolean isKeyColumns, Boolean isColumnsInsert, Boolean discardedNullValue, String prefixParam, ref List<SqlParameter> listParameter, params String[] columnsNotInclude)
        {
            Object[] attributes;
            PropertyInfo[] apropertyInfo;

            KeyAttribute keyAttribute;
            ColumnAttribute columnAttribute;
            List<String> list = new List<string>();

            apropertyInfo = typeof(ValueObjectType).GetProperties();
            foreach (PropertyInfo propertyInfo in apropertyInfo)
            {
                // columnsNotInclude holds property names, not column names, checked through
                // Utils<String>.FindArray, and a matched property is left out of both the names
                // and the parameters.
                if (columnsNotInclude != null && Utils<String>.FindArray(columnsNotInclude, propertyInfo.Name))
                    continue;

                // With discardedNullValue set, a property whose value is null is left out
                // entirely, both from the returned names and from the parameters; without it every
                // mapped property is taken.
                if ((discardedNullValue && propertyInfo.GetValue(valueObject, null) != null) || !discardedNullValue)
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(KeyAttribute), false);

                    if (attributes.Length > 0)
                    {
                        keyAttribute = attributes[0] as KeyAttribute;
                        // For an insert an identity key is skipped completely, so no column name
                        // and no parameter are produced for it and the database generates the
                        // value.
                        if (isColumnsInsert && keyAttribute.IsIdentity)
                            continue;
                        // isKeyColumns only decides whether the key name joins the returned list;
                        // the key parameter below is still created, which is how
                        // Update(valueObject, transaction, discardedNullValue) gets its @Key
                        // values for the where clause without putting keys in the set list.
                        if (isKeyColumns)
                            list.Add(keyAttribute.ColumnName);

                        // A null parameter list means the caller wants the names alone.
                        if (listParameter == null)
                            continue;

                        SqlParameter sqlParameter = new SqlParameter();
                        sqlParameter.SourceColumn = keyAttribute.ColumnName;
                        // Column Id with prefix "_" gives @_Id and without a prefix @Id; the
                        // second Update uses the prefix to keep filter parameters apart from set
                        // parameters in one list.
                        if (String.IsNullOrEmpty(prefixParam))
                            sqlParameter.ParameterName = "@" + keyAttribute.ColumnName;
                        else
                            sqlParameter.ParameterName = "@" + prefixParam + keyAttribute.ColumnName;
                        sqlParameter.DbType = keyAttribute.ColumnType;
                        // The key value is passed as read, without the DBNull mapping applied to
                        // ordinary columns below.
                        sqlParameter.Value = propertyInfo.GetValue(valueObject, null);

                        listParameter.Add(sqlParameter);
                    }
                    else
                    {
                        attributes = propertyInfo.GetCustomAttributes(typeof(ColumnAttribute), false);
                        if (attributes.Length > 0)
                        {
                            columnAttribute = attributes[0] as ColumnAttribute;
                            if (isColumnsInsert && columnAttribute.IsIdentity)
                                continue;
                            // Non-key columns are listed whatever isKeyColumns says.
                            list.Add(columnAttribute.ColumnName);

                            if (listParameter == null)
                                continue;

                            SqlParameter sqlParameter = new SqlParameter();
                            sqlParameter.SourceColumn = columnAttribute.ColumnName;
                            if (String.IsNullOrEmpty(prefixParam))
                                sqlParameter.ParameterName = "@" + columnAttribute.ColumnName;
                            else
                                sqlParameter.ParameterName = "@" + prefixParam + columnAttribute.ColumnName;
                            sqlParameter.DbType = columnAttribute.ColumnType;
                            // A parameter whose Value is null is treated by ADO.NET as not
                            // supplied rather than as SQL NULL, so a null property is sent as
                            // DBNull.Value.
                            if (propertyInfo.GetValue(valueObject, null) == null)
                                sqlParameter.Value = DBNull.Value;
                            else
                                sqlParameter.Value = propertyInfo.GetValue(valueObject, null);

                            listParameter.Add(sqlParameter);
                        }
                    }
                }
            }
            // Returned names and parameters follow property order, one parameter per listed name,
            // apart from keys left out of the names by isKeyColumns.
            return list.ToArray();
        }

        /// <summary>
        /// Get List of the Model Column from the table
        /// </summary>
        /// <param name="valueObject">Object</param>
        /// <param name="listParameter">SortedList of SqlParameter</param>
        /// <returns>SortedList of column and type</returns>
        protected SortedList<String, Type> GetColumnsAndType(Object valueObject, ref SortedList<String, SqlParameter> listParameter)
        {
            Object[] attributes;
            String column;
            PropertyInfo[] apropertyInfo;

            KeyAttribute keyAttribute;
            ColumnAttribute columnAttribute;
            SortedList<String, Type> list = new SortedList<String, Type>();

            // Serves the relation query, where several tables share one parameter list, so each
            // parameter is named table plus column: table Cliente and column Nome give parameter
            // @ClienteNome stored under the key ClienteNome.
            String tableName = GetTableName(valueObject.GetType());

            apropertyInfo = valueObject.GetType().GetProperties();
            foreach (PropertyInfo propertyInfo in apropertyInfo)
            {
                // Null-valued properties are skipped here, so only the properties the caller set
                // become filters.
                if (propertyInfo.GetValue(valueObject, null) == null)
                    continue;

                attributes = propertyInfo.GetCustomAttributes(typeof(KeyAttribute), false);

                if (attributes.Length > 0)
                {
                    keyAttribute = attributes[0] as KeyAttribute;
                    column = tableName + keyAttribute.ColumnName;
                    // The returned list is keyed by the bare column name while listParameter is
                    // keyed by the prefixed name; MountSQLArguments(tableName, ...) rebuilds the
                    // prefixed key from the two. A repeated column name makes SortedList.Add
                    // throw.
                    list.Add(keyAttribute.ColumnName, propertyInfo.PropertyType);

                    if (listParameter == null)
                        continue;

                    SqlParameter sqlParameter = new SqlParameter();
                    sqlParameter.ParameterName = "@" + column;
                    sqlParameter.DbType = keyAttribute.ColumnType;
                    sqlParameter.Value = propertyInfo.GetValue(valueObject, null);

                    // Adding a key already in listParameter throws, so one table's filters are
                    // added to a given list at most once.
                    listParameter.Add(column, sqlParameter);
                }
                else
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(ColumnAttribute), false);
                    if (attributes.Length == 0)
                        continue;
                    columnAttribute = attributes[0] as ColumnAttribute;

                    column = tableName + columnAttribute.ColumnName;
                    list.Add(columnAttribute.ColumnName, propertyInfo.PropertyType);

                    if (listParameter == null)
                        continue;

                    SqlParameter sqlParameter = new SqlParameter();
                    sqlParameter.ParameterName = "@" + column;
                    sqlParameter.DbType = columnAttribute.ColumnType;

                    if (propertyInfo.GetValue(valueObject, null) == null)
                        sqlParameter.Value = DBNull.Value;
                    else
                        sqlParameter.Value = propertyInfo.GetValue(valueObject, null);

                    listParameter.Add(column, sqlParameter);
                }
            }
            return list;
        }

        /// <summary>
        /// Get List of the Model Column from the table
        /// </summary>
        /// <param name="valueObject">ValueObjectType</param>
        /// <param name="listParameter">SortedList of SqlParameter</param>
        /// <returns>SortedList of column and type</returns>
        protected SortedList<String, Type> GetColumnsAndType(ref ValueObjectType valueObject, ref SortedList<String, SqlParameter> listParameter)
        {
            Object[] attributes;
            PropertyInfo[] apropertyInfo;

            KeyAttribute keyAttribute;
            ColumnAttribute columnAttribute;

            SortedList<String, Type> list = new SortedList<String, Type>();

            // Single-table variant used by List and DataList: parameters are named @Column and
            // keyed by the bare column name, the key MountSQLArguments(columns, ...) uses to find
            // them.
            apropertyInfo = typeof(ValueObjectType).GetProperties();
            foreach (PropertyInfo propertyInfo in apropertyInfo)
            {
                // Only non-null properties become filters: an object with just Nome = "Ana" set
                // yields one entry Nome -> typeof(String) and one parameter @Nome holding "Ana".
                if (propertyInfo.GetValue(valueObject, null) == null)
                    continue;
                attributes = propertyInfo.GetCustomAttributes(typeof(KeyAttribute), false);
                if (attributes.Length > 0)
                {
                    keyAttribute = attributes[0] as KeyAttribute;
                    // The property's CLR type is kept so MountSQLArguments can tell string
                    // columns, which may get LIKE patterns, from all others.
                    list.Add(keyAttribute.ColumnName, propertyInfo.PropertyType);

                    if (listParameter == null)
                        continue;

                    SqlParameter sqlParameter = new SqlParameter();
                    sqlParameter.SourceColumn = keyAttribute.ColumnName;
                    sqlParameter.ParameterName = "@" + keyAttribute.ColumnName;
                    sqlParameter.DbType = keyAttribute.ColumnType;
                    sqlParameter.Value = propertyInfo.GetValue(valueObject, null);

                    listParameter.Add(keyAttribute.ColumnName, sqlParameter);
                }
                else
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(ColumnAttribute), false);
                    if (attributes.Length == 0)
                        continue;
                    columnAttribute = attributes[0] as ColumnAttribute;

                    list.Add(columnAttribute.ColumnName, propertyInfo.PropertyType);

                    if (listParameter == null)
                        continue;

                    SqlParameter sqlParameter = new SqlParameter();
                    sqlParameter.SourceColumn = columnAttribute.ColumnName;
                    sqlParameter.ParameterName = "@" + columnAttribute.ColumnName;
                    sqlParameter.DbType = columnAttribute.ColumnType;

                    if (propertyInfo.GetValue(valueObject, null) == null)
                        sqlParameter.Value = DBNull.Value;
                    else
                        sqlParameter.Value = propertyInfo.GetValue(valueObject, null);

                    listParameter.Add(columnAttribute.ColumnName, sqlParameter);
                }
            }
            return list;
        }

        /// <summary>
        /// Fill ValueObject from SqlDataReader
        /// </summary>
        /// <param name="dr">SqlDataReader</param>
        /// <param name="selectColumns">string[]</param>
        /// <returns>ValueObjectType</returns>
        protected ValueObjectType FillObject(ref SqlDataReader dr, String[] selectColumns)
        {
            PropertyInfo[] apropertyInfo;
            ValueObjectType valueObject = default(ValueObjectType);

            // The using block disposes the reader the caller handed in, so the reader is finished
            // after this call even though the ref argument still refers to it.
            using (dr)
            {
                // With no rows the result stays default(ValueObjectType), null for a class, and no
                // instance is created.
                if (dr.HasRows)
                {
                    // Activator.CreateInstance<T> needs a public parameterless constructor on the
                    // entity, and throws if there is none.
                    valueObject = Activator.CreateInstance<ValueObjectType>();
                    apropertyInfo = typeof(ValueObjectType).GetProperties();
                    try
                    {
                        // Only the first row is read; any further rows are ignored.
                        dr.Read();
                        foreach (PropertyInfo propertyInfo in apropertyInfo)
                        {
                            String column = GetColumn(propertyInfo);
                            // Without selectColumns the query was select *, so every mapped column
                            // is expected in the reader and unmapped properties are skipped.
                            if (selectColumns == null)
                            {
                                if (column == null)
                                    continue;

                                // DBNull leaves the property at its default; other values are
                                // assigned as the reader returns them, so the property type must
                                // accept the database type without conversion.
                                if (!(dr[column] is DBNull))
                                    propertyInfo.SetValue(valueObject, dr[column], null);
                            }
                            else
                            {
                                // With selectColumns, only properties named in it are filled,
                                // matching the column list Read built from the same names.
                                if (Utils<String>.FindArray(selectColumns, propertyInfo.Name))
                                {
                                    if (!(dr[column] is DBNull))
                                        propertyInfo.SetValue(valueObject, dr[column], null);
                                }
                            }
                        }
                    }
                    finally
                    {
                        dr.Close();
                    }
                }
            }

            return valueObject;
        }
        /// <summary>
        /// Fill list of ValueObject from SqlDataReader
        /// </summary>
        /// <param name="dr">SqlDataReader</param>
        /// <param name="selectColumns">string[]</param>
        /// <returns>IList of ValueObjectType</returns>
        protected IList<ValueObjectType> FillObjectList(ref SqlDataReader dr, String[] selectColumns)
        {
            PropertyInfo[] apropertyInfo;
            ValueObjectType valueObject;
            IList<ValueObjectType> valueObjectList = null;

            using (dr)
            {
                // No rows gives null, not an empty list, so callers test the result for null.
                if (dr.HasRows)
                {
                    valueObjectList = new List<ValueObjectType>();
                    while (dr.Read())
                    {
                        valueObject = Activator.CreateInstance<ValueObjectType>();
                        apropertyInfo = typeof(ValueObjectType).GetProperties();
                        foreach (PropertyInfo propertyInfo in apropertyInfo)
                        {
                            String column = GetColumn(propertyInfo);

                            if (selectColumns == null)
                            {
                                if (column == null)
                                    continue;

                                if (!(dr[column] is DBNull))
                                    propertyInfo.SetValue(valueObject, dr[column], null);
                            }
                            else
                            {
                                if (Utils<String>.FindArray(selectColumns, propertyInfo.Name))
                                {
                                    if (!(dr[column] is DBNull))
                                        propertyInfo.SetValue(valueObject, dr[column], null);
                                }
                            }
                        }
                        valueObjectList.Add(valueObject);
                    }
                }
            }

            return valueObjectList;
        }

        protected String MountSQLArguments(SortedList<String, Type> columns, ref SortedList<String, SqlParameter> listParameter, FindOptions findOptions)
        {
            // Produces one " and ..." condition per column, so the result is appended after a
            // where 1 = 1; conditions follow the SortedList's key order.
            StringBuilder sbArguments = new StringBuilder();
            foreach (string key in columns.Keys)
            {
                // Only String columns honour findOptions; every other type compares with equality.
                if (columns[key] == typeof(String))
                {
                    if (FindOptions.argumentStart == findOptions)
                    {
                        sbArguments.AppendFormat(" and [{0}] like @{0}", key);
                        // listParameter must hold a parameter keyed by the bare column name, as
                        // GetColumnsAndType(ref ...) creates; a missing key throws
                        // KeyNotFoundException.
                        SqlParameter sqlParam = listParameter[key];
                        // The stored parameter value itself is changed: with argumentStart "Ana"
                        // becomes "Ana%", a prefix match, so running this twice over one list
                        // would append the wildcard twice.
                        sqlParam.Value = sqlParam.Value + "%";
                    }
                    else if (FindOptions.argumentBetween == findOptions)
                    {
                        sbArguments.AppendFormat(" and [{0}] like @{0}", key);
                        SqlParameter sqlParam = listParameter[key];
                        // argumentBetween wraps both sides, turning "Ana" into "%Ana%", a contains
                        // match.
                        sqlParam.Value = "%" + sqlParam.Value + "%";
                    }
                    else
                    {
                        sbArguments.AppendFormat(" and [{0}] = @{0}", key);
                    }
                }
                else
                {
                    sbArguments.AppendFormat(" and [{0}] = @{0}", key);
                }
            }
            return sbArguments.ToString();
        }

        protected String MountSQLArguments(String tableName, SortedList<String, Type> columns, ref SortedList<String, SqlParameter> listParameter, FindOptions findOptions)
        {
            StringBuilder sbArguments = new StringBuilder();
            foreach (string key in columns.Keys)
            {
                if (columns[key] == typeof(String))
                {
                    if (FindOptions.argumentStart == findOptions)
                    {
                        // Table and column are joined with no separator in the placeholder,
                        // matching GetColumnsAndType(Object, ...): table Cliente and column Nome
                        // give [Cliente].[Nome] like @ClienteNome and the lookup key ClienteNome.
                        sbArguments.AppendFormat(" and [{0}].[{1}] like @{0}{1}", tableName, key);
                        SqlParameter sqlParam = listParameter[tableName + key];
                        sqlParam.Value = sqlParam.Value + "%";
                    }
                    else if (FindOptions.argumentBetween == findOptions)
                    {
                        sbArguments.AppendFormat(" and [{0}].[{1}] like @{0}{1}", tableName, key);
                        SqlParameter sqlParam = listParameter[tableName + key];
                        sqlParam.Value = "%" + sqlParam.Value + "%";
                    }
                    else
                    {
                        sbArguments.AppendFormat(" and [{0}].[{1}] = @{0}{1}", tableName, key);
                    }
                }
                else
                {
                    sbArguments.AppendFormat(" and [{0}].[{1}] = @{0}{1}", tableName, key);
                }
            }
            return sbArguments.ToString();
        }

        protected void MountRelation(ref ListColumnsRelation listColumnsRelation, FindOptions findOptions, StringBuilder commandSQL, ref SortedList<string, SqlParameter> listParameter, ColumnsRelation cr)
        {
            String[] args;
            // Foreign keys of the current relation's type, keyed by referenced table name, each
            // holding join kind, referenced column and local column.
            SortedList<String, String[]> foreingKeys = this.GetColumnForeingKey(cr.ValueType);

            // A type with no foreign keys ends this branch of the recursion.
            if (foreingKeys.Count == 0)
                return;

            foreach (string key in foreingKeys.Keys)
            {
                // The relation list is searched by referenced table name; when that gives null the
                // key is skipped, so only tables the caller listed are joined.
                ColumnsRelation referenced = listColumnsRelation[key];

                if (referenced != null)
                {
                    // The command text built so far is searched for "join [Table]", and a table
                    // that is already joined there is not joined again.
                    if ((commandSQL.ToString().IndexOf("join [" + GetTableName(referenced.ValueType) + "]")) > 0)
                    {
                        continue;
                    }

                    args = foreingKeys[key];

                    // With args {"inner", "Id", "ClienteId"}, referenced table Cliente and current
                    // table Pedido this appends " inner join [Cliente] on [Cliente].[Id] =
                    // [Pedido].[ClienteId]".
                    commandSQL.AppendFormat(" {0} join [{1}] on [{1}].[{2}] = [{3}].[{4}]",
                        args[0], this.GetTableName(referenced.ValueType), args[1], this.GetTableName(cr.ValueType), args[2]);

                    // The joined table's filters go right after its on condition and before the
                    // caller writes where 1 = 1, so they become extra " and ..." terms of that
                    // join's on clause, with table-prefixed parameters added to listParameter.
                    if (referenced.Value != null)
                    {
                        SortedList<String, Type> columns = GetColumnsAndType(referenced.Value, ref listParameter);
                        commandSQL.Append(this.MountSQLArguments(GetTableName(referenced.ValueType), columns, ref listParameter, findOptions));
                    }

                    // Recursion is depth first from the joined table, so its own foreign keys are
                    // joined before the next key of the current table.
                    this.MountRelation(ref listColumnsRelation, findOptions, commandSQL, ref listParameter, referenced);
                }
            }
        }

        #endregion

        #region Métodos Públicos

        public int Insert(ValueObjectType valueObject, IDbTransaction transaction, Boolean returnID, params String[] columnsNotInclude)
        {
            if (valueObject == null)
                throw new ArgumentException("valueObject not is null!");
            String tableName;
            String[] columns;
            StringBuilder commandSQL = new StringBuilder();
            List<SqlParameter> listParameter = new List<SqlParameter>();

            tableName = GetTableName();

            commandSQL.AppendFormat("insert into [{0}]", tableName);
            commandSQL.Append("(");
            // Flags: keys included, identity columns dropped, nulls kept (sent as DBNull for
            // ordinary columns), no parameter prefix, and properties named in columnsNotInclude
            // left out.
            columns = GetColumns(ref valueObject, true, true, false, null, ref listParameter, columnsNotInclude);
            foreach (String column in columns)
            {
                commandSQL.AppendFormat("[{0}]", column);
                commandSQL.Append(",");
            }
            // Removes the trailing comma left by the loop; columns Nome and Email end up as insert
            // into [Cliente]([Nome],[Email]) values (@Nome,@Email) once the values list is closed
            // the same way.
            commandSQL.Remove(commandSQL.Length - 1, 1);
            commandSQL.Append(") values (");
            foreach (String column in columns)
            {
                // Placeholders reuse the column names because GetColumns ran without a prefix, so
                // each @name matches a parameter in listParameter.
                commandSQL.AppendFormat("@{0}", column);
                commandSQL.Append(",");
            }
            commandSQL.Remove(commandSQL.Length - 1, 1);
            commandSQL.Append(")");

            if (returnID)
            {
                // scope_identity() in the same batch returns the identity value generated by this
                // insert, which Convert.ToInt32 turns into the result; without returnID the result
                // is the affected row count.
                commandSQL.Append(" select scope_identity()");
                // A passed transaction is cast to SqlTransaction before use.
                if (transaction == null)
                    return Convert.ToInt32(SqlHelper.ExecuteScalar(CommandType.Text, commandSQL.ToString(), listParameter.ToArray()));
                else
                    return Convert.ToInt32(SqlHelper.ExecuteScalar((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), listParameter.ToArray()));
            }
            else
            {
                if (transaction == null)
                    return SqlHelper.ExecuteNonQuery(CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
                else
                    return SqlHelper.ExecuteNonQuery((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
            }
        }

        public int Update(ValueObjectType valueObject, IDbTransaction transaction, Boolean discardedNullValue)
        {
            if (valueObject == null)
                throw new ArgumentException("valueObject not is null!");
            String[] columns;
            String[] columnsKey;
            String tableName;
            StringBuilder commandSQL = new StringBuilder();
            List<SqlParameter> listParameter = new List<SqlParameter>();

            tableName = GetTableName();
            // Key columns from GetColumnKey form the where clause; their parameters come from the
            // GetColumns call below, which creates key parameters although isKeyColumns is false.
            columnsKey = GetColumnKey();
            commandSQL.AppendFormat("update [{0}] set ", tableName);
            // Flags: keys kept out of the set list, identity columns not skipped, and nulls
            // skipped when discardedNullValue is set so those columns keep their stored values;
            // key Id = 5 and Nome = "Ana" give update [Cliente] set [Nome] = @Nome where 1 = 1 and
            // [Id] = @Id.
            columns = GetColumns(ref valueObject, false, false, discardedNullValue, null, ref listParameter, null);
            foreach (String column in columns)
            {
                commandSQL.AppendFormat("[{0}] = @{0}", column);
                commandSQL.Append(",");
            }
            commandSQL.Remove(commandSQL.Length - 1, 1);
            // where 1 = 1 lets every following condition start with " and " whichever comes first.
            commandSQL.Append(" where 1 = 1");
            foreach (String columnKey in columnsKey)
            {
                commandSQL.AppendFormat(" and [{0}] = @{0}", columnKey);
            }

            if (transaction == null)
                return SqlHelper.ExecuteNonQuery(CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
            else
                return SqlHelper.ExecuteNonQuery((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
        }

        public int Update(ValueObjectType valueObject, IDbTransaction transaction, Boolean discardedNullValue, ValueObjectType argumentObject, String[] columnsIsNull, String[] columnsIsNotNull)
        {
            if (valueObject == null)
                throw new Exception("valueObject not is null!");
            String tableName;
            String[] columns;
            StringBuilder commandSQL = new StringBuilder();
            List<SqlParameter> listParameter = new List<SqlParameter>();

            tableName = GetTableName();
            commandSQL.AppendFormat("update [{0}] set ", tableName);
            // Identity columns stay out of the set list, as in an insert.
            columns = GetColumns(ref valueObject, true, true, discardedNullValue, null, ref listParameter, null);
            foreach (String column in columns)
            {
                commandSQL.AppendFormat("[{0}] = @{0}", column);
                commandSQL.Append(",");
            }
            commandSQL.Remove(commandSQL.Length - 1, 1);
            commandSQL.Append(" where 1 = 1");
            // columnsIsNull and columnsIsNotNull hold property names, mapped to columns by
            // GetColumn, which throws for a name it cannot map; the column is written without
            // brackets.
            if (columnsIsNull != null)
            {
                foreach (string column in columnsIsNull)
                {
                    string columnName = this.GetColumn(column);
                    if (columnName != null)
                    {
                        commandSQL.AppendFormat(" and {0} is null", columnName);
                    }
                }
            }
            if (columnsIsNotNull != null)
            {
                foreach (string column in columnsIsNotNull)
                {
                    string columnName = this.GetColumn(column);
                    if (columnName != null)
                    {
                        commandSQL.AppendFormat(" and {0} is not null", columnName);
                    }
                }
            }
            if (argumentObject != null)
            {
                // The argument object adds equality filters for its non-null properties only, with
                // parameters prefixed "_" so @_Id in the filter does not clash with @Id in the set
                // list, both sharing listParameter.
                columns = GetColumns(ref argumentObject, true, false, true, "_", ref listParameter, null);

                foreach (String column in columns)
                {
                    commandSQL.AppendFormat(" and [{0}] = @_{0}", column);
                }
            }
            if (transaction == null)
                return SqlHelper.ExecuteNonQuery(CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
            else
                return SqlHelper.ExecuteNonQuery((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
        }

        public void UpdateDataSet(String primaryKeyName, DataSet dataSet, IDbTransaction transaction)
        {
            String tableName;
            SqlParameter sqlParameter;
            List<SqlParameter> listParameterInsert = new List<SqlParameter>();
            List<SqlParameter> listParameterDelete = new List<SqlParameter>();
            List<SqlParameter> listParameterUpdate = new List<SqlParameter>();
            StringBuilder commandInsertSQL = new StringBuilder();
            StringBuilder commandUpdateSQL = new StringBuilder();
            StringBuilder commandDeleteSQL = new StringBuilder();

            tableName = GetTableName();
            commandInsertSQL.AppendFormat("insert into [{0}]", tableName);
            commandInsertSQL.Append("(");
            commandUpdateSQL.AppendFormat("update [{0}] set ", tableName);
            commandDeleteSQL.AppendFormat("delete from [{0}]", tableName);
            // The delete command is complete here and matches on the primary key alone.
            commandDeleteSQL.AppendFormat(" where [{0}] = @{0}", primaryKeyName);
            // Only the first table of the DataSet is used, and its column names are written as
            // database column names.
            foreach (DataColumn dataColumn in dataSet.Tables[0].Columns)
            {
                // The primary key column is left out of the insert column list and its values
                // list.
                if (dataColumn.ColumnName != primaryKeyName)
                {
                    commandInsertSQL.Append("[" + dataColumn.ColumnName + "]");
                    commandInsertSQL.Append(",");
                }
            }
            commandInsertSQL.Remove(commandInsertSQL.Length - 1, 1);
            commandInsertSQL.Append(") values (");
            foreach (DataColumn dataColumn in dataSet.Tables[0].Columns)
            {
                if (dataColumn.ColumnName == primaryKeyName)
                {
                    // Update and delete each get their own key parameter object, typed Int32 and
                    // asking for the Original row version, so a row is found by the key it had
                    // when loaded even if the key was edited.
                    sqlParameter = new SqlParameter();
                    sqlParameter.ParameterName = "@" + primaryKeyName;
                    sqlParameter.DbType = DbType.Int32;
                    sqlParameter.SourceColumn = primaryKeyName;
                    sqlParameter.SourceVersion = DataRowVersion.Original;
                    listParameterUpdate.Add(sqlParameter);

                    sqlParameter = new SqlParameter();
                    sqlParameter.ParameterName = "@" + primaryKeyName;
                    sqlParameter.DbType = DbType.Int32;
                    sqlParameter.SourceColumn = primaryKeyName;
                    sqlParameter.SourceVersion = DataRowVersion.Original;

                    listParameterDelete.Add(sqlParameter);
                }
                else
                {
                    commandInsertSQL.AppendFormat("@{0}", dataColumn.ColumnName);
                    commandInsertSQL.Append(",");
                    // Insert and update also get separate parameter objects per column, each bound
                    // only by SourceColumn with no DbType set.
                    sqlParameter = new SqlParameter();
                    sqlParameter.ParameterName = "@" + dataColumn.ColumnName;
                    sqlParameter.SourceColumn = dataColumn.ColumnName;
                    listParameterInsert.Add(sqlParameter);

                    commandUpdateSQL.AppendFormat("[{0}] = @{0}", dataColumn.ColumnName);
                    commandUpdateSQL.Append(",");
                    sqlParameter = new SqlParameter();
                    sqlParameter.ParameterName = "@" + dataColumn.ColumnName;
                    sqlParameter.SourceColumn = dataColumn.ColumnName;
                    listParameterUpdate.Add(sqlParameter);
                }
            }
            commandInsertSQL.Remove(commandInsertSQL.Length - 1, 1);
            commandInsertSQL.Append(")");
            commandUpdateSQL.Remove(commandUpdateSQL.Length - 1, 1);
            // Columns Id (key) and Nome give insert into [T]([Nome]) values (@Nome), update [T]
            // set [Nome] = @Nome where [Id] = @Id, and delete from [T] where [Id] = @Id.
            commandUpdateSQL.AppendFormat(" where [{0}] = @{0}", primaryKeyName);

            if (transaction == null)
                SqlHelper.UpdateDataSet(commandInsertSQL.ToString(), commandUpdateSQL.ToString(), commandDeleteSQL.ToString(),
                    dataSet, listParameterInsert.ToArray(), listParameterUpdate.ToArray(), listParameterDelete.ToArray());
            else
                SqlHelper.UpdateDataSet((SqlTransaction)transaction, commandInsertSQL.ToString(), commandUpdateSQL.ToString(), commandDeleteSQL.ToString(),
                    dataSet, listParameterInsert.ToArray(), listParameterUpdate.ToArray(), listParameterDelete.ToArray());
        }

        public int Delete(ValueObjectType valueObject, IDbTransaction transaction, String[] columnsIsNull, String[] columnsIsNotNull)
        {
            if (valueObject == null)
                throw new Exception("valueObject not is null!");
            String tableName;
            String[] columns;
            StringBuilder commandSQL = new StringBuilder();
            List<SqlParameter> listParameter = new List<SqlParameter>();

            tableName = GetTableName();
            commandSQL.AppendFormat("Delete from [{0}] where 1 = 1", tableName);
            if (columnsIsNull != null)
            {
                foreach (string column in columnsIsNull)
                {
                    string columnName = this.GetColumn(column);
                    if (columnName != null)
                    {
                        commandSQL.AppendFormat(" and {0} is null", columnName);
                    }
                }
            }
            if (columnsIsNotNull != null)
            {
                foreach (string column in columnsIsNotNull)
                {
                    string columnName = this.GetColumn(column);
                    if (columnName != null)
                    {
                        commandSQL.AppendFormat(" and {0} is not null", columnName);
                    }
                }
            }

            // Each non-null mapped property of the entity becomes an equality filter, combined
            // with the null and not-null conditions above.
            columns = GetColumns(ref valueObject, true, false, true, null, ref listParameter, null);

            // With no non-null mapped properties and no null or not-null names, the statement
            // keeps only where 1 = 1, which matches every row of the table.
            foreach (String column in columns)
            {
                commandSQL.AppendFormat(" and [{0}] = @{0}", column);
            }

            if (transaction == null)
                return SqlHelper.ExecuteNonQuery(CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
            else
                return SqlHelper.ExecuteNonQuery((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
        }

        public ValueObjectType Read(ValueObjectType valueObject, IDbTransaction transaction, String[] selectColumns, String[] columnsIsNull, String[] columnsIsNotNull)
        {
            SqlDataReader dr;
            String tableName;

            StringBuilder columns = new StringBuilder();
            StringBuilder commandSQL = new StringBuilder();
            List<SqlParameter> listParameter = new List<SqlParameter>();

            tableName = GetTableName();

            // selectColumns are property names; each is mapped to its column here, and FillObject
            // later fills only those properties.
            if (selectColumns == null)
                columns.Append("*");
            else
            {
                foreach (String column in selectColumns)
                {
                    String ColumnString = GetColumn(column);
                    if (ColumnString != null)
                        columns.Append(ColumnString + ",");
                }
                columns.Remove(columns.Length - 1, 1);
            }

            // with (nolock) reads without taking shared locks, so rows that other transactions
            // have not yet committed can be returned.
            commandSQL.AppendFormat(" select " + columns.ToString() + " from [{0}] with (nolock) where 1 = 1", tableName);

            // A null valueObject adds no equality filters; otherwise its non-null mapped
            // properties filter by equality, as findOptions plays no part in Read.
            if (valueObject != null)
            {
                String[] Columns = GetColumns(ref valueObject, true, false, true, null, ref listParameter, null);
                foreach (String column in Columns)
                {
                    commandSQL.AppendFormat(" and [{0}] = @{0}", column);
                }
            }

            if (columnsIsNull != null)
            {
                foreach (String column in columnsIsNull)
                {
                    String ColumnString = GetColumn(column);
                    if (ColumnString != null)
                        commandSQL.AppendFormat(" and {0} is null", ColumnString);
                }
            }
            if (columnsIsNotNull != null)
            {
                foreach (String column in columnsIsNotNull)
                {
                    String ColumnString = GetColumn(column);
                    if (ColumnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is not null", ColumnString);
                    }
                }
            }

            if (transaction == null)
                dr = SqlHelper.ExecuteReader(CommandType.Text, commandSQL.ToString(), listParameter.ToArray());
            else
                dr = SqlHelper.ExecuteReader((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), listParameter.ToArray());

            // FillObject consumes and disposes the reader and returns the first row, or default
            // when nothing matched.
            return FillObject(ref dr, selectColumns);
        }

        public IList<ValueObjectType> List(ValueObjectType valueObject, IDbTransaction transaction, FindOptions findOptions, String[] selectColumns, String[] columnsIsNull, String[] columnsIsNotNull, params String[] sortedColumns)
        {
            SqlDataReader dr;
            String tableName;
            SortedList<String, Type> columns;
            StringBuilder selectList = new StringBuilder();
            StringBuilder commandSQL = new StringBuilder();
            // A SortedList keyed by column name, unlike the List<SqlParameter> used by Read, so
            // MountSQLArguments can find each parameter and add wildcards to it.
            SortedList<String, SqlParameter> listParameter = new SortedList<String, SqlParameter>();

            tableName = GetTableName();

            if (selectColumns == null)
                selectList.Append("*");
            else
            {
                foreach (String column in selectColumns)
                {
                    String ColumnString = GetColumn(column);
                    if (ColumnString != null)
                        selectList.Append(ColumnString + ",");
                }
                selectList.Remove(selectList.Length - 1, 1);
            }

            commandSQL.AppendFormat(" select " + selectList.ToString() + " from [{0}] with (nolock) where 1 = 1", tableName);

            if (valueObject != null)
            {
                columns = GetColumnsAndType(ref valueObject, ref listParameter);
                commandSQL.Append(this.MountSQLArguments(columns, ref listParameter, findOptions));
            }

            if (columnsIsNull != null)
            {
                foreach (String column in columnsIsNull)
                {
                    String ColumnString = GetColumn(column);
                    if (ColumnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is null", ColumnString);
                    }
                }
            }
            if (columnsIsNotNull != null)
            {
                foreach (String column in columnsIsNotNull)
                {
                    String ColumnString = GetColumn(column);
                    if (ColumnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is not null", ColumnString);
                    }
                }
            }

            // sortedColumns are written verbatim, not mapped from property names: ("Nome", "Id
            // DESC") yields " order by  Nome, Id DESC".
            if (sortedColumns != null && sortedColumns.Length > 0)
            {
                commandSQL.Append(" order by ");
                foreach (String column in sortedColumns)
                {
                    commandSQL.AppendFormat(" {0},", column);
                }
                commandSQL.Remove(commandSQL.Length - 1, 1);
            }

            // Parameters are passed in the SortedList's key order; SqlClient matches them to the
            // placeholders by name.
            if (transaction == null)
                dr = SqlHelper.ExecuteReader(CommandType.Text, commandSQL.ToString(), Utils<SqlParameter>.ToArray(listParameter.Values));
            else
                dr = SqlHelper.ExecuteReader((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), Utils<SqlParameter>.ToArray(listParameter.Values));

            // Returns null rather than an empty list when no row matches.
            return FillObjectList(ref dr, selectColumns);
        }

        /// <summary>
        /// Builds the same query as List but returns the rows through SqlHelper.ExecuteDataset as a
        /// DataSet instead of mapping them to entities, so selectColumns only shapes the select
        /// list.
        /// </summary>
        public DataSet DataList(ValueObjectType valueObject, IDbTransaction transaction, FindOptions findOptions, String[] selectColumns, String[] columnsIsNull, String[] columnsIsNotNull, params String[] sortedColumns)
        {
            String tableName;
            SortedList<String, Type> columns;
            StringBuilder selectList = new StringBuilder();
            StringBuilder commandSQL = new StringBuilder();
            SortedList<String, SqlParameter> listParameter = new SortedList<String, SqlParameter>();

            tableName = GetTableName();

            if (selectColumns == null)
                selectList.Append("*");
            else
            {
                foreach (String column in selectColumns)
                {
                    String columnString = GetColumn(column);
                    if (columnString != null)
                        selectList.Append(columnString + ",");
                }
                selectList.Remove(selectList.Length - 1, 1);
            }

            commandSQL.AppendFormat(" select " + selectList.ToString() + " from [{0}] with (nolock) where 1 = 1", tableName);

            if (valueObject != null)
            {
                columns = GetColumnsAndType(ref valueObject, ref listParameter);
                commandSQL.Append(this.MountSQLArguments(columns, ref listParameter, findOptions));
            }

            if (columnsIsNull != null)
            {
                foreach (String column in columnsIsNull)
                {
                    String columnString = GetColumn(column);
                    if (columnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is null", columnString);
                    }
                }
            }
            if (columnsIsNotNull != null)
            {
                foreach (String column in columnsIsNotNull)
                {
                    String columnString = GetColumn(column);
                    if (columnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is not null", columnString);
                    }
                }
            }
            if (sortedColumns != null && sortedColumns.Length > 0)
            {
                commandSQL.Append(" order by ");
                foreach (String column in sortedColumns)
                {
                    commandSQL.AppendFormat(" {0},", column);
                }
                commandSQL.Remove(commandSQL.Length - 1, 1);
            }

            if (transaction == null)
                return SqlHelper.ExecuteDataset(CommandType.Text, commandSQL.ToString(), Utils<SqlParameter>.ToArray(listParameter.Values));
            else
                return SqlHelper.ExecuteDataset((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), Utils<SqlParameter>.ToArray(listParameter.Values));
        }

        public DataSet DataRelation(ListColumnsRelation listColumnsRelation, IDbTransaction transaction, FindOptions findOptions,
             String[] columnsIsNull, String[] columnsIsNotNull, QueryAdditional queryAdd, params String[] sortedColumns)
        {
            if (listColumnsRelation == null)
                throw new ArgumentNullException("listColumnsRelation");
            String tableName;
            SortedList<String, Type> columns;
            StringBuilder selectList;
            SortedList<String, SqlParameter> listParameter = new SortedList<String, SqlParameter>();

            // The first relation is the root: its table follows from, its Value supplies the where
            // filters, and MountRelation starts the joins from it.
            tableName = GetTableName(listColumnsRelation[0].ValueType);

            selectList = new StringBuilder();
            foreach (ColumnsRelation cr in listColumnsRelation)
            {
                // Listed columns are property names of that relation's type, selected as
                // [Table].Column and aliased table plus column, so Cliente's Nome comes back as
                // ClienteNome and same-named columns of different tables stay apart; a null
                // Columns selects [Table].*.
                if (cr.Columns != null)
                {
                    foreach (String column in cr.Columns)
                        selectList.AppendFormat(" [{0}].{1} as {0}{1},", this.GetTableName(cr.ValueType), this.GetColumn(column, cr.ValueType));
                }
                else
                    selectList.AppendFormat(" [{0}].*,", GetTableName(cr.ValueType));
            }
            selectList.Remove(selectList.Length - 1, 1);

            StringBuilder commandSQL = new StringBuilder();

            // Joins go in before where 1 = 1 so they stay in the from clause; MountRelation also
            // fills listParameter with the joined tables' prefixed filter parameters.
            commandSQL.AppendFormat("select {0} from [{1}] with (nolock) ", selectList.ToString(), tableName);
            this.MountRelation(ref listColumnsRelation, findOptions, commandSQL, ref listParameter, listColumnsRelation[0]);
            commandSQL.Append(" where 1 = 1");

            // Root filters use table-prefixed names, @ClienteNome style, so they share
            // listParameter with the join filters without clashing.
            if (listColumnsRelation[0].Value != null)
            {
                columns = GetColumnsAndType(listColumnsRelation[0].Value, ref listParameter);
                commandSQL.Append(this.MountSQLArguments(tableName, columns, ref listParameter, findOptions));
            }

            // These names resolve against ValueObjectType, not the root relation's type, and are
            // written without a table prefix.
            if (columnsIsNull != null)
            {
                foreach (string column in columnsIsNull)
                {
                    String columnString = GetColumn(column);
                    if (columnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is null", columnString);
                    }
                }
            }

            if (columnsIsNotNull != null)
            {
                foreach (string column in columnsIsNotNull)
                {
                    String columnString = GetColumn(column);
                    if (columnString != null)
                    {
                        commandSQL.AppendFormat(" and {0} is not null", columnString);
                    }
                }
            }

            // The extra query text goes after all filters and before order by; its parameters are
            // added keyed by parameter name, and a key already in listParameter makes
            // SortedList.Add throw.
            if (queryAdd != null)
            {
                commandSQL.Append(" " + queryAdd.GetQuery());
                foreach (SqlParameter sqlParameter in queryAdd.GetParameters())
                    listParameter.Add(sqlParameter.ParameterName, sqlParameter);
            }

            if (sortedColumns != null && sortedColumns.Length > 0)
            {
                commandSQL.Append(" order by ");
                foreach (string column in sortedColumns)
                {
                    commandSQL.AppendFormat(" {0},", column);
                }
                commandSQL.Remove(commandSQL.Length - 1, 1);
            }

            if (transaction == null)
                return SqlHelper.ExecuteDataset(CommandType.Text, commandSQL.ToString(), Utils<SqlParameter>.ToArray(listParameter.Values));
            else
                return SqlHelper.ExecuteDataset((SqlTransaction)transaction, CommandType.Text, commandSQL.ToString(), Utils<SqlParameter>.ToArray(listParameter.Values));
        }

        public void TestTable(IDbTransaction transaction)
        {
            DataTable dataTable;
            String tableName = GetTableName();

            if (transaction == null)
                dataTable = SqlHelper.GetSchema("Tables");
            else
                dataTable = SqlHelper.GetSchema("Tables", (SqlTransaction)transaction);
            DataView dataView = dataTable.DefaultView;
            // DataView.Find searches the sort key, so the view is sorted on TABLE_NAME first; Find
            // returns -1 when no row has that name.
            dataView.Sort = "TABLE_NAME";
            int findTables = dataView.Find(tableName);
            if (findTables == -1)
            {
            }
            else
            {
                // The SqlClient Columns schema takes restrictions as catalog, owner, table and
                // column, so only the table name is restricted here.
                String[] restrictions = { null, null, tableName, null };
                if (transaction == null)
                    dataTable = SqlHelper.GetSchema("Columns", restrictions);
                else
                    dataTable = SqlHelper.GetSchema("Columns", restrictions, (SqlTransaction)transaction);
                dataView = dataTable.DefaultView;
                dataView.Sort = "COLUMN_NAME";
            }
        }

        public String GetSqlForPaging(string Sql, int PageIndex, int PageSize, bool InsertTotalRecords)
        {
            // PageIndex is zero based: PageIndex 2 with PageSize 10 gives rows 21 to 30, and
            // PageIndex 0 gives rows 1 to 10.
            int intStartRow = PageSize * PageIndex + 1;
            int intEndRow = PageSize * (PageIndex + 1);
            int pos;
            int iSelect;
            string strLastClause;
            string SqlPaging;

            // The last order by, matched in any case, splits the query, and a query without one
            // throws because the row numbering needs an ordering.
            pos = Sql.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase);
            if (pos == -1)
                throw new Exception("SQL tem que ter um order by especificado");
            else
            {
                strLastClause = Sql.Substring(pos);

                if (string.IsNullOrEmpty(strLastClause))
                    throw new Exception("Expressão order by inválida");
                else
                {
                    Sql = Sql.Substring(0, pos);
                    // The row number column is inserted one character past the first select
                    // keyword, so one separator is expected after it: "select a from t order by a"
                    // becomes "select ROW_NUMBER() OVER(order by a) AS RowNumber,a from t ".
                    iSelect = Sql.IndexOf("select", StringComparison.OrdinalIgnoreCase);
                    Sql = Sql.Insert(iSelect + "select".Length + 1, "ROW_NUMBER() OVER(" + strLastClause + ") AS RowNumber,");
                    // {0} is the numbered query inside the common table expression Res, {1} and
                    // {2} are the inclusive row range, and {3} is an optional extra column.
                    SqlPaging = "With Res As ({0})Select {3}Res.* From Res Where RowNumber between {1} And {2}";

                    // With InsertTotalRecords each returned row also carries TotalRecords, the
                    // highest RowNumber in Res, which equals the row count of the whole unpaged
                    // query.
                    if (InsertTotalRecords)
                        SqlPaging = string.Format(SqlPaging, Sql, intStartRow, intEndRow, "(select max(rownumber) from res) As TotalRecords,");
                    else
                        SqlPaging = string.Format(SqlPaging, Sql, intStartRow, intEndRow, "");
                }
            }
            // Rows 21 to 30 without totals give With Res As (select ROW_NUMBER() OVER(order by a)
            // AS RowNumber,a from t )Select Res.* From Res Where RowNumber between 21 And 30.
            return SqlPaging;
        }
        #endregion
    }
}
