// Replaces the agent framework's Torritix.Remediation.SQLiteWrapper: a database manager over
// sqlite-net, its factory and its table query wrapper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using SQLite;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.SQLiteWrapper.Interfaces
{
    /// <summary>
    /// Opens database managers.
    /// </summary>
    public interface ISQLiteDbMgrFactory
    {
        /// <summary>Opens the database <c>&lt;name&gt;.sqlite</c> in the folder, creating it when missing.</summary>
        ISQLiteDbMgr CreateInstance(string folder, string name);
    }

    /// <summary>
    /// One open SQLite database.
    /// </summary>
    public interface ISQLiteDbMgr
    {
        /// <summary>Whether the file passes SQLite's integrity check; false on any error.</summary>
        bool IntegrityCheck();

        /// <summary>Closes the database.</summary>
        void CloseDb();

        /// <summary>Creates the table of <typeparamref name="T"/>, or adds its missing columns.</summary>
        void CreateTable<T>();

        /// <summary>The columns of the table.</summary>
        List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName);

        /// <summary>A query over the table of <typeparamref name="T"/>.</summary>
        ITableQueryWrapper<T> Table<T>() where T : new();

        /// <summary>Inserts the row; false when its key already exists.</summary>
        bool Insert(object item);

        /// <summary>Updates the row by its key; false when there is none.</summary>
        bool Update(object item);

        /// <summary>Deletes every row of the table of <typeparamref name="T"/> and returns how many.</summary>
        int DeleteAll<T>();
    }

    /// <summary>
    /// A query over a table.
    /// </summary>
    public interface ITableQueryWrapper<T>
    {
        /// <summary>The rows that match the predicate.</summary>
        ITableQueryWrapper<T> Where(Expression<Func<T, bool>> predicate);

        /// <summary>Runs the query.</summary>
        List<T> ToList();
    }
}

namespace Torritix.Remediation.SQLiteWrapper.Implementations
{
    /// <summary>
    /// Opens <see cref="SQLiteDbMgr"/>s.
    /// </summary>
    public class SQLiteDbMgrFactory : ISQLiteDbMgrFactory
    {
        /// <inheritdoc />
        public ISQLiteDbMgr CreateInstance(string folder, string name) => new SQLiteDbMgr(Path.Combine(folder, name + ".sqlite"));
    }

    /// <summary>
    /// One SQLite database over a sqlite-net connection.
    /// </summary>
    public class SQLiteDbMgr : ISQLiteDbMgr
    {
        private readonly SQLiteConnection _connection;

        /// <summary>
        /// Opens the database file, creating it when missing.
        /// </summary>
        public SQLiteDbMgr(string path)
        {
            _connection = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
        }

        /// <inheritdoc />
        public bool IntegrityCheck()
        {
            try
            {
                return _connection.ExecuteScalar<string>("PRAGMA integrity_check") == "ok";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <inheritdoc />
        public void CloseDb() => _connection.Close();

        /// <inheritdoc />
        public void CreateTable<T>() => _connection.CreateTable(typeof(T));

        /// <inheritdoc />
        public List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName) => _connection.GetTableInfo(tableName);

        /// <inheritdoc />
        public ITableQueryWrapper<T> Table<T>() where T : new() => new TableQueryWrapper<T>(_connection.Table<T>());

        /// <inheritdoc />
        public bool Insert(object item) => _connection.Insert(item, "OR IGNORE") > 0;

        /// <inheritdoc />
        public bool Update(object item) => _connection.Update(item) > 0;

        /// <inheritdoc />
        public int DeleteAll<T>() => _connection.DeleteAll<T>();
    }

    /// <summary>
    /// A query over a table, through sqlite-net's <see cref="TableQuery{T}"/>.
    /// </summary>
    public class TableQueryWrapper<T> : ITableQueryWrapper<T>
    {
        private readonly TableQuery<T> _query;

        /// <summary>
        /// Wraps the query.
        /// </summary>
        public TableQueryWrapper(TableQuery<T> query)
        {
            _query = query;
        }

        /// <inheritdoc />
        public ITableQueryWrapper<T> Where(Expression<Func<T, bool>> predicate) => new TableQueryWrapper<T>(_query.Where(predicate));

        /// <inheritdoc />
        public List<T> ToList() => _query.ToList();
    }
}
