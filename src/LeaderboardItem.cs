/*
 * One leaderboard row. Each identity setter stores its value and writes it into a fixed argument
 * slot on the row's MenuButtons. Play and watch receive slots 0 to 9, delete receives 0 to 2, and
 * profile receives only 0. The type and rank setters also restyle the row. SetNameAndTime fills
 * and lays out the labels, and SetPicture swaps the loading spinner for the avatar. The class is
 * marked ExecuteInEditMode, so Awake's spinner setup also runs in the editor.
 */
using UnityEngine;

[ExecuteInEditMode()]
public class LeaderboardItem : MonoBehaviour {
	[SerializeField] private UILabel rankLabel;
	[SerializeField] private UILabel usernameLabel;
	[SerializeField] private UILabel nameLabel;
	[SerializeField] private UILabel timeLabel;
	[SerializeField] private UILabel totalLabel;
	[SerializeField] private MenuButton playButton;
	[SerializeField] private MenuButton watchButton;
	[SerializeField] private MenuButton deleteButton;
	[SerializeField] private MenuButton profileButton;
	[SerializeField] private GameObject pictureSpinner;
	public GameObject picture;
	[SerializeField] private UIButtonColor UIwatchButton;
	[SerializeField] private GameObject meBackground;
	[SerializeField] private UISprite separatorBackground;
	[SerializeField] private Vector3 usernamePosition;
	[SerializeField] private Vector3 namePosition;

	private string m_userId;
	private string m_realName;
	private string m_username;
	private ItemType m_type;
	private bool m_hasScore = false;
	private long? m_score = null;
	private string m_facebookId;
	private string m_twitterId;
	private string m_twitterHandle;
	private bool m_isFriend;
	private uint m_rank;

	// Primary key
	public string id {
		// Returns the first non-null of userId, facebookId, twitterId and twitterHandle; an empty
		// string still counts as present.
		get {
			if (userId != null) return userId;
			if (facebookId != null) return facebookId;
			if (twitterId != null) return twitterId;
			if (twitterHandle != null) return twitterHandle;
			return null;
		}
	}

	public string userId {
		set {
			m_userId = value;
			playButton.SetArgument(0, value);
			watchButton.SetArgument(0, value);
			deleteButton.SetArgument(0, value);
			profileButton.SetArgument(0, value);
		}
		get { return m_userId; }
	}
	public string realName {
		set {
			m_realName = value;
			playButton.SetArgument(1, value);
			watchButton.SetArgument(1, value);
			deleteButton.SetArgument(1, value);
		}
		get { return m_realName; }
	}
	public string username {
		set {
			m_username = value;
			playButton.SetArgument(2, value);
			watchButton.SetArgument(2, value);
			deleteButton.SetArgument(2, value);
		}
		get { return m_username; }
	}
	public ItemType type {
		set {
			m_type = value;
			playButton.SetArgument(3, value.ToString());
			watchButton.SetArgument(3, value.ToString());
			// Reads the getter, which already returns the new value because m_type is assigned
			// first.
			meBackground.gameObject.SetActive(type == ItemType.MYSELF);

            if(value == ItemType.MYSELF) {
                rankLabel.color = Color.black;
                usernameLabel.color = Color.black;
                nameLabel.color = Color.black;
                timeLabel.color = Color.black;
                totalLabel.color = Color.black;
				// Only the MYSELF branch touches the separator. If rank is set after type, its
				// odd/even rule decides the separator instead.
				separatorBackground.enabled = false;
            }
            else {
				totalLabel.color = Color.white;
                rankLabel.color = Color.white;
                usernameLabel.color = Color.white;
                nameLabel.color = Color.white;
                timeLabel.color = Color.white;
            }
		}
		get { return m_type; }
	}
	private bool hasScore {
		set {
			m_hasScore = value;
			playButton.SetArgument(4, value.ToString());
			watchButton.SetArgument(4, value.ToString());
		}
		get {
			return m_hasScore;
		}
	}
	public long? score { // nullable
		set {
			m_score = value;
			if (value != null) {
				hasScore = true;
				playButton.SetArgument(5, value.ToString());
				watchButton.SetArgument(5, value.ToString());
			}
			else {
				// A null score clears hasScore but leaves slot 5 with whatever it held before.
				hasScore = false;
			}
		}
		get { return m_score; }
	}
	public string facebookId {
		set {
			m_facebookId = value;
			playButton.SetArgument(6, value);
			watchButton.SetArgument(6, value);
		}
		get { return m_facebookId; }
	}
	public string twitterId {
		set {
			m_twitterId = value;
			playButton.SetArgument(7, value);
			watchButton.SetArgument(7, value);
		}
		get { return m_twitterId; }
	}
	public string twitterHandle {
		set {
			m_twitterHandle = value;
			playButton.SetArgument(8, value);
			watchButton.SetArgument(8, value);
		}
		get { return m_twitterHandle; }
	}
	public bool isFriend {
		set {
			m_isFriend = value;
			playButton.SetArgument(9, value.ToString());
			watchButton.SetArgument(9, value.ToString());
		}
		get { return m_isFriend; }
	}
	public uint rank{
		set {
			m_rank = value;
			rankLabel.text = m_rank.ToString();
			rankLabel.MarkAsChanged();

			// Zero padding makes string order follow rank order; for example, rank 42 becomes
			// "Score 00000042".
			gameObject.name = string.Format ("Score {0:D8}", m_rank);
			// Even ranks show the separator and odd ranks hide it, so rows alternate.
			if(m_rank % 2 == 0) {
				separatorBackground.enabled = true;
			}
			else {
				separatorBackground.enabled = false;
			}
		}
		get { return m_rank; }
	}

	public int pictureWidth {
		get {
			// Needs a UIWidget on picture.
			return picture.GetComponent<UIWidget>().width;
		}
	}

	public int pictureHeight {
		get {
			return picture.GetComponent<UIWidget>().height;
		}
	}

	private void Awake(){
		// The spinner stays visible until SetPicture receives a non-null texture.
		pictureSpinner.SetActive (true);
		picture.SetActive (false);
	}

	public bool playButtonEnabled {
		set { playButton.gameObject.SetActive(value); }
		get { return playButton.gameObject.activeSelf; }
	}

	public bool watchButtonEnabled {
		set { watchButton.gameObject.SetActive(value); }
		get { return watchButton.gameObject.activeSelf; }
	}

	public bool deleteButtonEnabled {
		set { deleteButton.gameObject.SetActive(value); }
		get { return deleteButton.gameObject.activeSelf; }
	}
		
	public void SetNameAndTime(
		string name,
		string username, 
		float? time,
		bool showNotPlayedYet,
		uint maxNameLength = uint.MaxValue,
		bool showTotal = false)
	{
		realName = name;
		this.username = username;

		bool showName = !string.IsNullOrEmpty(name);

		// With no username, the real name goes into the username label and the name line is
		// hidden. The translated missing-nickname text is used only when name is null; an empty
		// name shows empty.
		if (string.IsNullOrEmpty(username)) {
			showName = false;
			usernameLabel.text = name == null ? 
				Language.GetTranslatedText("TRACKLEADERBOARD_MISSINGNICKNAME") :
				name;
		}
		else {
			usernameLabel.text = username;
		}

		// When hidden, nameLabel keeps its previous text.
		if (showName) {
			nameLabel.text = name;
		}

		bool showTimeLabel = true;
		// A valid time is formatted; otherwise the not-played-yet text is shown if requested, and
		// failing that the time label is hidden.
		if (RaceTimeUtil.IsValid(time)) {
			string nickName = RaceTimeUtil.FormatTime(time, "N/A");
			timeLabel.text = nickName;
		} else if(showNotPlayedYet) {
			timeLabel.text = Language.GetTranslatedText("TRACKLEADERBOARD_NOTPLAYEDYET");
		} else {
			showTimeLabel = false;
		}

		nameLabel.gameObject.SetActive(showName);
		timeLabel.gameObject.SetActive(showTimeLabel);
		totalLabel.gameObject.SetActive(showTotal);

		var timeLabelPos = timeLabel.transform.localPosition;
		// The time column moves right to 300 when the total column is shown, and sits at 168
		// otherwise.
		timeLabelPos.x = showTotal ? 300 : 168;
		timeLabel.transform.localPosition = timeLabelPos;

		if(showName) {
			nameLabel.transform.localPosition = namePosition;
			usernameLabel.transform.localPosition = usernamePosition;
		} else {
			// With no second line, the username is centred vertically at y 0, keeping
			// usernamePosition's x and z.
			var pos = usernamePosition;
			pos.y = 0;
			usernameLabel.transform.localPosition = pos;
		}
	}

	public void SetPicture(Texture2D texture) {
		AvatarManager.SetPicture(texture, picture.GetComponent<UISprite>(), null);
		// A null texture shows the spinner again in place of the picture.
		picture.SetActive(texture != null);
		pictureSpinner.SetActive(texture == null);
	}

	public enum ItemType {
		MYSELF = 0,
		FACEBOOK_FRIEND = 1,
		TWITTER_FOLLOWING = 2,
		OTHER = 3
	}
}
