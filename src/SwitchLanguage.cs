/*
 * A debug helper that works only when the keyboard language switch setting is on. P steps forward
 * and O steps back through a fixed list of eight languages, and the result is applied every frame.
 */
using UnityEngine;
using System.Collections.Generic;

//Ignores affects of language setting toggles; cycles through languages (Translation Testing/On-screen debugging)

public class SwitchLanguage : MonoBehaviour {

	int language = 0;
	List<LanguageCode> languages = new List<LanguageCode>();

	void Start () {
		languages.Add(LanguageCode.EN);
		languages.Add(LanguageCode.FR);
		languages.Add(LanguageCode.IT);
		languages.Add(LanguageCode.DE);
		languages.Add(LanguageCode.ES);
		languages.Add(LanguageCode.SV);
		languages.Add(LanguageCode.JA);
		languages.Add(LanguageCode.KO);
    }

	//Using keyboard to change language
	void Update () {
        if (!DebugSettings.instance.keyboardSwitchLanguage) {
            return;
        }
		// IndexOf returns -1 for a language that is not in the list.
		language = languages.IndexOf (Language.CurrentLanguage());
		
		if (UnityEngine.Input.GetKeyDown(KeyCode.P)) {
			language++;			
		}
		
		if (UnityEngine.Input.GetKeyDown(KeyCode.O)) {
			language--;
		}
		
		// This wraps the index. From EN (0), pressing O gives (-1+8)%8 = 7, which is KO. From KO
		// (7), pressing P gives 0. If the current language is unlisted, the -1 becomes 7.
		language = (language + languages.Count)%languages.Count;
		
		Language.SwitchLanguage(languages[language], false);
	}		
}
