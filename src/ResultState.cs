/*
 * Outcome levels for a result, serialized by name as data contract enum members.
 */
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
	[DataContract]
	public enum ResultState
	{
		[EnumMember]
		Ok,
		[EnumMember]
		Warning,
		[EnumMember]
		Failure,
		[EnumMember]
		Info
	}
}
