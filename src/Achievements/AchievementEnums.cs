/*
 * Enums for achievement display mode, for how two stored values merge, and for comparison
 * operators, with Invalid at zero.
 */
namespace Achievements
{
	public enum DisplayMode
	{
		Notification = 0,
		None = 1
	}

	public enum MergeOperator
	{
		Max = 0,
		Min = 1,
		Newest = 2,
		Unknown = 3
	}

	public enum Operator
	{
		Invalid = 0,
		Greater = 1,
		GreaterOrEquals = 2,
		Equals = 3,
		LessOrEquals = 4,
		Less = 5
	}
}
