/*
 * Paged tutorial. Entering it shows page 0 with only the Next button. Each Next click shows the
 * following page, and on the last page Exit replaces Next. A click there closes the popup.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialPopup : Popup 
{
	public List<GameObject> tutorialPages;
	public GameObject nextButton;
	public GameObject exitButton;

	int curPage;

	void Reset()
	{
		for (int i = 0; i < tutorialPages.Count; i++)
		{
			tutorialPages[i].SetActive(i == 0);
		}

		nextButton.SetActive(true);
		exitButton.SetActive(false);

		curPage = 0;
	}
	
	public override void OnEnter()
	{
		Reset();
	}

	private void OnClickNext()
	{
		// Advances only while a later page exists. For example, with 3 pages, clicks move 0 to 1
		// to 2.
		if (curPage < tutorialPages.Count - 1)
		{
			tutorialPages[curPage].SetActive(false);
			curPage++;
			tutorialPages[curPage].SetActive(true);
			// Next is hidden and Exit shown only once the last page is reached.
			nextButton.SetActive(curPage < tutorialPages.Count - 1);
			exitButton.SetActive(curPage == tutorialPages.Count - 1);
		}
		else
		{
			DoBack();
		}
	}
}
