/*
 * Holds the visual items for one entity name, with a flag marking them as a list.
 */
using System;
using System.Collections.Generic;

namespace Zalvalin.Frame
{
    public interface IVisualItemList
    {
        /// <summary>
        /// Count has a setter as well as a getter.
        /// </summary>
        Int32 Count { get; set; }
        IList<IVisualItem> Items { get; set; }
        Boolean IsList { get; set; }
        String EntityName { get; set; }
        void Add(IVisualItem item);
        void Clear();
    }
}
