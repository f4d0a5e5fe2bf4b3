/// <summary>
/// Shows an opponent's name and avatar with a follow button; the avatar arrives through a callback
/// while Update polls the avatar manager every frame.
/// </summary>
public class FrequentOpponentPopup : Popup {

	public UILabel username;

	public UISprite picture;

	private string opponentId;

	private AvatarManager avatarManager = new AvatarManager();

	public void Initialize(Profile opponent) {
		opponentId = opponent.userId;
		username.text = opponent.name;
		// A missing texture leaves the sprite unchanged.
		avatarManager.GetAvatar(opponent, (avatar) => {
			if (avatar.texture != null) {
				AvatarManager.SetPicture(avatar.texture, picture, null);
			}
		});
	}

	private void OnClickFollow() {
		// The popup closes before the follow request is sent, and no result callbacks are passed.
		DoBack();
		MonoSingleton<TurboNet>.instance.followings.Follow(opponentId, null, null);
	}

	protected override void Update() {
		base.Update();
		avatarManager.Poll();
	}

}
