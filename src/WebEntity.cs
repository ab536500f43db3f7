using System;
using System.Collections.Generic;
using System.Linq;
using Zalvalin.Basics;

using System.Runtime.Serialization;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Data;
#if !STANDALONE
using System.Web.Script.Serialization;
#endif
namespace Zalvalin.Frame
{
  /// <summary>
  /// Ist das Grundelement zur Datenspeicherung
  /// Besteht aus einer variablen Menge an ValuePairs, die beliebige Feldinformationen enthalten können.
  /// </summary>
  [Serializable]
  [DataContract]
  public class WebEntity : IVisualItem, IDisposable
  {
    #region Events
    /// <summary>
    /// PropertyChanging-Event, welches von WebEntity gefeuert wird und zur Übergabe der alten
    /// und neuen Feldwerte an WebEntityManager weitergeleitet wird.
    /// </summary>
    public event PropertyChangingEventHandler PropertyChanging;

    /// <summary>
    /// PropertyChanged-Event, welches von WebEntity gefeuert wird und zur Übergabe der alten
    /// und neuen Feldwerte an WebEntityManager weitergeleitet wird.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    public event EntityManagerEventHandler AquireEntityManager;

    public delegate void EntityManagerEventHandler(WebEntity sender, EntityManagerEventArgs e);
    #endregion Events

    protected string _VData;

    protected ValuePairSortedList _valuePairs = null;
    [XmlIgnore, ScriptIgnore, IgnoreDataMember] internal WebEntityList<WebEntity> SubItems = new WebEntityList<WebEntity>();

    /// <summary>
    /// Ergebnis von DB-Zugriffen im WebService-Dispatching (nicht im Client genutzt) <seealso cref="ResultInfo"/>
    /// </summary>
    [DataMember, XmlIgnore, ScriptIgnore]
    public ResultInfo ResultInfo = new ResultInfo();

    /// <summary>
    /// Konstruktor
    /// Nach der Erzeugung initialisiert.
    /// </summary>
    public WebEntity()
    {
      OnCreateEntity();
    }

    /// <summary>
    /// kann überladen werden, um die direkt nach der Erzeugung zu ausgeführt werden soll.
    /// </summary>
    public virtual void OnCreateEntity() { }

    /// <summary>
    /// Die eigentlichen Daten der Entität, über ValuePair-Liste.
    /// </summary>
    [XmlIgnore, ScriptIgnore, IgnoreDataMember]
    public ValuePair[] Values
    {
      get { return ValuePairs.ToArray(); }
      set { CreateValuePairs(value); }
    }

    public virtual bool IsRegisteredField(string fieldName) { return false; }

    /// <summary>
    /// Used for WebService- and JSON-Transport.
    /// </summary>
    [XmlIgnore, ScriptIgnore]
    [DataMember(Name = "Values")]
    protected virtual ValuePair[] WsValues
    {
      get
      {
        int count = 0;
        foreach (ValuePair pair in ValuePairs.Values)
        {
          if (!IsRegisteredField(pair.Key) && (pair.Value != null)) count++;
        }

        ValuePair[] values = new ValuePair[count];

        count = 0;
        foreach (ValuePair pair in ValuePairs.Values)
        {
          if (!IsRegisteredField(pair.Key) && (pair.Value != null))
          {
            values[count++] = pair;
          }
        }
        return values;
      }
      set { CreateValuePairs(value); }
    }

    /// <summary>
    /// Die eigentlichen Daten der Entität, über ValuePair-Liste.
    /// </summary>
    [XmlIgnore, ScriptIgnore]
      public ValuePairSortedList ValuePairs
    {
      get
      {
        if (_valuePairs == null) _valuePairs = new ValuePairSortedList();
        return _valuePairs;
      }
    }

    /// <summary>
    /// Zeigt an, wie der aktuelle Inhalt der Entität im Vergleich zur DB steht.
    /// </summary>
    [XmlIgnore, ScriptIgnore, DataMember]
    public virtual EntityState EntityState
    {
      get { return _entityState; }
      set { _entityState = value; }
    } protected EntityState _entityState = EntityState.New;


    [XmlIgnore, ScriptIgnore, IgnoreDataMember]
    public bool UpToDate { get { return _entityState == EntityState.UpToDate; } }

    [IgnoreDataMember]
    internal bool EventsDisabled
    {
      get { return Manager.EventsDisabled; }
    }

    /// <summary>
    /// Verweis auf den EntityManager
    /// </summary>
    [XmlIgnore, ScriptIgnore, IgnoreDataMember]
    public virtual EntityManager Manager
    {
      get
      {
        EntityManager manager = null;
        if (AquireEntityManager != null)
        {
          EntityManagerEventArgs e = new EntityManagerEventArgs();
          AquireEntityManager(this, e);
          manager = e.Manager;
        }
        return manager;
      }
    }

    public string Translate(string text) { return Manager.Translate(text, EntityName, null); }

    /// <summary>
    /// Weist den Feldinhalt zu und löst ggf. PropertyChanging- und PropertyChanged-Events aus.
    /// </summary>
    public ValuePair Add(string key, object value, Type type, DataTypes dataType)
    {
      if (string.IsNullOrEmpty(key))
      {
        throw new Exception("pair.Key darf nicht leer sein");
      }

      bool exists = ValuePairs.ContainsKey(key);
      bool changed = true;
      ValuePair pair = null;
      if (exists)
      {
        pair = ValuePairs[key];
        if ((pair.Value == null) && (value != null))
          changed = true;
        else if ((pair.Value != null) && (value == null))
          changed = true;
        else if ((pair.Value == null) && (value == null))
          changed = false;
        else
          changed = !pair.Value.Equals(value);

        if ((pair.Type == null) && (type != null))
          pair.Type = type;
      }

      if (changed)
      {
        FirePropertyChanging(key);

        if (exists)
        {
          ValuePairs[key].Value = value;
        }
        else
        {
          if (type != null)
            pair = new ValuePair(key, value, type);
          else
            pair = new ValuePair(key, value, dataType);
          ValuePairs.Add(pair.Key, pair);
        }

        SetUpToDate(false);

        FirePropertyChanged(pair.Key);
      }
      return pair;
    }

    /// <summary>
    /// Weist den Feldinhalt zu und löst ggf. PropertyChanging- und PropertyChanged-Events aus.
    /// </summary>
    public ValuePair Add(ValuePair pair) { return Add(pair.Key, pair.Value, pair.Type, pair.DataType); }

    #region Add()
    /// <summary>
    /// Vereinfacht das Hinzufügen/Zuweisen eines ValuePairs. Der zu übergebende Type ist der .NET-Datentyp.
    /// </summary>
    public void Add(string key, object value) { Add(key, value, DataTypes.Auto); }


    /// <summary>
    /// Vereinfacht das Hinzufügen/Zuweisen eines ValuePairs. Der zu übergebende Type ist der .NET-Datentyp.
    /// </summary>
    public ValuePair Add(string key, object value, DataTypes type)
    {
      return Add(key, value, null, type);
    }

    /// <summary>
    /// Vereinfacht das Hinzufügen/Zuweisen eines ValuePairs. Der zu übergebende Type ist der T-SQL-Datentyp.
    /// </summary>
    public ValuePair Add(string key, object value, SqlDbType dbType) { return Add(key, value, SqlDbTypeToType(dbType)); }

    /// <summary>
    /// Vereinfacht das Hinzufügen/Zuweisen eines ValuePairs. Der zu übergebende Type ist der T-SQL-Datentyp als String.
    /// </summary>
    public ValuePair Add(string key, object value, string sqlTypeName)
    {
      return Add(key, value, SqlTypeNameToType(sqlTypeName));
    }

    /// <summary>
    /// Vereinfacht das Hinzufügen/Zuweisen eines ValuePairs.
    /// </summary>
    public ValuePair Add(string key, object value, Type type)
    {
      return Add(key, value, type, DataTypes.Auto);
    }



    /// <summary>
    /// Entfernt eine ValuePair-Instanz für ein bestimmtes Feld-Schlüsselname.
    /// </summary>
    public bool Remove(string key)
    {
      bool retval = false;
      if (ValuePairs.ContainsKey(key))
      {
        ValuePairs.Remove(key);
        retval = true;
      }
      return retval;
    }

    /// <summary>
    /// Liefert zurück, ob ein Feld einer bestimmten Feldname-Kennung vorhanden ist.
    /// </summary>
    public bool Contains(string key)
    {
      return ValuePairs.ContainsKey(key);
    }

    /// <summary>
    /// Fragt das Feld ab, dessen Name übergebenb wird und gibt den Wert zurück.
    /// </summary>
    public object this[string key]
    {
      get
      {
        if (!ValuePairs.ContainsKey(key))
          return null;
        object val = ValuePairs[key].Value;
        if (DBNull.Value.Equals(val))
          return null;
        else
          return val;
      }
      set
      {
        Add(key, value, DataTypes.Auto);
      }
    }
    #endregion Add

    /// <summary>
    /// Initialisiert eine Entität mit den im übergebenen ValuePair-Array enthaltenen Daten.
    /// </summary>
    /// <param name="newValues"></param>
    private void CreateValuePairs(ValuePair[] newValues)
    {
      if (newValues == null) return;
      foreach (ValuePair pair in newValues)
      {
        if (!ValuePairs.ContainsKey(pair.Key))
        {
          ValuePairs.Add(pair.Key, pair);
        }
      }
    }

    /// <summary>
    /// Wandelt den T-SQL-Datentypen in einen .NET-Datentypen um.
    /// </summary>
    public static Type SqlDbTypeToType(System.Data.SqlDbType dbType)
    {
      switch (dbType)
      {
        case SqlDbType.BigInt: return typeof(long?);
        case SqlDbType.Binary: return typeof(byte[]);
        case SqlDbType.Bit: return typeof(bool?);
        case SqlDbType.Char: return typeof(string);
        case SqlDbType.Date: return typeof(DateTime?);
        case SqlDbType.DateTime: return typeof(DateTime?);
        case SqlDbType.DateTime2: return typeof(DateTime?);
        case SqlDbType.DateTimeOffset: return typeof(DateTimeOffset?);
        case SqlDbType.Decimal: return typeof(Decimal?);
        case SqlDbType.Float: return typeof(double?);
        case SqlDbType.Image: return typeof(byte[]);
        case SqlDbType.Int: return typeof(int?);
        case SqlDbType.Money: return typeof(decimal?);
        case SqlDbType.NChar: return typeof(string);
        case SqlDbType.NText: return typeof(string);
        case SqlDbType.NVarChar: return typeof(string);
        case SqlDbType.Real: return typeof(float?);
        case SqlDbType.SmallDateTime: return typeof(DateTime?);
        case SqlDbType.SmallInt: return typeof(short?);
        case SqlDbType.Text: return typeof(string);
        case SqlDbType.Time: return typeof(TimeSpan?);
        case SqlDbType.TinyInt: return typeof(byte?);
        case SqlDbType.UniqueIdentifier: return typeof(Guid?);
        case SqlDbType.VarBinary: return typeof(byte[]);
        case SqlDbType.VarChar: return typeof(string);
        default:
          throw new Exception(string.Format("SqlDbType {0} can not be mapped", dbType));
      }
    }

    /// <summary>
    /// Wandelt den T-SQL-Datentypen in einen .NET-Datentypen um.
    /// </summary>
    public static Type SqlTypeNameToType(string name)
    {
      Type clrType = null;
      if (Zeichen.Eq(name, "string") || Zeichen.Eq(name, "nvarchar")
        || Zeichen.Eq(name, "varchar") || Zeichen.Eq(name, "char")
        || Zeichen.Eq(name, "nchar") || Zeichen.Eq(name, "ntext") || Zeichen.Eq(name, "text"))
        clrType = typeof(string);
      else if (Zeichen.Eq(name, "int"))
        clrType = typeof(int?);
      else if (Zeichen.Eq(name, "bigint"))
        clrType = typeof(long?);
      else if (Zeichen.Eq(name, "tinyint"))
        clrType = typeof(byte?);
      else if (Zeichen.Eq(name, "smallint"))
        clrType = typeof(short?);
      else if (Zeichen.Eq(name, "bit"))
        clrType = typeof(bool?);
      else if (Zeichen.Eq(name, "float"))
        clrType = typeof(double?);
      else if (Zeichen.Eq(name, "real"))
        clrType = typeof(float?);
      else if (Zeichen.Eq(name, "money"))
        clrType = typeof(decimal?);
      else if (Zeichen.Eq(name, "numeric"))
        clrType = typeof(decimal?);
      else if (Zeichen.Eq(name, "decimal"))
        clrType = typeof(decimal?);
      else if (Zeichen.Eq(name, "datetime"))
        clrType = typeof(DateTime?);
      else if (Zeichen.Eq(name, "smalldatetime"))
        clrType = typeof(DateTime?);
      else if (Zeichen.Eq(name, "uniqueidentifier"))
        clrType = typeof(Guid?);
      else if (Zeichen.Eq(name, "image"))
        clrType = typeof(byte[]);
      else
        throw new Exception(string.Format("{0}: unknown type", name));

      return clrType;
    }

    /// <summary>
    /// Wandelt den Inline-Typ des ValuePair in einen .NET-Datentypen um.
    /// </summary>
    public static Type DataTypesToType(DataTypes dtype)
    {
      switch (dtype)
      {
        case DataTypes.DateTime: return typeof(DateTime?);

        case DataTypes.Decimal: return typeof(decimal?);

        case DataTypes.Guid: return typeof(Guid?);

        case DataTypes.Number: return typeof(int?);

        case DataTypes.String: return typeof(string);

        default:
          throw new Exception(string.Format("DataType {0} can not be mapped", dtype));
      }
    }


    #region Change-Events, State

    /// <summary>
    /// Veranlasst ggf. PropertyChanging-Ereignis
    /// </summary>
    /// <param name="propertyName"></param>
    protected virtual void FirePropertyChanging(string propertyName)
    {
      if (PropertyChanging != null && !EventsDisabled)
      {
        PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Veranlasst ggf. PropertyChanged-Ereignis
    /// </summary>
    /// <param name="propertyName"></param>
    protected virtual void FirePropertyChanged(string propertyName)
    {
      if (PropertyChanged != null && !EventsDisabled)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Ändert den EntityState der Entität.
    /// </summary>
    /// <param name="newState"></param>
    public virtual void SetEntityState(EntityState newState)
    {
      // Gelöschte Entität kann man nicht ändern
      Ensure.IsFalse((_entityState == EntityState.Deleted) && (newState != EntityState.Deleted),
        string.Format("Illegally state transition from {0} to {1}", _entityState, newState));

      _entityState = newState;

      if ((this.EntityState == EntityState.UpToDate))
      {
        Manager.Reset(this);
      }
    }

    public EntityState SetUpToDate(bool value)
    {
      Ensure.IsFalse(value, "Entity can only be changed into modified state");
      if (_entityState == Zalvalin.Frame.EntityState.UpToDate)
        SetEntityState(Zalvalin.Frame.EntityState.Modified);
      return _entityState;
    }

    #endregion Change-Events, State

    /// <summary>
    /// Erstellt eine Klonkopie von sich selbst zurück.
    /// </summary>
    public virtual WebEntity Clone()
    {
      WebEntity klon = (WebEntity)Activator.CreateInstance(this.GetType());
      foreach (ValuePair pair in ValuePairs.Values)
      {
        klon.Add(pair.Key, pair.Value, pair.Type, pair.DataType);
      }

      return klon;
    }

    /// <summary>
    /// Interfacemethode zum Aufräumen, je nach Situation können nicht verwendete Speichersterfen geleert werden.
    /// </summary>
    public void Dispose()
    {
      ValuePairs.Clear();
      _valuePairs = null;
    }

    /// <summary>
    /// Name der Entity (Pascalcase)
    /// </summary>
    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string EntityName { get { return "WebEntity"; } set { } }

    #region Standard-VPropertie
    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual long? VItemId { get { return _VItemId; } set { _VItemId = value; } }
    protected long? _VItemId = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string VTitle { get { return _VTitle; } set { } }
    protected string _VTitle = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string VSubtitle { get { return _VSubtitle; } set { } }
    protected string _VSubtitle = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string VDescription { get { return _VDescription; } set { } }
    protected string _VDescription = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string VContent { get { return _VContent; } set { } }
    protected string _VContent = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string VImageName { get { return _VImageName; } set { _VImageName = value; } }
    protected string _VImageName = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual IVisualItem VParent { get { return _VParent; } set { } }
    protected IVisualItem _VParent = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual IVisualItemList VItems { get { return _VItems; } set { } }
    protected IVisualItemList _VItems = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string VData { get { return _VData; } set { _VData = value; } }

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual bool? IsBalloon { get { return _IsBalloon; } set { _IsBalloon = value; } }
    private bool? _IsBalloon = null;

    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual bool? IsListItem { get { return _IsListItem; } set { _IsListItem = value; } }
    private bool? _IsListItem = null;

    public string GetEntityUrl()
    {
      string url = string.Format("?EntityName={0}&EntityId={1}", EntityName, VItemId);
      return url;
    }

    public string GetEntityLink()
    {
      string linkName = VTitle;
      if (string.IsNullOrEmpty(linkName)) linkName = EntityName;

      string url = string.Format("<a href='?EntityName={0}&EntityId={1}'>{2}</a><br/>", EntityName, VItemId, System.Net.WebUtility.HtmlEncode(linkName));
      return url;
    }
    #endregion Standard-VPropertie

  }
}
