/// <summary>
/// The languages the game is translated to; the names match the columns of the translation table.
/// </summary>
public enum LanguageCode
{
	EN,
	FR,
	IT,
	DE,
	ES,
	SV,
	JA,
	KO
}
