/*
 * Language picker popup with one button per supported language. Each click switches the game
 * language at once, retranslates the title and moves the "Selected" marker to the current
 * language's button. Closing the popup records that a language has been chosen. The static
 * shouldAskAboutLanguage decides whether the popup is needed, and ShowPopup creates, initializes
 * and pushes it in that order.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class SelectLanguagePopup : Popup 
{
	[SerializeField]
	private UILabel title;

	public GameObject englishButton;
	public GameObject frenchButton;
	public GameObject italianButton;
	public GameObject germanButton;
	public GameObject spanishButton;
	public GameObject swedishButton;
	public GameObject japaneseButton;
	public GameObject koreanButton;

	private bool initialized;

	private List<GameObject> allButtons = new List<GameObject>();

	/// <summary>
	/// Languages with translations. A system language outside this list falls back to English
	/// without asking.
	/// </summary>
	private static readonly LanguageCode[] supportedLanguages = new LanguageCode[] {
		LanguageCode.EN,
		LanguageCode.FR,
		LanguageCode.IT,
		LanguageCode.DE,
		LanguageCode.ES,
		LanguageCode.SV,
		LanguageCode.JA,
		LanguageCode.KO	
	};

	/// <summary>
	/// True only when no language has been saved yet, the system language maps to a supported
	/// non-English code, and the player shows some progress. Example: a French device on a fresh
	/// install with no rookie attempts and no authentication returns false.
	/// </summary>
	public static bool shouldAskAboutLanguage 
	{
		get 
		{ 
			if (GamePrefs.hasSetLanguage)
			{
				return false;
			}

			var language = Language.LanguageNameToCode(Application.systemLanguage);

			// default to english, so no need to ask
			if (language == LanguageCode.EN)
			{
				return false;
			}

			// no translations ready? just default to english
			if (!supportedLanguages.Contains(language))
			{
				return false;
			}

			// Progress counts when any of the first three rookie tracks is completed or has a
			// career attempt. The loop indexes tracks 0 to 2, so the rookie division must hold at
			// least three tracks.
			var tracks = Divisions.instance.divisions[(int)Division.rookie].tracks;
			for (int i = 0; i < 3; ++i) 
			{
				if (tracks[i].completed || tracks[i].careerAttempts > 0)
				{
					return true;
				}
			}

			// With no track progress, being authenticated with the game server still counts as an
			// established player.
			if (MonoSingleton<TurboNet>.instance.IsAuthenticated())
			{
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Writes and saves the flag only when it changes from false to true, so repeated closes do not
	/// save again.
	/// </summary>
	public static void SaveLanguageSet()
	{
		if (!GamePrefs.hasSetLanguage)
		{
			GamePrefs.hasSetLanguage = true;
			GamePrefs.Save();
		}
	}

	/// <summary>
	/// Init runs before Push, so the title and marker are set before the popup is shown.
	/// </summary>
	public static void ShowPopup()
	{
		var popupSystem = MonoSingleton<PopupSystem>.instance;
		var popup = popupSystem.CreatePopup<SelectLanguagePopup>("SelectLanguage");
		popup.Init();
		popupSystem.Push(popup);
	}

	protected override void Start()
	{
		base.Start();
	}
	
	public void Init()
	{
		title.text = Language.GetTranslatedText("SELECTLANGUAGE_TITLE");

		// The list is used only to clear every marker before one is set again.
		allButtons.Add(englishButton);
		allButtons.Add(frenchButton);
		allButtons.Add(italianButton);
		allButtons.Add(germanButton);
		allButtons.Add(spanishButton);
		allButtons.Add(swedishButton);
		allButtons.Add(japaneseButton);
		allButtons.Add(koreanButton);

		UpdateMarker();
		initialized = true;
	}

	void OnClickSelectEnglish()
	{
		UpdateLanguage(LanguageCode.EN);
	}

	void OnClickSelectFrench()
	{
		UpdateLanguage(LanguageCode.FR);
	}

	void OnClickSelectItalian()
	{
		UpdateLanguage(LanguageCode.IT);
	}

	void OnClickSelectGerman()
	{
		UpdateLanguage(LanguageCode.DE);
	}

	void OnClickSelectSpanish()
	{
		UpdateLanguage(LanguageCode.ES);
	}

	void OnClickSelectSwedish()
	{
		UpdateLanguage(LanguageCode.SV);
	}

	void OnClickSelectJapanese()
	{
		UpdateLanguage(LanguageCode.JA);
	}

	void OnClickSelectKorean()
	{
		UpdateLanguage(LanguageCode.KO);
	}

	void UpdateLanguage(LanguageCode languageCode)
	{
		// Switches the language first so that the title lookup below returns text in the newly
		// chosen language.
		Language.SwitchLanguage(languageCode, false);
		title.text = Language.GetTranslatedText("SELECTLANGUAGE_TITLE");

		UpdateMarker();
	}

	void UpdateMarker()
	{
		// Every button needs a child named "Selected". All markers are hidden before one is shown,
		// so exactly one stays visible.
		foreach (var g in allButtons)
		{
			g.transform.FindChild("Selected").gameObject.SetActive(false);
		}

		// English is the fallback when the current language has no case below.
		GameObject curButton = englishButton;

		switch (Language.CurrentLanguage())
		{
			case LanguageCode.EN:
				curButton = englishButton;
				break;

			case LanguageCode.FR:
				curButton = frenchButton;
				break;

			case LanguageCode.IT:
				curButton = italianButton;
				break;

			case LanguageCode.DE:
				curButton = germanButton;
				break;

			case LanguageCode.ES:
				curButton = spanishButton;
				break;

			case LanguageCode.SV:
				curButton = swedishButton;
				break;

			case LanguageCode.KO:
				curButton = koreanButton;
				break;

			case LanguageCode.JA:
				curButton = japaneseButton;
				break;
		}

		curButton.transform.FindChild("Selected").gameObject.SetActive(true);
	}

	protected override void Update()
	{
		base.Update();
	}

	protected  override void OnClickBack() 
	{
		DoBack();
	}

	/// <summary>
	/// Closing by any route marks the language as set, even without a click, so
	/// shouldAskAboutLanguage returns false from then on.
	/// </summary>
	protected override void DoBack()
	{
		SaveLanguageSet();
		base.DoBack();
	}
}
