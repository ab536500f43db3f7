/*
 * Describes an item for display: title, subtitle, description, content and image, plus an entity
 * name and a data string. VParent and VItems link items into a tree, with VItems holding the
 * children as an IVisualItemList.
 */
using System;
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
    public interface IVisualItem
    {
        [DataMember]
        Int64? VItemId { get; set; }

        [DataMember]
        String VTitle { get; set; }

        [DataMember]
        String VSubtitle { get; set; }

        [DataMember]
        String VDescription { get; set; }

        [DataMember]
        String VContent { get; set; }

        [DataMember]
        String VImageName { get; set; }

        [DataMember]
        IVisualItem VParent { get; set; }

        [DataMember]
        IVisualItemList VItems { get; set; }

        [DataMember]
        String EntityName { get; set; }

        [DataMember]
        String VData { get; set; }

        /// <summary>
        /// Unlike the members above, these two nullable flags carry no DataMember attribute.
        /// </summary>
        Boolean? IsBalloon { get; set; }
        Boolean? IsListItem { get; set; }
    }
}
