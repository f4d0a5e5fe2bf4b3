using System.Collections.Generic;

namespace Achievements
{
	/// <summary>
	/// Holds when the achievement variable compares to the required value as the operator says, for
	/// example career_tracks_completed GreaterOrEquals 12. A variable that was never set does not
	/// hold. A persistant requirement marks its variable as persisting, merged so that progress
	/// towards the requirement is kept: the larger value for Greater..., the smaller for Less...,
	/// the newest for strings.
	/// </summary>
	public class VariableRequirement<T> : Requirement
	{
		public readonly string variable;
		public readonly Operator op;
		public T requiredValue { get; private set; }

		public VariableRequirement(string variable, T requiredValue, bool persistant, Operator op)
		{
			this.variable = variable;
			this.requiredValue = requiredValue;
			this.op = op;
			if (persistant)
			{
				MergeOperator merge = op == Operator.Less || op == Operator.LessOrEquals ? MergeOperator.Min
					: typeof(T) == typeof(string) ? MergeOperator.Newest : MergeOperator.Max;
				AchievementSystem.instance.MarkVariableAsPersisting(variable, merge);
			}
		}

		public override bool isFulfilled
		{
			get
			{
				AchievementSystem system = AchievementSystem.instance;
				if (!system.HasVariable(variable))
				{
					return false;
				}
				int comparison = Comparer<T>.Default.Compare(system.GetVariable<T>(variable, requiredValue), requiredValue);
				switch (op)
				{
				case Operator.Greater:
					return comparison > 0;
				case Operator.GreaterOrEquals:
					return comparison >= 0;
				case Operator.Equals:
					return comparison == 0;
				case Operator.LessOrEquals:
					return comparison <= 0;
				case Operator.Less:
					return comparison < 0;
				default:
					return false;
				}
			}
		}

		public void UpdateRequiredValue(T value)
		{
			requiredValue = value;
		}
	}
}
