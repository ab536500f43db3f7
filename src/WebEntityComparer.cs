using System.Collections.Generic;

namespace Zalvalin.Frame
{
  public class WebEntityComparer : EqualityComparer<WebEntity>
  {
    public override bool Equals(WebEntity x, WebEntity y)
    {
      return x.VItemId == y.VItemId && x.EntityName == y.EntityName;
    }

    /// <summary>
    /// Hash is the item id alone; a null VItemId hashes as 0.
    /// </summary>
    public override int GetHashCode(WebEntity obj) { return (int)(obj.VItemId ?? 0); }
  }
}
