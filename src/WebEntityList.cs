using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using Zalvalin.Basics;
using System.Xml.Serialization;
using System.Collections;
#if !STANDALONE
using System.Web.Script.Serialization;
#endif

namespace Zalvalin.Frame
{
  /// <summary>
  /// Generische Liste zur Speicherung von WebEntitiy-Unterklassen
  /// </summary>
  [Serializable]
  [DataContract]
  public class WebEntityList<T> : IWebEntityList, IEnumerable<T>, IEnumerable where T : WebEntity, new()
  {
    #region Events
    /// <summary>
    /// Zeigt an, daß die Kindliste verändert wurde.
    /// </summary>
    public event ItemAddedEventHandler ItemAdded;
    public delegate void ItemAddedEventHandler(object sender, WebEntityListEventArgs e);
    #endregion Events

    /// <summary>
    /// Ermöglicht falls nötig im Unterobjekt auf den Name der Liste zu verweisen.
    /// Um eine abgeleitete Objekte aus diesem Interface zu erstellen.
    /// Oder bei der Serialisierung die Datenherkunft zu kennzeichnen
    /// </summary>
    [DataMember, XmlIgnore, ScriptIgnore]
    public virtual string EntityName { get { return null; } set { } }

    [DataMember]
    public int Count { get { return Items.Count; } set { } }

    [XmlIgnore, ScriptIgnore]
    [DataMember(Name = "Items")]
    private T[] WsItems
    {
      get { return Items.ToArray(); }
      set
      {
        Items.Clear();
        if (value != null)
        {
          foreach (T item in value)
          {
            Items.Add(item);
          }
        }
      }
    }

    #region Fields
    /// <summary>
    /// Liste der einzelnen Unterobjekte
    /// </summary>
    [XmlIgnore, ScriptIgnore, IgnoreDataMember]
    public List<T> Items
    {
      get { if (_Items == null)_Items = new List<T>(); return _Items; }
    }
    private List<T> _Items = null;

    /// <summary>
    /// Liste der gelöschten Einträge
    /// </summary>
    [XmlIgnore, ScriptIgnore, IgnoreDataMember]
    public List<T> DeletedItems
    {
      get { if (_DeletedItems == null)_DeletedItems = new List<T>(); return _DeletedItems; }
    }
    private List<T> _DeletedItems = null;
    #endregion Fields

    #region Methods
    /// <summary>
    /// Internal initialization of list.
    /// </summary>
    public virtual void Clear() { Items.Clear(); }

    /// <summary>
    /// Ermöglicht den seriellen Zugriff auf Entität-Instanzen.
    /// </summary>
    /// <param name="index"></param>
    /// <returns>Entity</returns>
    public T this[int index]
    {
      set { Items[index] = value; }
      get { return Items[index]; }
    }

    /// <summary>
    /// Fügt zu Listenende hinzu.
    /// </summary>
    /// <param name="item"></param>
    ///<returns>Neuer Index</returns>
    public virtual int Add(T item) { return Add(Count, item); }
    public virtual int Add(int atPosition, T item)
    {
      Items.Insert(atPosition, item);

      OnAdd(item);

      if (item.Manager != null)
      {
        if (!item.Manager.EventsDisabled && item != null && ItemAdded != null)
        {
          WebEntityListEventArgs e = new WebEntityListEventArgs();
          e.Item = item;
          ItemAdded(this, e);
        }
      }
      return atPosition;
    }

    /// <summary>
    /// Nimmt alle übergebenen Einträge in seine Liste auf.
    /// </summary>
    /// <param name="items">Liste deren Einträge übernommen werden</param>
    /// <returns>Index des zuletzt eingefügten Eintrags</returns>
    public virtual int Add(WebEntityList<T> items)
    {
      int idx = 0;
      foreach (T item in items.Items)
      {
        idx = Add(item);
      }
      return idx;
    }

    /// <summary>
    /// Wird nach dem Anfügen eines Entity-Unterobjekts ausgeführt.
    /// </summary>
    /// <param name="item">Verändertes Entity-Unterobjekt</param>
    protected virtual void OnAdd(T item) { }

    /// <summary>
    /// Löscht aus der Liste eine angegebene WebEntity-Instanz.
    /// </summary>
    /// <param name="item">Zu löschendes Element</param>
    /// <returns>TRUE wenn erfolgreich gelöscht</returns>
    public virtual bool Remove(T item)
    {
      bool retval = Items.Remove(item);
      if (retval && item.EntityState != EntityState.New)
      {
        item.SetEntityState(EntityState.Deleted);
        DeletedItems.Add(item);
      }
      return retval;
    }

    /// <summary>
    /// Löscht sämtliche in Liste vorhandenen WebEntity-Instanzen.
    /// </summary>
    /// <returns>TRUE wenn erfolgreich gelöscht</returns>
    public virtual bool RemoveAll()
    {
      for (int n = Items.Count - 1; n >= 0; n--)
      {
        Remove(Items[n]);
      }
      return true;
    }

    public bool Export(string destFile)
    {
      System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(this.GetType());
      using (System.IO.StreamWriter writer = new System.IO.StreamWriter(destFile))
      {
        xs.Serialize(writer, this);
      }

      return true;
    }

    #endregion Methods

    #region IEnumerable<T> Member

    public System.Collections.Generic.IEnumerator<T> GetEnumerator()
    {
      return Items.GetEnumerator();
    }

    #endregion IEnumerable<T> Member

    #region IEnumerable Member

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return Items.GetEnumerator();
    }
    #endregion IEnumerable Member

    public int Add(WebEntity item) { return this.Add((T)item); }

    public bool Remove(WebEntity item)
    {
      return this.Remove((T)item);
    }

    [XmlIgnore, ScriptIgnore, IgnoreDataMember]
    public WebEntity[] WebEntities
    {
      get
      {
        return Items.ToArray();
      }
    }

    [DataMember, XmlIgnore, ScriptIgnore]
    public ResultInfo ResultInfo = new ResultInfo();

  }
}
