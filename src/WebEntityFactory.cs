/*
 * Maps one database table to typed web entities: it builds parameterised SELECT, INSERT, UPDATE
 * and DELETE text for each connector, runs it through Basics.DbConnector cursors, and copies
 * result rows into entities and lists. A single read goes GetEntity or GetEntityOnly, then the
 * single-long-key cache, then LoadEntity, Assign, OnGetEntity and AddCache. A list read goes
 * through GetEntities with a SqlWhereClause, which may hold a full SELECT, be appended to Query,
 * or be rendered against the table. A save picks insert or update, captures identity values per
 * vendor, raises EntitySaved, commits when the connector owns the transaction, then drops the
 * cache entry and may reload the row. Fields (the key column names), TableName, TableSchema and
 * the lazily cached metadata and quoted names are shared by all these paths, most of which call
 * Manager, so Manager must be set before use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.Web;
using System.Runtime.Serialization;
using System.Linq;

using Basics = Zalvalin.Basics;
using Dbms = Zalvalin.Dbms;

namespace Zalvalin.Frame
{
	/// <summary>
	/// T is the entity built for each row through the abstract CreateEntity; TList is created with
	/// new() as the container for GetEntities results and is what SaveEntities walks.
	/// </summary>
	public abstract class WebEntityFactory<T, TList> : Factory<T>, IWebEntityFactory
		where T : WebEntity, new()
		where TList : WebEntityList<T>, new()
	{
		// DbmsTable
		private string					_TableName = null;
		private Dbms.Table				_DbmsTable = null;
		private string					_SqlTableName = null;
		private string					_SqlTableQualifiedName = null;

		[IgnoreDataMember]
		internal Dbms.Column			IdentityField = null;
		
		public string					Database;
		protected EntityManager			Manager;
		
		public event EntitySavedEventHandler EntitySaved;
		public event EntitySavedEventHandler EntityRemoved;
		public event EntityListEventHandler AfterSaveEntities;

		private static char[] blankChars = new char[] {' ', '-', '(', ')'};
		private static char[] blankOrDotChars = new char[] {'.', ' ', '-', '(', ')'};

		private EntityFieldSortedList	_Properties = new EntityFieldSortedList();

		public abstract T CreateEntity();

		public string DatabaseId
		{
			get { return Database; }
		}

		// DbmsTable
		public virtual string TableName
		{
			get { return _TableName; }
			set
			{
				// Setting the table clears the cached metadata and both cached SQL names so they
				// are rebuilt from the new name; TableSchema has no such reset, so it has to be
				// set before either name is first built.
				_TableName = value;
				_DbmsTable = null;
				_SqlTableName = null;
				_SqlTableQualifiedName = null;
			}
		}
		public string TableSchema
		{
			get;
			set;
		}
		public virtual string[] Fields
		{
			get;
			set;
		}
		public virtual string Query
		{
			get;
			set;
		}
		public delegate void EntityListEventHandler(WebEntityFactory<T, TList> sender, WebEntityListEventArgs e);
		public virtual Dbms.Table DbmsTable
		{
			get
			{	if( _DbmsTable == null ) _DbmsTable = FactoryDbms.GetDbmsTable(TableName, TableSchema, DatabaseId);
				return _DbmsTable;
			}
		}

		public WebEntityFactory()
		{
		}

		public WebEntityFactory(EntityManager manager)
		{
			// The manager's handlers are added to both events, so every SaveEntity that gets past
			// its write and every RemoveEntity call notifies the manager.
			Manager = manager;

			EntitySaved += new EntitySavedEventHandler(Manager.EntitySaved);
			EntityRemoved += new EntitySavedEventHandler(Manager.EntityRemoved);
		}

		public T GetEntity(int clientNum, params Object[] args)
		{
			// Goes to the connector overload with no parent connector, so LoadEntity opens its own
			// connection.
			T entity = GetEntity(null, args);
			return entity;
		}

		public virtual T GetEntity(Basics.DbConnector parentConn, params Object[] args)
		{
			// A cached entity comes back only when caching is on, args is a single long and the
			// cached copy is still UpToDate; otherwise a new entity is created and loaded inside
			// Manager.Execute.
			T entity = GetCachedItem( args );
			if( entity != null ) {
				return entity;
			}

			Manager.Execute( delegate() 
			{	entity = CreateEntity();
				LoadEntity(parentConn, entity, args);
			});
			// When no row matches, LoadEntity marks this entity invalid instead of giving null, so
			// callers check ResultInfo.IsValid.
			return entity;
		}
		WebEntity IWebEntityFactory.GetEntity(Basics.DbConnector parentConn, params Object[] args)
		{
			return GetEntity(parentConn, args);
		}

		public virtual T GetEntityOnly(int dummyNum, params Object[] args)
		{
			T entity = GetCachedItem( args );
			if( entity != null ){
				return entity;
			}

			Manager.Execute( delegate()
			{	entity = CreateEntity();
				// EntityOnly is set before loading so that LoadEntity skips OnGetEntity for this
				// entity.
				entity.ResultInfo.EntityOnly = true;
				LoadEntity(null, entity, args);
			});
			return entity;
		}
		public virtual T GetEntityOnly(Basics.DbConnector parentConn, params Object[] args)
		{	
			T entity = GetCachedItem( args );
			if( entity != null ) {
				return entity;
			}

			Manager.Execute( delegate()
			{	entity = CreateEntity();
				entity.ResultInfo.EntityOnly = true;
				LoadEntity(parentConn, entity, args);
			});
			return entity;
		}
		WebEntity IWebEntityFactory.GetEntityOnly(Basics.DbConnector parentConn, params Object[] args)
		{
			return GetEntityOnly(parentConn, args);
		}
		public T GetItemByPairs(Basics.DbConnector parentConn, params object[] pairs)
		{	TList entities = GetEntities(parentConn, pairs);
			// All matching rows are still loaded, hooked and cached by GetEntities; only the first
			// is returned, or null when nothing matches.
			if( entities.Count > 0 ) return entities[0];
			return null;
		}

		private string SqlTableName
		{
			get
			{	if( _SqlTableName == null )
				{	_SqlTableName = ( TableSchema != null && TableSchema != "dbo" ? TableSchema + "." : "") + TableName;
				}
				return _SqlTableName;
			}
		}
		private string GetSqlTableNameQualified(Basics.DbConnector conn)
		{	if( _SqlTableQualifiedName == null )
			{	_SqlTableQualifiedName = (TableSchema != null && TableSchema != "dbo" ? conn.NameCastLeft + TableSchema + conn.NameCastRight + "." : "") 
									+ conn.NameCastLeft + TableName + conn.NameCastRight;
			}
			return _SqlTableQualifiedName;
		}
		internal virtual void LoadEntity(Basics.DbConnector parentConn, T entity, params Object[] args)
		{	bool valid = false;
			using( Basics.DbConnector conn = new Basics.DbConnector(parentConn, Basics.TransactionLevel.None, Database) )
			{	string sql = "SELECT * FROM " + GetSqlTableNameQualified(conn) + conn.NoLock;
				
				string sep = " WHERE ";
				// A custom Query replaces the default SELECT; if its text already contains "WHERE
				// ", the key conditions are joined with AND instead of opening a second WHERE.
				if( !String.IsNullOrEmpty(this.Query) ) {
					sql = this.Query;
					if( this.Query.LastIndexOf("WHERE ", StringComparison.OrdinalIgnoreCase) != -1 ) {
						sep = " AND ";
					}
				}
				// With Fields {"Id", "Lang"} the text ends in " WHERE [Id] = p1 AND [Lang] = p2",
				// where p1 and p2 come from GetStatementParamName.
				for (int i = 0; i < Fields.Length; i++)
				{	if (i == 0) sql += sep; else sql += " AND ";
                    // The placeholder in the text uses conn.PlaceHolder, while the value below is
                    // bound with conn.ParamNamePrefix; the two names must refer to the same
                    // parameter for the vendor.
                    sql += conn.NameCastLeft + Fields[i] + conn.NameCastRight + " = " + GetStatementParamName(conn, Fields[i]);
				}

                SqlLog("Load", sql);
				using (Basics.SqlCursor cmd = conn.CreateCursor(sql))
				{	for (int i = 0; i < args.Length ; i++)
					{	cmd.AddWithValue( GetValueParamName(conn, Fields[i]), args[i] );
					}
					Basics.SqlRowReader reader = new Basics.SqlRowReader( cmd.ExecuteReader(), true );
					// Only the first row is assigned; any further rows are ignored.
					if( reader.Count > 0 )
					{	Assign(entity, reader[0], reader, 0, -1);
						valid = true;
					}
				}
				SqlLog("result, valid=", valid.ToString());
				// A missing row leaves the entity invalid with state Failure, not cached, and
				// OnGetEntity is not called.
				if( !valid ) 
				{	entity.ResultInfo.IsValid = false;
					entity.ResultInfo.ResultState = ResultState.Failure;
					entity.ResultInfo.Details = "Entity wurde nicht gefunden";
				} else {
					// OnGetEntity loads additional members only for full loads; EntityOnly loads
					// stop at the table columns.
					if( !entity.ResultInfo.EntityOnly ) {
						OnGetEntity(conn, entity);
					}
					entity.SetEntityState(EntityState.UpToDate);
					// Cached only after OnGetEntity so later cache hits return the fully loaded
					// entity.
					AddCache(entity);
				}
			}
		}
		public virtual void Assign(T item, Basics.SqlRow row, Basics.SqlRowReader reader, int startWith = 0, int endBefore = -1)
		{	Manager.Execute(delegate() {
				// -1 means "up to the last reader field"; startWith and endBefore let a subclass
				// assign a slice of a wider row.
				if( endBefore == -1 ) endBefore = reader.FieldCount;
				// Also bounded by row.Count, so a row shorter than the reader stops early instead
				// of indexing past its end.
				for( int i = startWith; i < endBefore && i < row.Count; i++ )
				{	object value = row[i];
					// Database nulls become plain null before they reach the entity.
					if( DBNull.Value.Equals(value) ) value = null;
					item.Add(reader.Fields[i].Name, value, reader.Fields[i].SqlType);
				}
				item.ResultInfo.IsValid = true;
				item.ResultInfo.ResultState = ResultState.Ok;
				item.SetEntityState(EntityState.UpToDate);
				// When the first assigned column holds a long, it becomes VItemId; other types
				// leave VItemId unchanged.
				if( row[startWith] is long? ) item.VItemId = (long?) row[startWith];
			} );
		}
		public virtual void Assign(WebEntity item, Basics.SqlRow row, Basics.SqlRowReader reader, int startWith = 0, int endBefore = -1)
		{	Assign((T) item, row, reader, startWith, endBefore);	
		}
		public virtual void Assign(WebEntity entity, WebEntity src, bool _override = false)
		{	Manager.Execute( delegate() {
				// Without _override only keys missing from entity are copied, so existing values
				// win; with it every value of src is added.
				foreach( ValuePair vp in src.ValuePairs.Values )
				{	if(_override || !entity.Contains(vp.Key) )
					{	entity.Add(vp);
					}
				}
			} );
		}
		
		public virtual T CreateEntity(WebEntity parent)
		{	// create entity
			// Automatic parent relations run before the overridable OnCreateEntity, so an override
			// sees them already applied.
			T entity = CreateEntity();

			// apply parent relations
			OnCreateEntityAuto(entity, parent);

			// overrideable initialisation
			OnCreateEntity(entity, parent);

			return entity;
		}
		
		public virtual WebEntity CreateWebEntity()
		{
			return CreateEntity();
		}
		public virtual void OnCreateEntity(T item, WebEntity parent)
		{
		}
		/// <summary>
		/// Override to manipulate entity after creation
		/// </summary>
		public virtual void OnCreateEntityAuto(T item, WebEntity parent)
		{
		}
		public virtual T SaveEntity(T item)
		{
			return SaveEntity(null, item);	
		}
		public virtual T SaveEntity(Basics.DbConnector parentConn, T item)
		{
			int numModified = 0;
			// Throws for state Unknown, Deleted or Disposed; New, changed and UpToDate entities go
			// on.
			if( !(item.EntityState != EntityState.Unknown && item.EntityState != EntityState.Deleted) || item.EntityState == EntityState.Disposed )
			{
				throw new Exception( String.Format( "Falscher Aufruf: Entity hat ungültigen Status und kann nicht gespeichert werden\r\nEntity: {0}, EntityState: {1}", item.GetType().Name, item.EntityState.ToString() ) );
			}
			
			// The pre-save hook may mark the entity invalid; it is then returned unsaved with
			// state Unknown, and no SQL runs.
			OnPreSaveEntity(parentConn, item);
			
			if( item.ResultInfo != null && item.ResultInfo.IsValid == false )
			{	item.SetEntityState(EntityState.Unknown);
				return item;
			}
			string sql = "";
			// Filled after the write with the key values, then used to reload the entity.
			Object[] prms = null;
			try
			{	Manager.Execute( delegate() 
				{	if( Fields == null ) 
					{	Fields = new string[DbmsTable.PrimaryKey.Columns.Count];
						for( int i = 0; i < DbmsTable.PrimaryKey.Columns.Count; i++ )
						{	Fields[i] = DbmsTable.PrimaryKey.Columns[i].Name;
						}
					}
					// OwnTransaction: the insert or update, the EntitySaved handlers and the
					// commit below share one connector.
					using( Basics.DbConnector conn = new Basics.DbConnector( parentConn, Basics.TransactionLevel.OwnTransaction, Database ) )
					{
						bool isNew = false;
						WebEntity originItem = null;
						// With change logging on, the stored row is read before the write so
						// handlers get the old values; any failure is swallowed and OriginItem
						// stays null.
						if (IsChangeLogEnabled && item.EntityState != EntityState.New )
						{	try {
								Object[] keys = new Object[DbmsTable.PrimaryKey.Columns.Count];
								for( int i = 0; i < Fields.Length; i++ ) keys[i] = item[Fields[i]];
								originItem = GetEntityOnly(conn, keys);
							} catch {
							}
						}
						// An UpToDate item skips the write but still runs OnSaveEntity,
						// EntitySaved and the commit.
						if (item.EntityState != EntityState.UpToDate)
						{	
							// Save
							isNew = IsNew(conn, item);						
							Basics.SqlCursor cmd;
							// New entities get a ResultInfo through InitNewEntity before the
							// INSERT text is built.
							if ( isNew )	{	InitNewEntity(conn, item);
												cmd = GetCreateCommand(conn, null, item); 
											}
							else			{	cmd = GetUpdateCommand(conn, item); 
											}

							// Kept outside the delegate so the catch block can include the
							// statement in its message.
							sql = cmd.CommandText;
							using( cmd )
							{
								// With an identity column, an insert returns the new key through
								// ExecuteScalar and counts as 1; an update counts the rows it changed.
								if( IdentityField != null && !FactoryDbms.BulkMode )
								{	object value = isNew ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
									// The new key is found per vendor: MsSql from ExecuteScalar
									// (SCOPE_IDENTITY in the text), Sqlite from a separate
									// last_insert_rowid() query, Oracle from the RETURNING
									// parameter added in GetCreateCommand.
									if( isNew )
									{	if( conn.Vendor == Basics.DatabaseVendor.Sqlite )
										{	using( System.Data.Common.DbCommand x = conn.CreateCommand("SELECT last_insert_rowid()") )
											{	value = x.ExecuteScalar();
											}
										}
										if( conn.Vendor == Basics.DatabaseVendor.Oracle && IdentityField != null )
										{	value = cmd.Command.Parameters[IdentityField.Name].Value;
										}
										// The key is written back both as the identity column
										// value and as VItemId, e.g. 42 read as a decimal becomes
										// int 42 for an Int column.
										switch( IdentityField.ColumnTypeExtended )
										{	
											case Dbms.ColumnType.Int: 	item[IdentityField.Name] = Convert.ToInt32(value); 
																		item.VItemId = Convert.ToInt32(value);
																		break;
											case Dbms.ColumnType.BigInt:item[IdentityField.Name] = Convert.ToInt64(value);
																		item.VItemId = Convert.ToInt64(value);
																		break;
											default: 					throw new Exception("Unsupported identity type: " + IdentityField.ColumnType.ToString() );
										}
									}
									// For an update, value is the boxed int row count from
									// ExecuteNonQuery.
									numModified += isNew ? 1 : (int) value;
								}
								else
								{	numModified = cmd.ExecuteNonQuery();
								}
							}
							// Zero rows written, e.g. an update whose keys match nothing, is
							// turned into an exception that the catch below wraps.
							if( numModified == 0 )
							{	throw new Exception( String.Format( "Tabelleneintrag zu Tabelle {0} konnte nicht gespeichert werden", SqlTableName ) );
							}
						} 

						// Apply changes to item
						if( item.ResultInfo == null || !item.ResultInfo.EntityOnly ) {
							// Member saves in OnSaveEntity are skipped for EntityOnly entities,
							// matching how they were loaded.
							OnSaveEntity(conn, item);
						}

						// Entity changes are applied to log database - if any requires
						if( EntitySaved != null ) {
							WebEntityListEventArgs args = new WebEntityListEventArgs() {
								Item = item,
								OriginItem = originItem,
								Connector = conn,
								IsChangeLogEnabled = IsChangeLogEnabled,
								Factory = this
							};
							EntitySaved(this, args);
						}

						// insert/update successful -> <- commit
						if( conn.IsTransOwner ) { 
							// When a parent connector owns the transaction, committing is left to
							// it.
							conn.Commit(); 
						}
						item.SetEntityState(EntityState.UpToDate);

						// create array of identifiers for reload
						Array.Resize( ref prms, Fields.Length );
						// Built after the write, so for a new row the just-assigned identity value
						// is part of the reload key.
						for( int i = 0; i < Fields.Length; i++ ) 
						{	prms[i] = item[Fields[i]];
						}
					}
				});
			} 
			catch (Exception ex)
			{	// error
				// Every failure is rethrown wrapped with the entity type, table name and the SQL
				// last built, keeping the original as inner exception.
				string msg = String.Format("Error: SaveEntity: Objekt {0} - Table {1}:\r\n{2}\r\n{3}\r\n", item.GetType().Name, SqlTableName, ex.ToString(), sql);
				throw new Exception( msg, ex);
			}

			// Entity.Load
			RemoveCache(item);
			T entity = item;
			// Reload from the database happens only when the web service setting is active;
			// otherwise the saved item itself is returned.
			if( !Basics.WebServiceConfig.IsWebServiceActive ) {
				entity = item;
			} 
			else if( item.ResultInfo != null && item.ResultInfo.EntityOnly ) {
				LoadEntity(parentConn, item, prms);
			}
			else {
				LoadEntity(parentConn, item, prms);
			}
			return entity;
		}
		public virtual T ApplyEntity(Basics.DbConnector parentConn, T item)
		{
			// Up-to-date items are returned untouched, so no SQL, hooks or events run for them.
			if( !item.UpToDate ) return SaveEntity(parentConn, item);
			else
			{	return item;
			}
		}
		public virtual WebEntity SaveEntity(Basics.DbConnector conn, WebEntity item)
		{
			return SaveEntity(conn, (T) item);
		}
		public virtual int SaveEntities(Basics.DbConnector conn, TList items)
		{
			int numModified = 0;
			
			// Items already UpToDate are skipped and not counted.
			foreach( T item in items.Items )
			{
				if( item.EntityState == EntityState.UpToDate )
				{
				} 
				else
				{	
					T validatedItem = SaveEntity(conn, item);
					// Counts a save only when the returned entity is still valid; one vetoed by
					// OnPreSaveEntity is not counted.
					if( validatedItem.ResultInfo.IsValid ) numModified++;
				}
			}
			// Removals run after all saves on the same connector.
			foreach( T item in items.DeletedItems )
			{
				bool removed = RemoveEntity(conn, item);
				if( removed ) numModified++;
			}
			// The deleted list is cleared even for entries whose removal returned false.
			items.DeletedItems.Clear();

			if( AfterSaveEntities != null )
			{	AfterSaveEntities(this, new WebEntityListEventArgs() { List = items, Connector = conn, IsChangeLogEnabled = IsChangeLogEnabled, Factory = this});
			}
			return numModified;
		}
		public virtual int SaveEntities(TList items)
		{
			// The connector has no parent, so all saves and removals share its one transaction,
			// committed once at the end.
			using( Basics.DbConnector conn = new Basics.DbConnector(null, Basics.TransactionLevel.OwnTransaction, Database) )
			{
				int numModified = SaveEntities(conn, items);
                conn.Commit();
				return numModified;
			}
		}
		int IWebEntityFactory.SaveEntities(Basics.DbConnector conn, IWebEntityList items)
		{	return SaveEntities(conn, (TList) items);
		}

		public virtual bool RemoveEntity(T item)
		{	return RemoveEntity(null, item);
		}
		public virtual bool RemoveEntity(Basics.DbConnector parentConn, T item)
		{	int rows = 0;
			// An entity with no database row yet cannot be deleted; the check throws before any
			// connection is opened.
			if ( item.EntityState == EntityState.New )
			{	
				throw new Exception("RemoveEntity: wrong call. \r\nObjects of status 'New' can not be removed from the database.");
			}
			
			using( Basics.DbConnector conn = new Basics.DbConnector(parentConn, Basics.TransactionLevel.OwnTransaction, Database) )
			{	// OnRemove veto
				// OnRemoveEntity can veto; then no DELETE runs, rows stays 0 and the cache entry
				// is kept.
				bool removeOk = OnRemoveEntity(conn, item);
				if( removeOk )
				{	// Init SqlCommand Parameters
					Basics.SqlCursor cmd = GetDeleteCommand(conn, item); 
					using( cmd ) 
					{
						rows = cmd.ExecuteNonQuery();
					}
					// Cache
					RemoveCache(item);
				}
				// The state changes to Deleted only when a row was actually removed.
				if( rows > 0 ) {
					item.SetEntityState(EntityState.Deleted);
				}

				// Entity changes are applied to log database - if any requires
				if( EntityRemoved != null ) {
					// EntityRemoved is raised even when nothing was deleted, so handlers should
					// inspect the item's state.
					WebEntityListEventArgs args = new WebEntityListEventArgs() {
						Item = item,
						Connector = conn,
						IsChangeLogEnabled = IsChangeLogEnabled,
						Factory = this
					};
					EntityRemoved(this, args);
				}

				// Post-removal hook and manager reset happen only after an actual deletion.
				if( rows > 0 ){
					OnRemovedEntity(conn, item);
					Manager.Reset(item);
				}

				// Nothing deleted means no commit; the owned transaction ends uncommitted when the
				// connector is disposed.
				if( rows > 0 && conn.IsTransOwner ) { 
					conn.Commit();
				}
			}
            return rows > 0;
        }
        public virtual bool RemoveEntity(Basics.DbConnector parentConn, WebEntity item)
        {
            return RemoveEntity(parentConn, (T) item);
        }
        public virtual void OnGetEntity(Basics.DbConnector conn, T item) { }
        public TList GetEntities()
		{
			return GetEntities(null, (Basics.SqlWhereClause) null);
		}
		public TList GetEntities(Basics.DbConnector parentConn)
		{
			return GetEntities(parentConn, (Basics.SqlWhereClause) null);
		}
		public TList GetEntities(Basics.SqlWhereClause where)
		{	return GetEntities(null, where);
		}
		public virtual TList GetEntities(Basics.DbConnector parentConn, Basics.SqlWhereClause where)
		{	TList list = default(TList);
			// Three sources for the SQL: a clause that is itself a full SELECT, the factory's
			// Query with the clause appended, or the clause rendered against this table.
			Manager.Execute( delegate() 
			{
				list = new TList();
				// Select Statement
				using( Basics.DbConnector conn = new Basics.DbConnector( parentConn, Basics.TransactionLevel.None, Database ) )
				{	if( where == null ) where = new Basics.SqlWhereClause();
					// A null where or clause becomes an empty one, so a bare call selects every
					// row of the table; the caller's SqlWhereClause object is changed in place.
					if( where.Clause == null ) where.Clause = "";
					string sql = ""; 
					string sqlCond = where.Clause;
					if( Basics.Zeichen.StartsWith( sqlCond, "SELECT", Basics.StartsWithMode.IgnoreCase ) )
					{	// complete SQL query
						sql = where.Clause;
					}
					else if( !String.IsNullOrEmpty(this.Query) ) {
						int thisPos = this.Query.LastIndexOf("WHERE ", StringComparison.OrdinalIgnoreCase);
						// Query "SELECT * FROM v WHERE a = 1" with clause "WHERE b = @b" gives
						// "... WHERE a = 1 AND b = @b" once the clause's WHERE is replaced with
						// AND.
						int sqlCondPos = where.Clause.LastIndexOf("WHERE ", StringComparison.OrdinalIgnoreCase);
						if( thisPos != -1 && sqlCondPos != -1 ) {
							sql = this.Query + " " + Basics.Zeichen.Replace(where.Clause, "WHERE ", "AND ");
						} else {
							sql = this.Query + " " + where.Clause;
						}
					}
					else 
					{	// render query with given database relation
						sql = where.GetSqlQuery(conn, GetSqlTableNameQualified(conn));
					}
					
					// Nur n sätze holen
					if( where.MaxResult > 0 )
					{	switch( conn.Vendor  )
						{	case Basics.DatabaseVendor.Oracle: 
								break;
							case Basics.DatabaseVendor.Sqlite: 
								sql += " LIMIT " + where.MaxResult.ToString(); break;
							default:	
								int idx = Basics.Zeichen.IndexOf(sql, "SELECT");
								if( idx > -1 )
								{	sql = sql.Substring(0, idx + 6) + " TOP " + where.MaxResult.ToString() + sql.Substring(idx + 6);
								}
								break;
						}
					}
					// third party db
					if( conn.Vendor != Basics.DatabaseVendor.MsSql) {
						where.Clause = sql;
						// For vendors other than MsSql the engine rewrites the text through
						// where.Clause, which is why the SQL is stored there and read back.
						conn.Engine.RenderSql(where);
						sql = where.Clause;
					}
					// n sätze begrenzer lt. SQL-Standard
					if( where.MaxResult > 0 && conn.Vendor == Basics.DatabaseVendor.Oracle )
					{	sql = "SELECT * FROM (" + sql + ") WHERE ROWNUM <= " + where.MaxResult.ToString();
					}
					
					// execute statement
					SqlLog("GetEntities", sql);
					using( Basics.SqlCursor cmd = conn.CreateCursor(sql) )
					{	// parameters
						if( where.Parameters != null )
						{	foreach( Basics.SqlParameter prm in where.Parameters)
							{	cmd.AddWithValue(prm.Name, prm.Value);
							}
						}
						
						Basics.SqlRowReader reader = null;  
						try {
							// Execution errors are rethrown with the SQL text prepended.
							reader = new Basics.SqlRowReader( cmd.ExecuteReader(), true );
						}
						catch( Exception ex )
						{
							throw new Exception("Error by executing: \r\n" + sql + "\r\n" + ex.ToString(), ex);
						}

						foreach( Basics.SqlRow row in reader )
						{	// create new typed entity	
							// CreateEntity(conn, row, reader) lets a subclass choose the entity
							// type per row before the columns are copied.
							T entity = CreateEntity(conn, row, reader);
							Assign(entity, row, reader, 0, -1); 

							bool isEntityValid = OnGetEntities(entity);
							// Rejected rows are reset with the manager and are neither cached nor
							// listed.
							if( !isEntityValid ) {
								Manager.Reset(entity);
							} else {
								// load additional members
								if( where.Cascading == null || (bool) where.Cascading == true ) {
									OnGetEntity(conn, entity);
								} else {
									entity.ResultInfo.EntityOnly = true;
								}
								entity.SetEntityState(EntityState.UpToDate);
								AddCache(entity);

								// add to output list
								list.Add(entity);
							}
						}
					}
					SqlLog("GetEntities - Items ", list.Count.ToString());
				}
			});
			return list;
		}
		public TList GetEntities(params object[] pairs)
		{	return GetEntities((Basics.DbConnector) null, pairs);
		}
		public TList GetEntities(Basics.DbConnector parentConn, params object[] pairs)
		{	Basics.SqlWhereClause where = new Basics.SqlWhereClause("");
			// pairs alternates column and value and must have even length; ("Name", "Bob",
			// "ParentId", null) gives "WHERE Name = @Name AND ParentId IS NULL " with @Name bound
			// to "Bob".
			for( int i = 0; i < pairs.Length; i += 2 )
			{	if( where.Clause != "" ) where.Clause += " AND "; else where.Clause = "WHERE ";
				if( pairs[i + 1] == null )
				{	where.Clause = where.Clause + pairs[i] + " IS NULL ";
				}
				else
				{	string paramName = ToParamName((string) pairs[i]);
					where.Clause = where.Clause + pairs[i] + " = " + paramName;
					where.Add(paramName, pairs[i + 1]);
				}
			}
			return GetEntities(parentConn, where);
		}
		protected string GetStatementParamName(Basics.DbConnector conn, string tName, string cName = "")
		{
			// Name as it appears in the SQL text, built from the connector's placeholder prefix.
			return GetPrefixedParamName( conn, conn.PlaceHolder, tName, cName );
		}
		protected string GetValueParamName(Basics.DbConnector conn, string tName, string cName = "")
		{
			// Name used when binding the value, built from the connector's parameter name prefix.
			return GetPrefixedParamName( conn, conn.ParamNamePrefix, tName, cName );
		}
		protected string GetPrefixedParamName(Basics.DbConnector conn, string prefix, string tName, string cName = "")
		{	string s = prefix + tName;
			// Prefix "@", tName "Order Id", cName "x" gives "@Order Id_x", and then "@Order_Id_x"
			// once blanks, dashes and brackets become underscores.
			if( cName != "" ) s += "_" + cName;
			if( s.IndexOfAny(blankChars) > 0 )
			{	foreach( char c in blankChars ) s = s.Replace(c, '_');
			}
			// annoying 30 char rule by oracle db (still actually in use by serveral db versions)
			if( conn.Vendor == Basics.DatabaseVendor.Oracle )
			{	int i= 1;
				// Each pass rebuilds the name from the original parts minus their first i
				// characters: a 35-character table name with prefix ":" shrinks until i = 7,
				// leaving ":" plus 29 characters.
				for(; s.Length > 29; i++ ) {
					s = prefix + 
						(tName.Length > i ? tName.Substring(i) : tName.Substring(tName.Length - 1)) + (cName == "" ? "" : "_" + 
						(cName.Length > i ? cName.Substring(i) : cName.Substring(cName.Length - 1)));
				}
				// Underscores right after a one-character prefix are dropped one by one, so a
				// shortened name does not start with '_'.
				for(; s[1] == '_'; s = prefix + s.Substring(2) ) {
				}
			}
			return s;
		}
		private string ToParamName(string name)
		{	string result = ( name[0] != '@' ? "@" : "") + name;
			// "Order.Date" becomes "@Order_Date"; an existing leading '@' is kept, not doubled.
			foreach( char c in blankOrDotChars)
			{	if( result.Contains(c) ) result = result.Replace(c, '_');
			}
			return result;
		}
 		public virtual bool OnGetEntities(T item)
        {
            return true;
		}
		WebEntity[] IWebEntityFactory.GetEntities(Basics.SqlWhereClause where)
		{
			WebEntity[] items = GetEntities(where).Items.ToArray();
			return items;
		}
		IWebEntityList IWebEntityFactory.GetWebEntityList(Basics.SqlWhereClause where)
		{
			return GetEntities(where);
		}
		public virtual T CreateEntity(Basics.DbConnector conn, Basics.SqlRow row, Basics.SqlRowReader reader)
		{
			return CreateEntity();
		}
		public virtual void OnPreSaveEntity(Basics.DbConnector conn, T item)
		{
		}
		public virtual void OnSaveEntity(Basics.DbConnector conn, T item)
		{	
		}
		public virtual bool OnRemoveEntity(Basics.DbConnector conn, T item)
		{
			return true;
		}
		public virtual void OnRemovedEntity(Basics.DbConnector conn, T item)
		{
		}
		public virtual bool IsNew(Basics.DbConnector conn, T item)
		{	return item.EntityState == EntityState.New;
		}
		public virtual void InitNewEntity(Basics.DbConnector conn, T item)
		{	if( item.EntityState == EntityState.New && item.ResultInfo == null ) {
				// Only new entities lacking a ResultInfo get one; others are left as they are.
				item.ResultInfo = new ResultInfo();
			}
		}
		public virtual bool DesignEntityField(EntityField field, WebEntity entity, string reason = null)
		{	bool show = true;

			// A matching property copies its display name and group; in "find" mode a field
			// without a property is hidden.
			EntityField property = Properties.FindProperty(field.Name);
			if( property != null )
			{	field.FieldName = property.FieldName;
				field.FieldGroup = property.FieldGroup;
			} else if( reason == "find" ) {
				show = false;
			}

			// "CustomerId" of type Int32 or Int64, or "InternKey", counts as an id; "CustomerId"
			// as a string does not.
			bool isId = (Basics.Zeichen.EndsWith(field.Name, "Id") && (field.TypeCode == TypeCode.Int32 || field.TypeCode == TypeCode.Int64)) || Basics.Zeichen.Eq(field.Name, "InternKey");
			// Ids and creation or modification dates are read-only in every mode.
			field.ReadOnly = isId || Basics.Zeichen.Eq(field.Name, "CreateDate") || Basics.Zeichen.Eq(field.Name, "CreationDate") || Basics.Zeichen.Eq(field.Name, "ModifyDate") || Basics.Zeichen.Eq(field.Name, "ModificationDate");
			// Ids are hidden outside "find", where they stay searchable.
			if( isId && reason != "find" ) show= false;
			
			return show;
		}
		public virtual EntityFieldList GetUserEntityMembers(WebEntity entity, string reason)
		{	EntityFieldList fields = new EntityFieldList();
			return fields;
		}
		public virtual IMenu GetMenuList(string entityName, T entity, string reason)
		{	IMenu menu = Manager.CreateMenuEntry(entity, reason);

			OnGetMenuList(menu, entityName, entity, reason);
			// An empty menu outside "edit" gets a single placeholder entry with no command and a
			// red item image.
			if( menu.Items.Count() == 0 && reason != "edit" ) {
				IMenu p = Manager.CreateMenuEntry(entity, reason);
				p.Name = "No Action for " + entityName;
				p.Title = Manager.Translate("No Action") + " - " + Manager.Translate(entityName);
				p.Command = null; p.ImageName = "item_red";
				p.MenuEntityName = entityName;
				menu.Add(p);
			}
			// Items whose MenuEntityName is still null, at any depth, receive entityName; names
			// set by OnGetMenuList stay as they are.
			ApplyEntityNameToMenu(menu, entityName);
			return menu;
		}
		private void ApplyEntityNameToMenu(IMenu menu, string entityName)
		{	if( menu.MenuEntityName == null ) menu.MenuEntityName = entityName;
			foreach( IMenu item in menu.Items ) ApplyEntityNameToMenu(item, entityName);
		}
		public virtual void OnGetMenuList(IMenu menu, string entityName, T item, string reason)
		{	// override
		}
		public virtual ValidationResult Validate(T item, string reason)
		{	ValidationResult validationResult = new ValidationResult();
			// Each validation starts from a fresh ResultInfo, so errors from an earlier run are
			// not carried over.
			item.ResultInfo = new ResultInfo();
			// "edit" is appended when Basics.Zeichen.IsEntry does not find it, e.g. null becomes
			// "validate,edit" and "find" becomes "find,edit".
			if( !Basics.Zeichen.IsEntry("edit", reason) ) reason = (reason ?? "validate") + ",edit";
			validationResult.Reason = reason;
			// A false OnValidate returns at once, with Fields and ResultInfo left unset on the
			// result.
			if( !OnValidate(validationResult, item) ) return validationResult;
			EntityFieldProvider fieldProvider = new EntityFieldProvider(Manager);
			// VData is set to "validate" before the field provider reads the entity's members.
			item.VData = "validate";
			validationResult.Fields = fieldProvider.GetEntityMembers(item.EntityName, item, reason);
			validationResult.ResultInfo = item.ResultInfo;
			
			OnValidated(validationResult, item);
			return validationResult;
		}
		public ValidationResult Validate(WebEntity item, string reason)
		{	return Validate((T) item, reason);
		}
		public virtual bool OnValidate(ValidationResult result, T item) 
		{	return true;
		}
		public virtual void OnValidated(ValidationResult result, T item) 
		{	
		}
		public virtual VisualItemList GetSubEntities(WebEntity entity, string reason)
		{
			return (VisualItemList) entity.VItems;
		}
		internal virtual Basics.SqlCursor GetUpdateCommand(Basics.DbConnector conn, T item)
		{	if( Fields == null || Fields.Length == 0 )
			{	throw new Exception("Ungültiger Aufruf zu GetUpdateCommand. Primärschlüssel müssen mit übergeben werden");
			}
			string sqlHeader = "UPDATE " + GetSqlTableNameQualified(conn) + " SET \r\n";
			string sqlColumns = "";
			string sqlWhere = "";
			// primary keys must go last
			ValuePairList primaryKeyParams = new ValuePairList();
			// Key columns go to the WHERE part and other columns to SET; unknown and timestamp
			// columns are skipped.
			ValuePairList paramValues = new ValuePairList();
			foreach( ValuePair vp in item.Values)
			{	Dbms.Column column = DbmsTable.GetColumn(vp.Key);
				if( column == null )
				{	continue;	// no such field in table
				}
                if (Basics.Zeichen.Eq(column.DATA_TYPE, "timestamp") )
				{	continue;	// skip timestamps
				}
				// primary key?
				bool isPrimaryKey = false;
				foreach( string fieldName in Fields)
				{	if( Basics.Zeichen.Eq(vp.Key, fieldName) ) 
					{	isPrimaryKey = true; 
						break;
					}
				}

				string columnParamSql = conn.NameCastLeft + vp.Key + conn.NameCastRight + " = " + GetStatementParamName(conn, vp.Key);
				// A non-key identity column is never placed in SET.
				if( isPrimaryKey ) 
				{	if( sqlWhere.Length > 0 ) sqlWhere += "\r\n   AND ";
					sqlWhere += columnParamSql;
				}
				else if( !column.IS_IDENTITY )
				{	if( sqlColumns.Length > 0 ) sqlColumns += "\r\n      ,";
					sqlColumns += columnParamSql;
				}
				else 		
				{					
				}

				if( isPrimaryKey ) primaryKeyParams.Add(vp); 
				else paramValues.Add(vp);
			}
			// Key values are added after the others, just as the WHERE placeholders follow the SET
			// placeholders.
			IEnumerable<ValuePair> parameters = paramValues.Concat(primaryKeyParams);
			Basics.SqlCursor cmd = conn.CreateCursor(sqlHeader + sqlColumns + " WHERE " + sqlWhere);
			foreach( ValuePair vp in parameters )
			{	Dbms.Column column = DbmsTable.GetColumn(vp.Key);
				AddParameter(conn, cmd, vp, column);
			}
			return cmd;
		}
		private void AddParameter(Basics.DbConnector conn, Basics.SqlCursor cmd, ValuePair pair, Dbms.Column col) 
		{
			object value = pair.Value;
			// Null values and empty pairs are bound as DBNull.
			if (value == null || pair.IsEmpty) value = DBNull.Value;

			// Strings longer than a VarChar column's maximum are cut, e.g. 14 characters into a
			// 10-character column keep the first 10.
			if (col.ColumnType == Dbms.ColumnType.VarChar && value is string && col.CHARACTER_MAXIMUM_LENGTH > 0 && ((string)value).Length > col.CHARACTER_MAXIMUM_LENGTH) {
				value = ((string)value).Substring(0, col.CHARACTER_MAXIMUM_LENGTH);
			}
			// Param Add
			if (col.ColumnType == Dbms.ColumnType.Binary)
				cmd.Add(GetValueParamName(conn, pair.Key), DbType.Binary).Value = value;
			else
				cmd.AddWithValue(GetValueParamName(conn, pair.Key), value);
		}
			
		internal virtual Basics.SqlCursor GetCreateCommand(Basics.DbConnector conn, string[] ignoredColumns, T item)
		{	string sqlHeader = "INSERT INTO " + GetSqlTableNameQualified(conn) + " \r\n";
			string sqlColumns = "";
			string sqlValues = "";
			ValuePairList paramValues = new ValuePairList();
			// Columns missing from the table, timestamps and ignoredColumns are left out of the
			// INSERT.
			foreach( ValuePair vp in item.Values)
			{	Dbms.Column column = DbmsTable.GetColumn(vp.Key);
				if( column == null )
				{	continue;	// no such field in table
				}
				// Outside bulk mode the identity column is never inserted; it is remembered in
				// IdentityField so SaveEntity can read back the new key.
				if( column.IS_IDENTITY && !FactoryDbms.BulkMode )
				{	IdentityField = column;
					continue;	// identity specification
				}
                if (Basics.Zeichen.Eq(column.DATA_TYPE, "timestamp") )
				{	continue;	// skip timestamps
				}

				bool isIgnored = false;
				if( ignoredColumns != null )
				{	foreach( string fieldName in ignoredColumns)
					{	if( Basics.Zeichen.Eq(vp.Key, fieldName) ) 
						{	isIgnored = true; 
							break;
						}
					}
				}
				if( isIgnored ) continue;

				if( sqlColumns.Length > 0 ) sqlColumns += "\r\n    ,"; 
				if( sqlValues.Length > 0 ) sqlValues += "\r\n    ,";
				sqlColumns = sqlColumns + conn.NameCastLeft + vp.Key + conn.NameCastRight;
				sqlValues += GetStatementParamName(conn, vp.Key);
				paramValues.Add(vp);
			}
			// possible identifier
			if( IdentityField == null && !FactoryDbms.BulkMode ) 
			{	foreach( Dbms.Column column in DbmsTable.Columns )
				{	if( column.IS_IDENTITY )
					{	IdentityField = column;
						// If the item carried no identity value, the table metadata is searched so
						// the key can still be returned.
						break;
					}
				}
			}
			
			sqlHeader = sqlHeader + "\r\n  ( " + sqlColumns + " ) \r\n  VALUES \r\n  ( " + sqlValues + " ) ";
			// MsSql appends SELECT SCOPE_IDENTITY() for ExecuteScalar; Oracle writes the key
			// through RETURNING ... INTO a named parameter.
			if( !FactoryDbms.BulkMode && IdentityField != null ) 
			{	if( conn.Vendor == Basics.DatabaseVendor.MsSql ) sqlHeader += "; SELECT SCOPE_IDENTITY()";
				if( conn.Vendor == Basics.DatabaseVendor.Oracle )	sqlHeader = sqlHeader + " RETURNING " + IdentityField.Name + " INTO :" + IdentityField.Name;
			}
			Basics.SqlCursor cmd = conn.CreateCursor(sqlHeader);
			foreach( ValuePair vp in paramValues )
			{	Dbms.Column column = DbmsTable.GetColumn(vp.Key);
				AddParameter(conn, cmd, vp, column);
			}
			// return value
			if( conn.Vendor == Basics.DatabaseVendor.Oracle && IdentityField != null )
			{
				// The receiving Oracle parameter is named after the identity column, which is how
				// SaveEntity reads it back.
				System.Data.Common.DbParameter p = cmd.Command.CreateParameter() ;
				p.ParameterName = IdentityField.Name;
				p.Direction = ParameterDirection.ReturnValue;
				p.DbType = DbType.Decimal;
				cmd.Command.Parameters.Add(p);
			}
			return cmd;
		}
		internal virtual Basics.SqlCursor GetDeleteCommand(Basics.DbConnector conn, T item)
		{	string sqlHeader = "DELETE FROM " + GetSqlTableNameQualified(conn) + " \r\n";
			
			// Without key fields a DELETE would hit the whole table, so the call is refused.
			if( Fields == null || Fields.Length < 1 )
			{	throw new Exception(String.Format("GetDeleteCommand: Tabelle {0}, Falscher Aufruf, keine Bedingung", SqlTableName));
			}
			ValuePairList values = new ValuePairList();
			Dbms.Table dbmsTable = FactoryDbms.GetDbmsTable(TableName, TableSchema, null);

			for( int i = 0; i < Fields.Length; i++ )
			{	if( i > 0 ) sqlHeader = sqlHeader + " AND "; else sqlHeader = sqlHeader + " WHERE ";
				// Fields {"Id", "Lang"} give " WHERE Id = p1 AND Lang = p2"; column names here are
				// not wrapped in the connector's name cast characters.
				sqlHeader = sqlHeader + Fields[i] + " = " + GetStatementParamName(conn, Fields[i]) + " \r\n";
				
				object value = item[Fields[i]];
				values.Add(Fields[i], value);
			}
			Basics.SqlCursor cmd = conn.CreateCursor(sqlHeader);
			foreach (ValuePair vp in values)
			{	cmd.AddWithValue(GetValueParamName(conn, vp.Key) , vp.Value);
			}
			return cmd;
		}
		public virtual T Clone(T item)
		{	return (T) item.Clone();
		}
		public DataTable ToDataTable()
		{	return ToDataTable((T) null);
		}
		public DataTable ToDataTable(T item)
		{
			// Columns typed from the item's values come first; schema columns the item lacks are
			// added afterwards.
			DataTable table = new DataTable(TableName);
			Dbms.Table dbmsTable = FactoryDbms.GetDbmsTable(TableName, TableSchema, null);
			// column of given item
			if( item != null ) {
				foreach (ValuePair vp in item.Values) {
					Type type = vp.Type;
					// A null value with no declared type gives a string column; DataTable takes
					// the type under a Nullable<T>.
					if (type == null) type = vp.Value != null ? vp.Value.GetType() : typeof(string);
					// A null value with no declared type gives a string column; an int? column
					// becomes int.
					type = Nullable.GetUnderlyingType(type) ?? type;
					if (!table.Columns.Contains(vp.Key)) {
						table.Columns.Add(vp.Key, type);
					}
				}
			}
			// add schema table (just in case of weird item analysis)
			foreach( Dbms.Column column in dbmsTable.Columns)
			{ 	if (!table.Columns.Contains(column.Name)) {
					// Schema columns added by name alone get the DataTable default type, string.
					table.Columns.Add(column.Name);
				}
			}

			return table;
		}
		public DataTable ToDataTable(TList list)
		{	DataTable table = new DataTable(TableName);
			Dbms.Table dbmsTable = FactoryDbms.GetDbmsTable(TableName, TableSchema, null);
			// Here the schema columns come first and so keep the default string type even when
			// item values are typed; only keys outside the schema get typed columns.
			foreach( Dbms.Column column in dbmsTable.Columns)
			{ 	if (!table.Columns.Contains(column.Name)) {
					table.Columns.Add(column.Name);
				}
			}
			foreach (T item in list) 
			{	DataRow row = table.NewRow();
				foreach (ValuePair vp in item.Values) {
					Type type = vp.Type;
					// A null value with no declared type gives a string column; DataTable takes
					// the type under a Nullable<T>.
					if (type == null) type = vp.Value != null ? vp.Value.GetType() : typeof(string);
					type = Nullable.GetUnderlyingType(type) ?? type;
					if (!table.Columns.Contains(vp.Key)) {
						table.Columns.Add(vp.Key, type);
					}
					// Nulls are stored as DBNull, which DataRow requires.
					row[vp.Key] = vp.Value ?? DBNull.Value;
				}
				table.Rows.Add(row);
			}
			return table;
		}
		public DataRow ToDataRow(DataTable table, T item)
		{
			// Rows.Add() appends the row at once; columns the table lacks are created untyped as
			// the item's keys are met.
			DataRow row = table.Rows.Add();
			foreach (ValuePair vp in item.Values) {
				if( !table.Columns.Contains(vp.Key) )
				{	table.Columns.Add(vp.Key);
				}
				row[vp.Key] = vp.Value ?? DBNull.Value;
			}
			return row;
		}
		// Properties System
		public EntityFieldSortedList Properties
		{	get { return _Properties; }
			set { _Properties = value; }
		}

		public void CheckParentHierarchy(WebEntity item, WebEntity parentItem, string parentProperty, string itemIdName)
		{
			// Deadend
			if( parentItem == null || item == null ) return;
			
			// Walks upward from item through parentProperty, collecting each level's id from
			// itemIdName; a repeated id means a cycle.
			SortedList<object, WebEntity> idList = new SortedList<object, WebEntity>();
			
			WebEntity idChangeItem = item;
			int hierarchyLevel = 0;
			while( idChangeItem != null ) {
				
				// Checked before each step, so item plus five ancestors pass and a seventh level
				// fails.
				Basics.Ensure.IsFalse( hierarchyLevel > 5, Manager.Translate("Parent Hierarchy can not exceeded 5 levels") );

				// circular dependencies notices
				object idNum = Basics.TypeUtil.GetValue(idChangeItem, itemIdName);
				// Levels without an id are not recorded and cannot trigger the cycle check.
				if( idNum == null ) {
					// no object referenced, so no hierarchy
				} else {
					// compare reference
					Basics.Ensure.IsFalse( idList.ContainsKey( idNum ), String.Format(Manager.Translate("'{0}' can not be set as parent"), parentItem.VTitle) );
					idList.Add( idNum, null );
				}

				// next parent
				idChangeItem = (WebEntity) Basics.TypeUtil.GetValue(idChangeItem, parentProperty);
				hierarchyLevel++;
			}
		}
		public virtual string[] PrimaryKeys
		{	get{ return this.Fields.ToArray(); }
		}
		public string GetEntityUrl(T item)
		{	return item.GetEntityUrl();
		}
		public string GetEntityLink(T item)
		{	return item.GetEntityLink();
		}
		private void ResetCache()
		{
			Cache.Clear();

		}
		public void AddCache(T item)
		{
			// Only single-column long keys are cached; composite or int keys never enter the
			// cache.
			if( !Manager.EntityCacheEnabled ) return;
			if( Fields.Length == 1 && item[ Fields[0] ] is long ) {
				long id = (long) item[ Fields[0] ];
				// Remove first because SortedList.Add throws on an existing key, so a reload
				// replaces the older copy.
				Cache.Remove(id);
				Cache.Add( id, item );
			}
		}
		private SortedList<long, T> Cache = new SortedList<long, T>();

		private T GetCachedItem(Object[] args)
		{
			if( !Manager.EntityCacheEnabled ) return null;
			// A cached entity that is no longer UpToDate is evicted and reported as a miss,
			// forcing a reload from the database.
			if( args.Length == 1 && args[0] is long && Cache.ContainsKey((long) args[0]) ) {
				T item = Cache[ (long) args[0] ];
				if( item.EntityState != EntityState.UpToDate ) {
					Cache.Remove( (long) args[0] );
					return null;
				}
				return item;
			}
			return null;
		}
		private void RemoveCache(T item)
		{
			if( !Manager.EntityCacheEnabled ) return;
			// Same key rule as AddCache, so entities with other key types need no removal.
			if( Fields.Length == 1 && item[ Fields[0] ] is long ) {
				Cache.Remove( (long) item[ Fields[0] ] );
			}
		}
		public void LooseManager()
		{	Manager = null;
		}
		public override void Dispose()
		{	
			// The cache is cleared and Manager released after the base disposal; later calls that
			// use Manager will fail.
			base.Dispose();
			ResetCache();
			Manager = null;
		}
	}
}
