/*
 * Defines a result code enum whose only member is OK, equal to zero.
 */
namespace FMOOD
{
	public enum Result
	{
		OK = 0
	}
}
