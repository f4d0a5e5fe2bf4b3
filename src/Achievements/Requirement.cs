/*
 * Achievement requirements report whether they are met, and Check passes a met requirement to each
 * linked achievement that is still locked. CreateVariableRequirement builds a typed
 * VariableRequirement from a wrapped value. It works out the type name from the value when none is
 * given, and picks a default comparison for each type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static MutableDictionary;

namespace Achievements
{
	public abstract class Requirement
	{
		public List<Achievement> requiresThis = new List<Achievement>();
		
		public abstract bool isFulfilled { get; }
		
		public string type { get; protected set; }
		
		/// <summary>
		/// Does nothing while the requirement is unfulfilled, and skips achievements that are
		/// already unlocked so they are not notified again.
		/// </summary>
		public void Check(DisplayMode displayMode)
		{
			if (isFulfilled)
			{
				for (int i=0; i<requiresThis.Count; i++)
				{
					Achievement achievement = requiresThis[i];
					if (achievement.unlocked == false)
					{
						achievement.RequirementFulfilled(this, displayMode);
					}
				}
			}
		}
		
		public static Requirement CreateVariableRequirement(
			string name, 
			Wrapper_DoNotUseDirectly requiredValue, 
			bool persistant, 
			Operator op,
			string type)
		{
			Requirement requirement = null;
			
			// A null type is worked out from the wrapped value: Long falls under "int" and Double
			// under "float", so both are built as those requirement types.
			if (type == null)
			{
				// Determine what type the value has, effectively a custom GetTypeCode().
				switch(requiredValue.type)
				{
				case Wrapper_DoNotUseDirectly.InternalType.Bool:
					type = "bool";
					break;
				case Wrapper_DoNotUseDirectly.InternalType.String:
					type = "string";
					break;
				case Wrapper_DoNotUseDirectly.InternalType.Int:
				case Wrapper_DoNotUseDirectly.InternalType.Long:
					type = "int";
					break;
				case Wrapper_DoNotUseDirectly.InternalType.Double:
				case Wrapper_DoNotUseDirectly.InternalType.Float:
					type = "float";
					break;
				// The type stays null here, so the second switch falls into its default case and
				// the method returns null.
				default:
					Debug.LogError("Cannot handle type: " + requiredValue.type);
					break;
				}
			}
			
			switch(type)
			{
			case "bool":
				// Operator.Invalid means no operator was given: bool and string default to Equals,
				// and the numeric types default to GreaterOrEquals.
				if (op == Operator.Invalid)
				{
					op = Operator.Equals;
				}
				requirement = new VariableRequirement<bool>(name, (bool) requiredValue, persistant, op);
				requirement.type = type;
				break;
			case "int":
				if (op == Operator.Invalid)
				{
					op = Operator.GreaterOrEquals;
				}
				requirement = new VariableRequirement<int>(name, (int) requiredValue, persistant, op);
				requirement.type = type;
				break;
			case "float":
				if (op == Operator.Invalid)
				{
					op = Operator.GreaterOrEquals;
				}
				requirement = new VariableRequirement<float>(name, (float) requiredValue, persistant, op);
				requirement.type = type;
				break;
			case "string":
				if (op == Operator.Invalid)
				{
					op = Operator.Equals;
				}
				requirement = new VariableRequirement<string>(name, (string) requiredValue, persistant, op);
				requirement.type = type;
				break;
			// Unknown type names are logged and the method returns null, so callers must handle a
			// null requirement.
			default:
				Debug.LogError("Unable to parse achievement requirement type: " + type);
				break;
			}
			
			return requirement;
		}
	}
	
}
