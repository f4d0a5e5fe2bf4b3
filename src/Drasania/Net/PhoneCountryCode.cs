namespace Drasania.Net
{
	/// <summary>
	/// Telephone country calling codes, without "+".
	/// </summary>
	public static class PhoneCountryCode
	{
		/// <summary>
		/// The code of a nation by its id, or "" when unknown.
		/// </summary>
		public static string Get(string nationId)
		{
			Nation nation = Nation.GetNation(nationId);
			return nation == null ? string.Empty : nation.phoneCode;
		}
	}
}
