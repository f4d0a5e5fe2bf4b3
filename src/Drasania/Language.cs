namespace Drasania
{
	/// <summary>
	/// The same translations as the global Language, for code that names it Drasania.Language.
	/// </summary>
	public class Language : global::Language
	{
		protected Language()
		{
		}
	}
}
