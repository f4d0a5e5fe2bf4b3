/*
 * A matchmaking popup whose Animator flags, Loading and Success, switch between the searching,
 * found-opponent and failed states. SetSuccess shows the opponent's name and fetches their avatar,
 * and Update polls AvatarManager each frame. SetFailure stores a retry callback, which
 * OnClickRetry calls after returning to the loading state. Back handling is disabled, so only Hide
 * removes the popup.
 */
using System;
using UnityEngine;

public class FindingOpponentPopup : Popup
{
	public UILabel nameLabel;

	[SerializeField]
	private UILabel retryLabel;

	public UITexture profilePicture;

	private Animator animator;

	private System.Action onRetry;

	private AvatarManager avatarManager = new AvatarManager();

	protected override void Start()
	{
		base.Start();
		this.animator = base.GetComponent<Animator>();
	}

	public static FindingOpponentPopup Show()
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		FindingOpponentPopup findingOpponentPopup = instance.CreatePopup<FindingOpponentPopup>("FindingOpponent");
		instance.Push(new Popup[]
		{
			findingOpponentPopup
		});
		return findingOpponentPopup;
	}

	private void OnClickRetry()
	{
		this.animator.SetBool("Loading", true);
		// onRetry is assigned only by SetFailure.
		this.onRetry();
	}

	private void OnClickCancel()
	{
		this.Hide();
	}

	public void SetSuccess(Profile profile)
	{
		this.animator.SetBool("Loading", false);
		this.animator.SetBool("Success", true);
		this.nameLabel.text = profile.name;
		this.avatarManager.GetAvatar(profile, delegate(Avatar avatar)
		{
			// The current picture stays when the avatar has no texture.
			if (avatar.texture != null)
			{
				this.profilePicture.mainTexture = avatar.texture;
			}
		});
	}

	public void SetFailure(System.Action onRetry)
	{
		this.onRetry = onRetry;
		this.animator.SetBool("Loading", false);
		this.animator.SetBool("Success", false);
	}

	public void SetRetryCount(int count)
	{
		// A count of 0 blanks the label.
		if (count == 0)
		{
			this.retryLabel.text = string.Empty;
		}
		else
		{
			this.retryLabel.text = Language.GetTranslatedText("FINDOPPONENTPOPUP_RETRY", new object[]
			{
				count
			});
		}
	}

	public void Hide()
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
	}

	protected override void DoBack()
	{
	}

	protected override void OnClickBack()
	{
	}

	protected override void Update()
	{
		base.Update();
		this.avatarManager.Poll();
	}
}
