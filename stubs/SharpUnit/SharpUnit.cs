// Stand-in for the SharpUnit test framework (TestCase, UnitTestAttribute, Assert) that the *_Test.cs suites use.
using System;
using System.Collections.Generic;

namespace SharpUnit
{
	/// <summary>Base of a suite: SetUp runs before and TearDown after each [UnitTest] method.</summary>
	public abstract class TestCase
	{
		public virtual void SetUp()
		{
		}

		public virtual void TearDown()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class UnitTestAttribute : Attribute
	{
	}

	/// <summary>Each failed check throws, so the rest of the test method does not run.</summary>
	public static class Assert
	{
		public static void True(bool condition, string msg = null)
		{
			if (!condition)
				Fail("expected true", msg);
		}

		public static void False(bool condition, string msg = null)
		{
			if (condition)
				Fail("expected false", msg);
		}

		public static void Null(object value, string msg = null)
		{
			if (value != null)
				Fail("expected null, got " + value, msg);
		}

		public static void NotNull(object value, string msg = null)
		{
			if (value == null)
				Fail("expected a value, got null", msg);
		}

		public static void Equal<T>(T expected, T actual, string msg = null)
		{
			if (!EqualityComparer<T>.Default.Equals(expected, actual))
				Fail("expected <" + expected + ">, got <" + actual + ">", msg);
		}

		static void Fail(string what, string msg)
		{
			throw new Exception(msg == null ? what : msg + " (" + what + ")");
		}
	}
}
