/*
 * Before the base popup starts, replaces Messages with the entry for the device's system language,
 * treating Portuguese as Spanish; when no entry matches, Messages keeps its current value.
 */
using System;
using UnityEngine;

public class LocalizedMultiMessagePopup : MultiMessagePopup
{
	[Serializable]
	public class MessageLanguage
	{
		public SystemLanguage language;

		public string[] messages;
	}

	[SerializeField]
	private LocalizedMultiMessagePopup.MessageLanguage[] localizations;

	protected override void Start()
	{
		if (this.localizations != null)
		{
			SystemLanguage systemLanguage = Application.systemLanguage;
			if (systemLanguage == SystemLanguage.Portuguese)
			{
				systemLanguage = SystemLanguage.Spanish;
			}
			for (int i = 0; i < this.localizations.Length; i++)
			{
				if (this.localizations[i].language == systemLanguage)
				{
					this.Messages = this.localizations[i].messages;
					break;
				}
			}
		}
		// Runs last so the base setup sees the chosen messages.
		base.Start();
	}
}
