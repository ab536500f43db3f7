/*
 * Defines a factory that ties one database table to WebEntity objects. It creates them, loads them
 * by key values or a where clause, and validates, saves and removes them. It raises EntitySaved
 * and EntityRemoved.
 */
using System;
using Zalvalin.Basics;
using Zalvalin.Dbms;

namespace Zalvalin.Frame
{
    public interface IWebEntityFactory
    {
        Table DbmsTable { get; }
        String DatabaseId { get; }
        EntityFieldSortedList Properties { get; }
        String[] PrimaryKeys { get; }

        WebEntity CreateWebEntity();
        WebEntity GetEntity(DbConnector parentConn, params object[] prms);
        WebEntity GetEntityOnly(DbConnector parentConn, params object[] prms);
        WebEntity[] GetEntities(SqlWhereClause where);
        IWebEntityList GetWebEntityList(SqlWhereClause where);
        WebEntity SaveEntity(DbConnector parentConn, WebEntity item);
        int SaveEntities(DbConnector conn, IWebEntityList items);
        Boolean RemoveEntity(DbConnector parentConn, WebEntity item);
        /// <summary>
        /// startWith and endBefore default to 0 and -1 when not given.
        /// </summary>
        void Assign(WebEntity item, SqlRow row, SqlRowReader reader, int startWith = 0, int endBefore = -1);
        ValidationResult Validate(WebEntity item, String reason);

        VisualItemList GetSubEntities(WebEntity entity, String reason);
        void LooseManager();
        event EntitySavedEventHandler EntitySaved;
        event EntitySavedEventHandler EntityRemoved;
    }

    /// <summary>
    /// Both factory events use this delegate and pass the raising factory as sender.
    /// </summary>
    public delegate void EntitySavedEventHandler(IWebEntityFactory sender, WebEntityListEventArgs e);
}
