using Drasania.Net;
using UnityEngine;

/// <summary>
/// Waits (behind an activity popup) until the server has the premium rounds just bought or
/// gifted, or a while has passed, then runs the follow-up actions. The rounds are sent again
/// later if they did not arrive.
/// </summary>
public class GiftPremiumApplier : MonoBehaviour
{
	const float maxWaitSeconds = 20f;

	private PremiumJam premiumJam;
	private AnalyticsMessageButtonListener.NextActions actions;
	private SharedActivityPopup activityPopup = new SharedActivityPopup();
	private float waited;

	public static GiftPremiumApplier Create(PremiumJam premiumJam, AnalyticsMessageButtonListener.NextActions actions)
	{
		GameObject go = new GameObject("GiftPremiumApplier");
		DontDestroyOnLoad(go);
		GiftPremiumApplier applier = go.AddComponent<GiftPremiumApplier>();
		applier.premiumJam = premiumJam;
		applier.actions = actions;
		return applier;
	}

	private void Start()
	{
		activityPopup.Show(Language.GetTranslatedText("CHALLENGECONTROLLER_SENDINGINFORMATION"));
	}

	private void Update()
	{
		waited += Time.deltaTime;
		if (premiumJam.hasPendingPurchases && waited < maxWaitSeconds)
		{
			return;
		}
		activityPopup.Hide();
		Destroy(gameObject);
		MonoSingleton<TurboNet>.instance.jamManager.cachedJamRound.MarkOutOfDate();
		actions.DoActions();
	}
}
