/*
 * Defines contracts for opening and closing a database connection and for generic insert, update,
 * delete and query operations on a value type T, plus enums used by those queries. Every
 * data-access method takes an IDbTransaction, which a caller can obtain from BeginTrans on the
 * connection control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using JALMENIA.ApplicationStandard.Data.Attributes;

namespace JALMENIA.ApplicationStandard.Data.Common
{
    /// <summary>
    /// Inheriting IDisposable lets callers wrap a connection control in a using block.
    /// </summary>
    public interface IConnectionControl : IDisposable
    {
        IDbConnection Connection { get; }

        void OpenConnection();

        void CloseConnection();

        /// <summary>
        /// The returned transaction has the type that every IDataAccessMembers method takes as its
        /// transaction argument.
        /// </summary>
        IDbTransaction BeginTrans();
    }

    public interface IDataAccessMembers<T>
    {
        int Insert(T valueObject, IDbTransaction transaction, bool returnID, params string[] columnsNotInclude);

        int Update(T valueObject, IDbTransaction transaction, bool discardedNullValue);

        int Update(T valueObject, IDbTransaction transaction, bool discardedNullValue, T argumentObject, string[] columnsIsNull, string[] columnsIsNotNull);

        void UpdateDataSet(String primaryKeyName, DataSet dataSet, IDbTransaction transaction);

        int Delete(T valueObject, IDbTransaction transaction, string[] columnsIsNull, string[] columnsIsNotNull);

        T Read(T valueObject, IDbTransaction transaction, string[] selectColumns, string[] columnsIsNull, string[] columnsIsNotNull);

        /// <summary>
        /// List and DataList take the same arguments and differ only in returning typed objects or
        /// a DataSet.
        /// </summary>
        IList<T> List(T valueObject, IDbTransaction transaction, FindOptions findOptions, string[] selectColumns, string[] columnsIsNull, string[] columnsIsNotNull, params string[] sortedColumns);

        DataSet DataList(T valueObject, IDbTransaction transaction, FindOptions findOptions, string[] selectColumns, string[] columnsIsNull, string[] columnsIsNotNull, params string[] sortedColumns);

        DataSet DataRelation(ListColumnsRelation listColumnsRelation, IDbTransaction transaction, FindOptions findOptions, string[] columnsIsNull, string[] columnsIsNotNull, QueryAdditional queryAdd, params string[] sortedColumns);

        string GetSqlForPaging(string Sql, int PageIndex, int PageSize, bool InsertTotalRecords);
    }
}

namespace JALMENIA.ApplicationStandard.Data
{
    /// <summary>
    /// FindOptions values are passed to List, DataList and DataRelation.
    /// </summary>
    public enum FindOptions { argumentStart, argumentBetween, argumentKey };
}

namespace JALMENIA.ApplicationStandard.Data.Attributes
{
    public enum ForeingKeyOptions { Inner, Left, Right };
}
