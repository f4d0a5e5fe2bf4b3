/*
 * Builds one button per division when the object wakes. On every enable it refreshes each button's
 * lock and completion status, sums completion into an overall fraction and scrolls the strip to
 * the first locked division. Update counts the progress bar and label up toward that fraction
 * after a half-second delay. A click sends the button's index string through OnClickDivision to
 * ClickDivision. ClickDivision has the track checker verify the division before pushing the track
 * menu. Buttons and Divisions.instance.divisions are matched by list index, so that list must keep
 * its order after Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DivisionSelect : Menu {
	[SerializeField]
	DivisionButton divisionButtonPrefab;

	[SerializeField]
	HelpArrow helpArrow;

	[SerializeField]
	Transform divisionsPanel;

	[SerializeField]
	float divisionSpacingX;

	[SerializeField]
	UISprite progressFill;

	[SerializeField]
	UILabel progressLabel;

	[SerializeField]
	UIScrollView scrollView;

	[SerializeField]
	UIGrid grid;

	[SerializeField]
	UIPanel panel;

	/// <summary>
	/// Same order as Divisions.instance.divisions; OnEnable reads both lists with the same index i.
	/// </summary>
	List<DivisionButton> divisionButtons;
	float progress;
	/// <summary>
	/// Value the bar currently shows, climbing toward progress.
	/// </summary>
	float animationProgress;
	/// <summary>
	/// Delay before the bar animates; when the animation ends it is set to exactly 0, so neither
	/// branch in Update runs again.
	/// </summary>
	float timer = 0.5f;

	void Awake() {
		List<DivisionDescriptor> dd = Divisions.instance.divisions;
		divisionButtons = new List<DivisionButton>();
		for(int i = 0; i < dd.Count; i++) {
			DivisionButton db = (DivisionButton) Instantiate(divisionButtonPrefab);

			Transform t = db.button.transform;
			Vector3 p = t.localPosition;
			// Lays the buttons out in a row: with a spacing of 300, the button at index 2 sits at
			// x = 600.
			p.x = i*divisionSpacingX;
			t.localPosition = p;

			db.button.clickTarget = this;
			// The index travels as a string and is parsed back in OnClickDivision.
			db.button.arguments.Add(i.ToString());

			GameObjectTools.AddChild(divisionsPanel, db.transform);
			panel.Refresh();

			divisionButtons.Add(db);

			// Only the first button gets the help arrow, reparented onto it.
			if(i == 0 && helpArrow != null) {
				GameObjectTools.AddChild(db.button.transform, helpArrow.transform);
				helpArrow.SetTargetButton(db.button);
			}

			db.gameObject.SetActive(true);
		}
	}

	protected void OnEnable() {
		int completedTracks = 0;
		int totalTracks = 0;
		DivisionButton firstIncompleteDivision = null;

		Divisions divisions = Divisions.instance;
		for(int i = 0; i < divisionButtons.Count; i++) {
			DivisionDescriptor dd = divisions.divisions[i];
			DivisionButton db = divisionButtons[i];

			divisions.CheckDivisionUnlocked(null, false, false, false, false, dd);

			int dct;
			int dc;
			dd.CountCompletedTracks(out dct, out dc);
			// Each track counts twice, once per completion kind, matching totalTracks below: 10
			// tracks with 6 and 3 completions give 9 of 20, or 45 percent.
			completedTracks += dct + dc;
			db.UpdateStatus(dd, dct, dc);
			totalTracks += dd.tracks.Count * 2;

			// Only the first locked division becomes the scroll target.
			if(firstIncompleteDivision == null && !dd.unlocked) {
				firstIncompleteDivision = db;
			}
		}

		progress = (float) completedTracks / (float) totalTracks;

		// Bar and label restart at zero each time the menu is shown, so the count-up replays.
		progressFill.fillAmount = 0f;
		progressLabel.text = Language.GetTranslatedText("DIVISIONSELECT_PERCENTCOMPLETE", 0);
		animationProgress = 0.1f;
		timer = 0.5f;

		if(firstIncompleteDivision) {
			StartCoroutine(ScrollToItem(firstIncompleteDivision));
		}
	}

	IEnumerator ScrollToItem(DivisionButton item) {
		yield return new WaitForSeconds(0.1f);
		Vector3 itemPos = item.offset.localPosition;
		Vector3 pos = divisionsPanel.localPosition;
		// Centres the item by shifting the panel by the item's position plus the scroll view's own
		// offset: an item at x 600 in a view at x 20 puts the panel at x -620.
		pos.x = -itemPos.x - scrollView.transform.localPosition.x;
		divisionsPanel.transform.localPosition = pos;

		// Make the scroll view recalculate the position of the items.
		// Otherwise it might scroll back to the old position before you are
		// able to drag the view.
		scrollView.Press(true);
		scrollView.Press(false);
		scrollView.RestrictWithinBounds(false);
	}

	protected override void Update() {
		base.Update();

		if(timer > 0f) {
			timer -= Time.deltaTime;
		} else if(timer < 0f) {
			// The step shrinks as the bar nears its target: with progress 0.5, shown 0.1 and a
			// 0.016 s frame it is 0.016*0.5*(5-0.95), about 0.032; near the end the 0.005 floor
			// keeps it moving.
			if(animationProgress < progress) {
				progressFill.fillAmount = animationProgress;
				progressLabel.text = Language.GetTranslatedText("DIVISIONSELECT_PERCENTCOMPLETE", Mathf.RoundToInt(100f*animationProgress));
				animationProgress += Mathf.Max(0.005f, Time.deltaTime*0.5f*(progress/animationProgress - 0.95f));
			} else {
				// Snaps to the exact value, since the last step can overshoot.
				progressFill.fillAmount = progress;
				progressLabel.text = Language.GetTranslatedText("DIVISIONSELECT_PERCENTCOMPLETE", Mathf.RoundToInt(100f*progress));
				animationProgress = progress;
				timer = 0f;
			}
		}
	}

	public override void OnEnter() {
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.division_select.enter." + GameAnalytics.GetGameModeName(), null);
	}

	void OnClickDivision(MenuButton.ClickEvent e) {
		ClickDivision(Int32.Parse(e.arguments[0]));
	}

	/// <summary>
	/// The division becomes current and TrackSelect is pushed only in the success callback; a
	/// failure shows an error with the checker's message.
	/// </summary>
	public void ClickDivision(int index) {
		DivisionDescriptor division = Divisions.instance.divisions[index];
		MonoSingleton<TurboNet>.instance.trackChecker.CheckDivision(
			division,
			delegate() {
				Divisions.instance.currentDivision = division;
				TrackSelect t = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackSelect>();
				MonoSingleton<MenuSystem>.instance.Push(t);
			},
			delegate(string msg) {
				Alert.ShowError(
					Language.GetTranslatedText("DIVISIONSELECT_UNABLETODOWNLOADTRACKS"),
					msg,
					Alert.Type.Ok
				);
			},
			delegate() {}
		);
	}

	protected override void DoContextMenu() {
		MonoSingleton<MenuSystem>.instance.Push("Options");
	}

	protected override void DoNextMenu() {
		// Next-menu input opens the first division.
		ClickDivision(0);
	}
}
