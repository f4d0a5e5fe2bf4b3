// Stand-in for the Swrve analytics SDK's purchase rewards and store receipts.
using System;
using System.Collections.Generic;
using System.Text;

namespace SwrveUnity
{
	public class IapRewards
	{
		public readonly Dictionary<string, long> currencies = new Dictionary<string, long>();

		public IapRewards()
		{
		}

		public IapRewards(string currencyName, long amount)
		{
			currencies[currencyName] = amount;
		}
	}
}

namespace Swrve.IAP
{
	public class Base64EncodedReceipt : IapReceipt
	{
		readonly string base64;

		Base64EncodedReceipt(string base64)
		{
			this.base64 = base64;
		}

		public static IapReceipt FromString(string base64)
		{
			return new Base64EncodedReceipt(base64);
		}

		public string GetBase64EncodedReceipt()
		{
			return base64;
		}
	}

	public class RawReceipt : IapReceipt
	{
		readonly string raw;

		RawReceipt(string raw)
		{
			this.raw = raw;
		}

		public static IapReceipt FromString(string raw)
		{
			return new RawReceipt(raw);
		}

		public string GetBase64EncodedReceipt()
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
		}
	}
}
