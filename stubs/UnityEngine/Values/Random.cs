// Stand-in for the Unity engine's Random (one global seedable xorshift128 generator).
namespace UnityEngine
{
	public static class Random
	{
		static int lastSeed;
		static uint s0, s1, s2, s3;

		static Random()
		{
			seed = 0;
		}

		// Setting the seed restarts the sequence; reading it gives the last seed set.
		public static int seed
		{
			get
			{
				return lastSeed;
			}
			set
			{
				lastSeed = value;
				s0 = (uint)value;
				s1 = s0 * 1812433253u + 1u;
				s2 = s1 * 1812433253u + 1u;
				s3 = s2 * 1812433253u + 1u;
			}
		}

		static uint Next()
		{
			uint t = s0 ^ (s0 << 11);
			s0 = s1;
			s1 = s2;
			s2 = s3;
			s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
			return s3;
		}

		// A number from 0 to 1, both included.
		public static float value
		{
			get { return (Next() & 0x7FFFFFu) / 8388607f; }
		}

		// A number from min to max, both included.
		public static float Range(float min, float max)
		{
			return min + (max - min) * value;
		}

		// A number from min up to but not including max (min when they are equal).
		public static int Range(int min, int max)
		{
			if (min == max)
			{
				return min;
			}
			if (min < max)
			{
				return (int)(min + Next() % (long)((long)max - min));
			}
			return (int)(min - Next() % (long)((long)min - max));
		}
	}
}
