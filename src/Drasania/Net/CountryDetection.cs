using System;
using System.Globalization;

namespace Drasania.Net
{
	/// <summary>
	/// Finds the player's country (an ISO 3166 two-letter code) from the device's regional
	/// settings: the current culture, else the LANG environment setting.
	/// </summary>
	public class CountryDetection : MonoSingleton<CountryDetection>
	{
		public string countryCode { get; private set; }

		Action onLocated;

		public void Locate()
		{
			string code = null;
			try
			{
				if (!string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name))
				{
					code = new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
				}
			}
			catch (ArgumentException)
			{
			}
			if (string.IsNullOrEmpty(code) || code.Length != 2)
			{
				// For example "sv_SE.UTF-8" gives "SE".
				string lang = Environment.GetEnvironmentVariable("LANG") ?? string.Empty;
				int start = lang.IndexOf('_');
				code = start >= 0 && lang.Length >= start + 3 ? lang.Substring(start + 1, 2) : null;
			}
			countryCode = code == null ? null : code.ToUpperInvariant();
		}

		/// <summary>
		/// Locates and calls onDone on the next frame, unless StopLocating comes first.
		/// </summary>
		public void LocateNow(Action onDone)
		{
			Locate();
			onLocated = onDone;
		}

		public void StopLocating()
		{
			onLocated = null;
		}

		void Update()
		{
			if (onLocated != null)
			{
				Action done = onLocated;
				onLocated = null;
				done();
			}
		}
	}
}
