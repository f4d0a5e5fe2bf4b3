using UnityEngine;

//Used by the Sponsor screen of the end of Season dialog that auto scrolls through sponsors

[UnityEngine.RequireComponent(typeof(UIGrid))]
public class SpringToItem : MonoBehaviour {
    public float autoScrollToNextAfterTime;

    private bool isPressed;
    private float notPressedForTime;

	//This script causes the scroll to slowly ease to the closest spot to a cell edge
    private void OnDragEnd() {
		var scroller = NGUITools.FindInParents<UIScrollView> (transform);

		//Round off to nearest cell point
		float scrollX = scroller.transform.localPosition.x;

		//Round off position to nearest cell
		UIGrid grid = GetComponent<UIGrid>();
		float cellSize = grid.cellWidth;

		// Snaps to a multiple of cellWidth. With a cell of 200, x = -290 becomes -200.
		scrollX = Mathf.RoundToInt((scrollX / cellSize)) * cellSize;

		SpringPanel.Begin(scroller.panel.gameObject, new Vector3(scrollX, 0f,0f), 12);
    }

    //Track whether touched or not for auto scrolling
    private void OnPress(bool isPressed) {
        this.isPressed = isPressed;
    }

	void Update() {
        // The timer is frozen while a popup or menu is transitioning.
        bool transitioning = (MonoSingleton<PopupSystem>.instance.IsTransitioning() || MonoSingleton<MenuSystem>.instance.IsTransitioning());

        //Auto-Scroll if not touched and if the time is above zero
        if(autoScrollToNextAfterTime > 0f && !transitioning) {
            //Increment or reset time without action
            if(isPressed) {
                notPressedForTime = 0;
            } else {
                notPressedForTime += RealTime.deltaTime;
            }
            
            //If time has exceeded variable then scroll to next
            if(notPressedForTime > autoScrollToNextAfterTime)  {
                notPressedForTime = 0;

                var scroller = NGUITools.FindInParents<UIScrollView> (transform);

                //Round off to nearest cell point
                float scrollX = scroller.transform.localPosition.x;

                //Round off position to nearest cell
                UIGrid grid = GetComponent<UIGrid>();
                float cellSize = grid.cellWidth;

				// Moves one cell left, which is the next item. The result is then snapped to the
				// grid.
				scrollX -= cellSize;

                scrollX = Mathf.RoundToInt((scrollX / cellSize)) * cellSize;

                // Past the last child, it wraps to the first. With 4 children, -800 / 200 = 4 > 3
                // gives 0.
                if(-scrollX / cellSize > grid.transform.childCount - 1) {
                    scrollX = 0;
                }

                SpringPanel.Begin(scroller.panel.gameObject, new Vector3(scrollX, 0f,0f), 4);
            }
        }
        
    }
}
