/*
 * Lists the kinds of field editor, from plain text, numbers and dates to lists, lookups, images
 * and formatted memos. Each member is a data contract enum member, so it serializes by name.
 */
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
	[DataContract]
	public enum EditType
	{
		[EnumMember]
		String,
		[EnumMember]
		Number,
		[EnumMember]
		Decimal,
		[EnumMember]
		Boolean,
		[EnumMember]
		Date,
		[EnumMember]
		DateTime,
		[EnumMember]
		Time,
		[EnumMember]
		Memo,
		[EnumMember]
		List,
		[EnumMember]
		ComboBox,
		[EnumMember]
		EditableComboBox,
		[EnumMember]
		Find,
		[EnumMember]
		Image,
		[EnumMember]
		ImageUrl,
		[EnumMember]
		Places,
		[EnumMember]
		Content,
		[EnumMember]
		MemoFormatted
	}
}
