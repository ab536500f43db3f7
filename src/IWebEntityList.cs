/*
 * Holds WebEntity items tagged with an entity name and exposes them as an array.
 */
using System;

namespace Zalvalin.Frame
{
    public interface IWebEntityList
    {
        String EntityName {get; set;}
        Int32 Add(WebEntity item);
        Boolean Remove(WebEntity item);
        int Count { get; set; }
        WebEntity[] WebEntities { get; }
    }
}
