/*
 * Names the states an entity can be in, including Unknown.
 */
namespace Zalvalin.Frame
{
	public enum EntityState
	{
		New,
		Modified,
		Deleted,
		Disposed,
		UpToDate,
		Unknown
	}
}
