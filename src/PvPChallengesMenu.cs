using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// The player's matches, from ChallengeController's lists: the invites (folded into one inbox row
/// until it is opened), the rounds to play or to collect, the rounds waiting on the opponent and
/// the rounds the opponent deleted. Each row is a "PvPChallengesItem" prefab under the grid; its
/// buttons carry the row's index into the shown challenges.
/// </summary>
public class PvPChallengesMenu : Menu
{
	[SerializeField]
	private UIGrid grid;

	[SerializeField]
	private GameObject activityIndicator;

	[SerializeField]
	private UILabel emptyLabel;

	[SerializeField]
	private UILabel offlineLabel;

	/// <summary>
	/// The challenge a notification was about: its row is marked until the player opens it.
	/// </summary>
	public string challengeToShow;

	private readonly List<Challenge> shownChallenges = new List<Challenge>();
	private readonly List<PvPChallengesItem> rows = new List<PvPChallengesItem>();
	private readonly AvatarManager avatarManager = new AvatarManager();
	private RequestMakerListener refreshListener;
	private bool showInvites;
	private long shownModificationDate = -1;

	/// <summary>
	/// The opponents of the shown rounds, most recent first, each once.
	/// </summary>
	public List<Challenge.User> recentOpponents
	{
		get
		{
			return shownChallenges.Where(c => c.opponent != null).GroupBy(c => c.opponent.userId).Select(g => g.First().opponent).ToList();
		}
	}

	public void Init(string showChallengeId)
	{
		challengeToShow = showChallengeId;
	}

	public override void OnEnter()
	{
		base.OnEnter();
		Rebuild();
		RefreshChallenges();
	}

	public void RefreshChallenges()
	{
		offlineLabel.gameObject.SetActive(false);
		refreshListener = new RequestMakerListener(() =>
		{
			refreshListener = null;
			Rebuild();
		}, () =>
		{
			refreshListener = null;
			offlineLabel.gameObject.SetActive(true);
			Rebuild();
		});
		MonoSingleton<ChallengeController>.instance.RefreshChallenges(refreshListener);
	}

	protected override void Update()
	{
		base.Update();
		if (refreshListener != null)
		{
			refreshListener.Poll();
		}
		avatarManager.Poll();
		activityIndicator.SetActive(refreshListener != null);
		// Lists the controller refreshed on its own (after a round, say) are shown too.
		if (refreshListener == null && shownModificationDate != MonoSingleton<ChallengeController>.instance.GetChallengeListModificationDate())
		{
			Rebuild();
		}
	}

	private static IEnumerable<Challenge> Newest(List<Challenge> list)
	{
		return list == null ? Enumerable.Empty<Challenge>() : list.OrderByDescending(c => c.modificationDateMilli);
	}

	private void Rebuild()
	{
		ChallengeController controller = MonoSingleton<ChallengeController>.instance;
		shownModificationDate = controller.GetChallengeListModificationDate();
		List<Challenge> invites = controller.GetChallengeList(Challenge.Status.Invited);

		shownChallenges.Clear();
		if (showInvites)
		{
			shownChallenges.AddRange(Newest(invites));
		}
		shownChallenges.AddRange(Newest(controller.GetChallengeList(Challenge.Status.Active).Concat(controller.GetChallengeList(Challenge.Status.Completed)).ToList()));
		shownChallenges.AddRange(Newest(controller.GetChallengeList(Challenge.Status.WaitingForOpponent)));
		shownChallenges.AddRange(Newest(controller.GetChallengeList(Challenge.Status.ToBeDeleted)));

		bool showInbox = !showInvites && invites.Count > 0;
		int rowCount = shownChallenges.Count + (showInbox ? 1 : 0);
		while (rows.Count < rowCount)
		{
			GameObject row = (GameObject)Instantiate(GameResources.LoadPrefab("PvPChallengesItem"));
			GameObjectTools.AddChild(grid.transform, row.transform);
			rows.Add(row.GetComponent<PvPChallengesItem>());
		}
		while (rows.Count > rowCount)
		{
			Destroy(rows[rows.Count - 1].gameObject);
			rows.RemoveAt(rows.Count - 1);
		}

		int rowIndex = 0;
		if (showInbox)
		{
			rows[rowIndex++].SetupInbox(invites.Count, invites.Any(c => c.challengeId == challengeToShow), controller.MoreChallengesExists(Challenge.Status.Invited));
		}
		for (int i = 0; i < shownChallenges.Count; i++)
		{
			rows[rowIndex++].Setup(shownChallenges[i], i, avatarManager, shownChallenges[i].challengeId == challengeToShow);
		}
		emptyLabel.gameObject.SetActive(rowCount == 0);
		grid.Reposition();
	}

	private Challenge GetChallenge(MenuButton.ClickEvent e)
	{
		int index;
		if (e.arguments.Count == 0 || !int.TryParse(e.arguments[0], out index) || index < 0 || index >= shownChallenges.Count)
		{
			return null;
		}
		Challenge challenge = shownChallenges[index];
		if (challenge.challengeId == challengeToShow)
		{
			challengeToShow = null;
		}
		return challenge;
	}

	private void OnClickCreate()
	{
		MonoSingleton<ChallengeController>.instance.CreateChallenge();
	}

	private void OnClickInvites()
	{
		showInvites = !showInvites;
		Rebuild();
	}

	/// <summary>
	/// An invite to a later round shows the last round's results first; anything else is raced
	/// (or, when complete, continued on a new track).
	/// </summary>
	private void OnClickPlay(MenuButton.ClickEvent e)
	{
		Challenge challenge = GetChallenge(e);
		if (challenge == null)
		{
			return;
		}
		ChallengeController controller = MonoSingleton<ChallengeController>.instance;
		if (challenge.status == Challenge.Status.Invited && !string.IsNullOrEmpty(challenge.previousChallengeId))
		{
			controller.ChallengeResults(challenge);
		}
		else
		{
			controller.PlayChallenge(challenge);
		}
	}

	private void OnClickCollect(MenuButton.ClickEvent e)
	{
		Challenge challenge = GetChallenge(e);
		if (challenge != null)
		{
			MonoSingleton<ChallengeController>.instance.OpenCollect(challenge);
		}
	}

	private void OnClickDelete(MenuButton.ClickEvent e)
	{
		Challenge challenge = GetChallenge(e);
		if (challenge == null)
		{
			return;
		}
		Alert.Show(Language.GetTranslatedText("PVPCHALLENGES_DELETE"), Alert.Type.YesNo, (MessagePopup popup, string action) =>
		{
			if (action == "Yes")
			{
				MonoSingleton<ChallengeController>.instance.DeleteChallenge(challenge.challengeId, Rebuild);
			}
		});
	}

	private void OnClickPoke(MenuButton.ClickEvent e)
	{
		Challenge challenge = GetChallenge(e);
		if (challenge != null && challenge.CanPoke())
		{
			MonoSingleton<ChallengeController>.instance.PokeChallenge(challenge);
			Rebuild();
		}
	}

	/// <summary>
	/// Takes a waiting round off the list until the next refresh brings it back.
	/// </summary>
	private void OnClickHide(MenuButton.ClickEvent e)
	{
		if (e.arguments.Count > 0)
		{
			string challengeId = e.arguments[0];
			MonoSingleton<ChallengeController>.instance.GetChallengeList(Challenge.Status.WaitingForOpponent).RemoveAll(c => c.challengeId == challengeId);
			Rebuild();
		}
	}

	private void OnClickProfile(MenuButton.ClickEvent e)
	{
		if (e.arguments.Count > 0)
		{
			PlayerProfilePopup.Show(e.arguments[0]);
		}
	}
}
