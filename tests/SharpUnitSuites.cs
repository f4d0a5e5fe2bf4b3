using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// The stand-in engine is one static world, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("InProcessOrder", "Tests")]

/// <summary>Runs each [UnitTest] method of the game's SharpUnit suites as one case, on a fresh engine.</summary>
public class SharpUnitSuites
{
	static readonly Assembly game = typeof(SharpUnit.TestCase).Assembly;

	public static IEnumerable<object[]> Cases()
	{
		return from type in game.GetTypes()
			where type.IsSubclassOf(typeof(SharpUnit.TestCase)) && !type.IsAbstract
			from method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
			where method.IsDefined(typeof(SharpUnit.UnitTestAttribute))
			orderby type.FullName, method.Name
			select new object[] { type.FullName + "." + method.Name };
	}

	[Theory]
	[MemberData(nameof(Cases))]
	public void Run(string test)
	{
		int dot = test.LastIndexOf('.');
		Type type = game.GetType(test.Substring(0, dot), true);
		Device.Boot();
		var suite = (SharpUnit.TestCase)Activator.CreateInstance(type);
		// The purchase suite checks what a paid purchase grants; the store stand-in answers unpaid unless a test pays.
		Unibiller.payForTest = type == typeof(Purchases_Test);
		suite.SetUp();
		try
		{
			type.GetMethod(test.Substring(dot + 1)).Invoke(suite, BindingFlags.DoNotWrapExceptions, null, null, null);
		}
		finally
		{
			suite.TearDown();
			Unibiller.payForTest = false;
		}
	}
}
