/*
 * Shows a long list with a fixed pool of recycled objects: three pages of itemsPerPage items each,
 * covering item indices firstIndex (inclusive) to lastIndex (exclusive). Init must run after
 * populateItems is set; it sizes a page from the panel and fills the pages. While the view is
 * dragged, Update moves the first page to the end (or the last page to the front) and refills it
 * through populateItems. It renames every item so the alphabetically sorted grid puts them in
 * index order, then shifts the panel by one page so the content does not jump. JumpToItem rebuilds
 * the window around a given index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(UIPanel))]
public class InfiniteScroll : MonoBehaviour {
	private const int numberOfPages = 3;

	[SerializeField]
	private GameObject itemTemplate;
	[SerializeField]
	private UIGrid.Arrangement arrangement;
	[SerializeField]
	private Vector2 cellSize;
	[SerializeField]
	private UIProgressBar scrollBar;

	/// <summary>
	/// Called when loading or reloading the List
	/// </summary>
	/// <value>
	/// <para>A Func delegate taking the following args: int startIndex, int max, List of GameObjects</para>
	/// <para>- startIndex: The item index from which we want to start filling</para>
	/// <para>- max: The maximum amount items that we need to fill</para>
	/// <para>- the List of GameObjects to fill</para>
	/// <para>The Func should return the number of items filled</para>
	/// </value>
	public Func<int, int, List<GameObject>, int> populateItems;
	/// <summary>
	/// Needs to be filled so that the script references to it
	/// to decide whether the List persists
	/// </summary>
	[HideInInspector] public int totalNumberOfItems;

	public int firstIndex { get; private set; }
	public int lastIndex { get; private set; }
	public UIScrollView scrollView { get; private set; }

	private UIGrid grid;
	private UIPanel panel;
	private List<List<GameObject>> pages;
	private int itemsPerPage = 0;
	/// <summary>
	/// Absolute page number (item index / itemsPerPage) currently under the view, not a position in
	/// pages; Update compares it with the visible page.
	/// </summary>
	private int currentPage = 1;

	private void Awake() {
		panel = GetComponent<UIPanel>();
		scrollView = gameObject.AddComponent<UIScrollView>();
		grid = NGUITools.AddChild<UIGrid>(gameObject);
		// Alphabetic sorting, together with the zero-padded names from SortItems, is what puts the
		// grid in item-index order.
		grid.sorting = UIGrid.Sorting.Alphabetic;
		grid.cellWidth = cellSize.x;
		grid.cellHeight = cellSize.y;
		grid.arrangement = arrangement;
	}

	private void Start() {
		itemTemplate.SetActive(false);
	}

	public GameObject GetItem(int index) {
		if (index < firstIndex || index >= lastIndex) return null;

		// For example, with 5 per page, firstIndex 10 and index 17: page 1, subIndex 2. An index
		// inside the window may still be an inactive item that was left unfilled.
		int page = (index - firstIndex) / itemsPerPage;
		int subIndex = (index - firstIndex) % itemsPerPage;

		return pages[page][subIndex];
	}

	public void UpdateItems(Action<GameObject> action) {
		if (pages == null) return;

		for (int j = 0; j < numberOfPages; j++) {
			for (int i = 0; i < itemsPerPage; i++) {
				action(pages[j][i]);
			}
		}
	}

	public void Init() {
		if(arrangement == UIGrid.Arrangement.Vertical) {
			scrollView.movement = UIScrollView.Movement.Vertical;
			// Rounded up so a page spans at least the whole view; for example, height 500 and cell
			// 120 give 5 items.
			itemsPerPage = Mathf.CeilToInt(panel.height / cellSize.y);
		} else {
			scrollView.movement = UIScrollView.Movement.Horizontal;
			itemsPerPage = Mathf.CeilToInt(panel.width / cellSize.x);
		}

		// Create game objects
		if (pages == null) {
			pages = new List<List<GameObject>>();
		}

		// The pool is kept across Init calls; items are created only when itemsPerPage has grown.
		for (int j = 0; j < numberOfPages; j++) {
			if (j >= pages.Count) {
				pages.Add(new List<GameObject>());
			}
			for (int i = pages[j].Count; i < itemsPerPage; i++) {
				GameObject go = CreateItem();
				pages[j].Add(go);
			}
		}

		Clear();

		// Fill Items
		currentPage = 1;
		firstIndex = 0;
		lastIndex = firstIndex + (itemsPerPage * numberOfPages);

		// Unlike RepopulatePages, this loop ignores the returned count and activates nothing, so
		// items stay hidden unless populateItems activates them.
		for (int j = 0; j < numberOfPages && populateItems != null; j++) {
			populateItems(itemsPerPage * j, itemsPerPage, pages[j]);
		}
		SortItems();

		if (scrollBar != null) {
			scrollBar.alpha = 0;
		}
	}

	/// <summary>
	/// Needs pages to exist, so Init must already have run.
	/// </summary>
	public void Clear() {
		for (int j = 0; j < numberOfPages; j++) {
			for (int i = 0; i < itemsPerPage; i++) {
				GameObject go = pages[j][i];
				go.SetActive(false);
			}
		}
		JumpToTop();
	}

	public void JumpToTop(){
		float adjustment = -0;
		if(arrangement == UIGrid.Arrangement.Vertical) {
			// In the vertical case this sets clipOffset.y to 0 and moves the panel by the same
			// amount; horizontally the adjustment is 0 and nothing moves.
			adjustment = panel.clipOffset.y;
		}
		AdjustScrollPosition(adjustment);
	}

	public void JumpToItem(int index){
		if (populateItems == null) {
			return;
		}

		bool isHorizontal = arrangement == UIGrid.Arrangement.Horizontal;

		bool isEmpty = (totalNumberOfItems == 0);

		// Index of the last page, for example 23 items at 5 per page gives 4; an empty total is
		// treated as unbounded.
		int maxPage = isEmpty ? int.MaxValue : (totalNumberOfItems-1) / itemsPerPage;

		float offset, cellSpan, visibleSpan, minOffset, totalSpan, aligmentOffset;
		int goalPage;
		Vector3 panelPosition = panel.transform.localPosition;

		if (isHorizontal) {
			cellSpan = cellSize.x;
			offset = index * cellSpan;
			totalSpan = cellSpan * totalNumberOfItems - panel.width / 2 - cellSpan / 2;
			visibleSpan = (panel.width - cellSpan) / 2;
			minOffset = Mathf.Clamp(offset,visibleSpan, isEmpty ? float.MaxValue : totalSpan);
			goalPage = Mathf.FloorToInt((minOffset + cellSpan / 2) / (cellSpan * itemsPerPage));
			aligmentOffset = panelPosition.x + panel.clipOffset.x;
		}
		else {
			cellSpan = cellSize.y;
			offset = index * cellSpan - (panel.height - cellSpan) / 2;
			totalSpan = cellSpan * totalNumberOfItems - panel.height;
			visibleSpan = 0;
			minOffset = Mathf.Clamp(offset, visibleSpan, isEmpty ? float.MaxValue : totalSpan);
			// Vertical example with cell 100, panel 500 (5 per page), 30 items and index 20:
			// offset 1800 centres the item, the clamp range is 0..2500, and goalPage =
			// floor((1800+250)/500) = 4.
			goalPage = Mathf.FloorToInt((minOffset + panel.height / 2) / (cellSpan * itemsPerPage));
			aligmentOffset = panelPosition.y + panel.clipOffset.y;
		}

		// The window starts one page before the goal page, and one further back when the goal is
		// the last page, so the three pages still end at the list's end. In the example, first is
		// 3, firstIndex 15 and pageOffset 300.
		int first = goalPage > 0 ? goalPage - 1 : 0;
		if (goalPage == maxPage && first > 0) {
			first--;
		}
		firstIndex = first * itemsPerPage;
		lastIndex = firstIndex + (itemsPerPage * numberOfPages);
		float pageOffset = minOffset - firstIndex * cellSpan;

		Vector2 clipOffset = panel.clipOffset;
		if (isHorizontal) {
			clipOffset.x = pageOffset;
			panelPosition.x = aligmentOffset - clipOffset.x;
		} else {
			clipOffset.y = -pageOffset;
			panelPosition.y = aligmentOffset - clipOffset.y;
		}
		panel.clipOffset = clipOffset;
		panel.transform.localPosition = panelPosition;
		// Keeps Update from treating the first or last page as a move. In the example this gives
		// 4, which matches the visible page Update computes: 3 + floor((250+300)/500).
		currentPage = Mathf.Clamp(goalPage, 1, maxPage-1);

		RepopulatePages();
	}

	public void RepopulatePages() {
		for (int j = 0; j < numberOfPages && populateItems != null; j++) {
			int count = populateItems(firstIndex + (itemsPerPage * j), itemsPerPage, pages[j]);
			for (int i = 0; i < pages[j].Count; i++) {
				// Slots past the returned count are hidden, which covers a short last page.
				bool isItem = i < count;
				pages[j][i].gameObject.SetActive(isItem);
			}
		}
		SortItems();
		panel.SetDirty();
		UpdateScrollBar();
	}

	private void AdjustScrollPosition(float adjustment) {
		Vector2 offset = panel.clipOffset;
		Vector3 position = panel.transform.localPosition;

		if(arrangement == UIGrid.Arrangement.Vertical) {
			// NGUI scrolls by moving the panel and its clip offset in opposite directions, so the
			// two changes cancel on screen.
			offset.y -= adjustment;
			position.y += adjustment;
		} else {
			offset.x += adjustment;
			position.x -= adjustment;
		}

		panel.clipOffset = offset;
		panel.transform.localPosition = position;
	}

	private void SortItems() {
		var i = firstIndex;
		foreach (var page in pages) {
			foreach (var go in page) {
				// For example, firstIndex 15 gives "Item000015", "Item000016" and so on, in pages
				// list order.
				go.name = string.Format("Item{0:000000}", i);
				i++;
			}
		}

		grid.Reposition();
	}

	private void Update() {
		if (populateItems == null) {
			return;
		}

		float momentum = arrangement == UIGrid.Arrangement.Vertical ?
			scrollView.currentMomentum.y :
		-scrollView.currentMomentum.x;

		float pageSpace;
		int currentVisiblePage;
		int firstPage = firstIndex / itemsPerPage;
		if (arrangement == UIGrid.Arrangement.Vertical) {
			pageSpace = cellSize.y * itemsPerPage;
			currentVisiblePage = firstPage + Mathf.FloorToInt((panel.height/2 - panel.clipOffset.y) / pageSpace);
		} else {
			pageSpace = cellSize.x * itemsPerPage;
			currentVisiblePage = firstPage + Mathf.FloorToInt((cellSize.x/2 + panel.clipOffset.x) / pageSpace);
		}

		int maxPage = totalNumberOfItems > 0 ? (totalNumberOfItems-1) / itemsPerPage : 0;
		bool isEmpty = totalNumberOfItems == 0;

		// Nothing is recycled on page 0 or the last page, because the window already reaches that
		// end of the list.
		if (currentVisiblePage != currentPage && currentVisiblePage > 0 &&
			(currentVisiblePage < maxPage || isEmpty)
			) {
			{ int iterations = 0;
				// Each pass advances currentPage, so the loop stops when it reaches the visible
				// page. The 50-iteration cap limits the work done in one frame.
				while ((isEmpty || lastIndex < totalNumberOfItems) &&
					currentVisiblePage > currentPage && momentum > 0 && iterations < 50) {
					var first = pages.First();
					int count = populateItems(lastIndex, itemsPerPage, first);
					// A forward page may be short (the end of the list) but never empty.
					var allFine = count > 0 && count <= itemsPerPage;

					if (!allFine) {
						Debug.LogError("populateItems callback behaves incorrectly! returned: " + count +
							" expected something between 1 and " + itemsPerPage);
					} else {
						// Hide not used items (needed when using grid)
						for (var i = 0; i < first.Count; i++) {
							var isItem = i < count;
							first[i].gameObject.SetActive(isItem);
						}

						pages.Add(first);
						pages.RemoveAt(0);
						firstIndex += itemsPerPage;
						lastIndex += itemsPerPage;
						SortItems();
						// The grid now starts one page later, so moving the panel back by one page
						// keeps the visible items where they were.
						AdjustScrollPosition(-pageSpace);
						panel.SetDirty();
						currentPage++;
					}
					iterations++;
				}
			}
			{ int iterations = 0;
				while (firstIndex >= itemsPerPage &&
					currentVisiblePage < currentPage && momentum < 0 && iterations < 50) {
					var last = pages.Last();
					int count = populateItems(firstIndex - itemsPerPage, itemsPerPage, last);
					// Pages before the window are always full, so anything other than a full page
					// counts as an error.
					var allFine = count == itemsPerPage;

					if (!allFine) {
						Debug.LogError("populateItems callback behaves incorrectly! returned: " + count
							+ " expected: " + itemsPerPage);
					} else {
						for (var i = 0; i < last.Count; i++) {
							last[i].gameObject.SetActive(true);
						}

						pages.Insert(0, last);
						pages.RemoveAt(numberOfPages);
						firstIndex -= itemsPerPage;
						lastIndex -= itemsPerPage;
						SortItems();
						AdjustScrollPosition(pageSpace);
						panel.SetDirty();
						currentPage--;
					}
					iterations++;
				}
			}
		}

		UpdateScrollBar();
	}

	private void UpdateScrollBar() {
		if (scrollBar != null) {
			float maxOffset = totalNumberOfItems * cellSize.y - panel.height;
			float offset = firstIndex * cellSize.y - panel.clipOffset.y;
			scrollBar.alpha = 1;
			// Fraction scrolled; for example, 30 items at 100 with a 500 panel, firstIndex 15 and
			// clipOffset.y -300 give 1800/2500 = 0.72.
			scrollBar.value = offset/maxOffset;
		}
	}

	private GameObject CreateItem() {
		var obj = (GameObject)Instantiate(itemTemplate);
		GameObjectTools.AddChild(grid.transform, obj.transform);

		// Dragging over an item then moves this scroll view.
		var dragScrollView = obj.GetComponent<UIDragScrollView>() ?? obj.AddComponent<UIDragScrollView>();
		dragScrollView.scrollView = scrollView;

		obj.SetActive(false);
		return obj;
	}
}
