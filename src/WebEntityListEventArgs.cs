using Zalvalin.Basics;

namespace Zalvalin.Frame
{
	/// <summary>
	/// Event data passed when an item is added to a WebEntityList; handlers can set Cancel to stop
	/// the running step.
	/// </summary>
	public class WebEntityListEventArgs
	{
		// Führt nach Einfügen eines Items zur Ausführung
		public WebEntity Item;
		public WebEntity OriginItem;
    public IWebEntityList List;
    public IWebEntityFactory Factory;

    public DbConnector Connector;

    /// <summary>
    /// Gibt an, ob die WebEntitiyList-Verwaltung gewünscht wird.
    /// </summary>
    public bool IsChangeLogEnabled = false;

		// Kann zum Abbruch eines Ablaufs verwendet werden.
		public bool Cancel;
	}
}
