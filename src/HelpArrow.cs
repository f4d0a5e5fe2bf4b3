/*
 * Shows or hides the child named "Arrow" based on per-id seen flags stored in the PrivateProfile
 * singleton under "helparrow" plus id. Awake fills in the default id before OnEnable decides
 * visibility, and Start hooks the click on the target button, which marks the id seen and hides
 * the arrow.
 */
using UnityEngine;

public class HelpArrow : MonoBehaviour {
	[SerializeField]
	private MenuButton targetButton;
	public int ordering = 0;
	public bool ignoreOrdering = false;
	public string id;

	/// <summary>
	/// Clears the listener on the previous button first, so only the current target reaches
	/// OnTargetButtonClicked.
	/// </summary>
	public void SetTargetButton(MenuButton target){
		if(targetButton != null){
			targetButton.clickListener = null;
		}
			
		targetButton = target;

		if(targetButton != null){
			targetButton.clickListener = OnTargetButtonClicked;
		}
	}

	private GameObject m_theArrow;


	public GameObject theArrow{
		get{
			if(m_theArrow == null){
				var found = transform.Find("Arrow");
				m_theArrow = found != null ? found.gameObject : null;
			}

			return m_theArrow;
		}
	}
	
	private static string seenId = "helparrow";

	void Awake(){
		if(ordering < 0) {
			Debug.LogError(
				"UI Help Arrows must have positive ordering: " + ordering +
				" (on " + transform.parent.gameObject.name + ")");
		}

		if(ignoreOrdering) {
			// Negate the ordering number
			ordering = -ordering;
		}

		if (string.IsNullOrEmpty(id)) {
			id = ordering.ToString();
		}
	}

	void Start() {
		SetTargetButton(targetButton);
	}

	void OnEnable(){
		EnableInTurn();
	}

	void DisableIfSeen(){
		if (IsSeen(id)) {
			Hide();
		} else {
			Show();
		}
	}

	void EnableInTurn(){
		// For example, ordering 2 needs ids "1" and "0" seen; for ordering 0 the loop starts at -1
		// and checks nothing.
		bool allSeen = ignoreOrdering || IsAllSeen(ordering-1);

		if (allSeen && !IsSeen(id)) {
			Show();
		} else {
			Hide();
		}
	}

	static bool IsAllSeen(int upTo){
		for(int i = upTo; i >= 0; i--) {
			if(!IsSeen(i + "")) {
				return false;
			}
		}

		return true;
	}

	private void OnTargetButtonClicked(MenuButton button) {
		if (!IsSeen(id)) {
			MarkAsSeen();
			Hide();
		}
	}

	static bool IsSeen(string id){
		return MonoSingleton<PrivateProfile>.instance.HasSeen(seenId + id);
	}

	void MarkAsSeen(){
		MonoSingleton<PrivateProfile>.instance.DidSee(seenId + id, true);
	}

	void Show(){
		if (theArrow != null) theArrow.SetActive (true);
	}

	void Hide(){
		if (theArrow != null) theArrow.SetActive (false);
	}
}
