using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Picks the opponent of a new match: a recent opponent, a followed player, a player found by
/// username, or a random match. One row per candidate is cloned from the row template; a row's
/// button carries the candidate's index.
/// </summary>
public class PVPChooseOpponent : Menu
{
	[SerializeField]
	private UILabel opponentTemplate;

	[SerializeField]
	private UIGrid grid;

	[SerializeField]
	private UIInput usernameInput;

	[SerializeField]
	private GameObject activityIndicator;

	private readonly List<Challenge.User> opponents = new List<Challenge.User>();
	private Action<Challenge.User> onSelectOpponent;
	private Action onRandomOpponent;
	private AuthenticatedClient client;
	private int pendingRequests;

	private void Awake()
	{
		opponentTemplate.gameObject.SetActive(false);
	}

	/// <summary>
	/// The challenges menu gives the recent opponents; the followed players are fetched from the
	/// server and added as they arrive.
	/// </summary>
	public void Init(PvPChallengesMenu challengesMenu, Action<Challenge.User> onSelectOpponent, Action onRandomOpponent)
	{
		this.onSelectOpponent = onSelectOpponent;
		this.onRandomOpponent = onRandomOpponent;
		if (challengesMenu != null)
		{
			challengesMenu.recentOpponents.ForEach(Add);
		}
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		if (!turboNet.IsAuthenticated())
		{
			return;
		}
		client = turboNet.InstantiateAuthenticatedClient();
		if (turboNet.followManager == null)
		{
			return;
		}
		foreach (string userId in turboNet.followManager.userIds)
		{
			if (opponents.Exists(o => o.userId == userId))
			{
				continue;
			}
			pendingRequests++;
			client.GetUserWithId(userId, data =>
			{
				pendingRequests--;
				Add(new Challenge.User(data));
			}, (status, message) => pendingRequests--);
		}
	}

	private void Add(Challenge.User user)
	{
		if (opponents.Exists(o => o.userId == user.userId))
		{
			return;
		}
		GameObject row = (GameObject)Instantiate(opponentTemplate.gameObject);
		row.SetActive(true);
		GameObjectTools.AddChild(grid.transform, row.transform);
		row.GetComponent<UILabel>().text = string.IsNullOrEmpty(user.username) ? user.name : user.username;
		AddButton(row, "Opponent", opponents.Count.ToString());
		opponents.Add(user);
		grid.Reposition();
	}

	protected override void Update()
	{
		base.Update();
		if (client != null)
		{
			client.Poll();
		}
		activityIndicator.SetActive(pendingRequests > 0);
	}

	private void OnClickOpponent(MenuButton.ClickEvent e)
	{
		int index;
		if (e.arguments.Count > 0 && int.TryParse(e.arguments[0], out index) && index >= 0 && index < opponents.Count)
		{
			onSelectOpponent(opponents[index]);
		}
	}

	private void OnClickRandom()
	{
		onRandomOpponent();
	}

	/// <summary>
	/// Challenges the player with the typed username, when there is one (and it is not the player).
	/// </summary>
	private void OnClickSearch()
	{
		string username = usernameInput.value.Trim();
		if (username.Length == 0 || client == null)
		{
			return;
		}
		pendingRequests++;
		client.GetUserWithUsername(username, data =>
		{
			pendingRequests--;
			if (data.userId == PublicProfile.GetMe().userId)
			{
				Alert.Show(Language.GetTranslatedText("PVPCHOOSEOPPONENT_NOTYOURSELF"));
				return;
			}
			onSelectOpponent(new Challenge.User(data));
		}, (status, message) =>
		{
			pendingRequests--;
			Alert.Show(Language.GetTranslatedText("PVPCHOOSEOPPONENT_NOTFOUND", username));
		});
	}

	/// <summary>
	/// Leaving goes through the challenge flow, which returns to the challenges menu.
	/// </summary>
	protected override void OnClickBack()
	{
		MonoSingleton<ChallengeController>.instance.TransitionBack();
	}
}
