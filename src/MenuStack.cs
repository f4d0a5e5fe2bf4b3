/*
 * Keeps a stack of menus under an anchor and drives their transitions. Push and Pop call OnExit
 * and OnEnter, animate the outgoing and incoming menus, and wait for the longer animation before
 * calling onFinishedTransition and the caller's callback. Each animation's finish separately
 * activates, deactivates or destroys its menu according to that menu's flags. When a pop empties
 * the stack, lastMenuToPop ties that pop to its finished transition, which hides this object and
 * fires onBecomeEmptyDelegate.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

public class MenuStack : MonoBehaviour {
    private Stack<Menu> menuStack = new Stack<Menu>();

    public UIAnchor anchor;
    /// <summary>
    /// Key passed to MenuStackStash.GetStash, so stacks sharing an identifier share one stash.
    /// </summary>
    public string stashIdentifier;

    /// <summary>
    /// Animated with the menu on the first push onto an empty stack and on the pop that empties it.
    /// </summary>
    [SerializeField] private GameObject[] backgrounds;

    public int Count {
        get { return menuStack.Count; }
    }

    /// <summary>
    /// Set only by a pop that empties the stack; Push clears it, which cancels that pending hide.
    /// </summary>
    private Menu lastMenuToPop;

    public delegate void OnBecomeEmptyDelegate();
    public OnBecomeEmptyDelegate onBecomeEmptyDelegate;

    public delegate void OnFinishedTransitionDelegate();
    public OnFinishedTransitionDelegate onFinishedTransition;

    void Start() {
    }

    public Menu Peek() {
        if (IsEmpty()) {
            return null;
        }

        return menuStack.Peek();
    }

    /// <summary>
    /// Pushes in argument order, so the last menu ends on top and is the only one activated and
    /// entered. The callback gets the top menu once the longer animation finishes, or at once if
    /// neither animates.
    /// </summary>
    public void Push(Action<Menu> onPushFinished, params Menu[] menus) {
        gameObject.SetActive(true);

        float prevAnimDelay = 0;
        ActiveAnimation prevAnim = null;

        float prevLongestAnimLength = 0f;
        if (menuStack.Count > 0) {
            var prevMenu = menuStack.Peek();
            prevMenu.OnExit();
            prevAnim = PlayAnimations(prevMenu, MenuAnimation.Direction.PushOut, 0, out prevLongestAnimLength);
            // The incoming menu's PushIn starts after the outgoing menu's nextMenuAnimationDelay,
            // while the outgoing PushOut starts with no delay.
            prevAnimDelay = prevMenu.nextMenuAnimationDelay;
        }

        var firstPush = menuStack.Count == 0;

        foreach (var menu in menus) {
            menu.gameObject.SetActive(false);
            GameObjectTools.AddChild(anchor.transform, menu.transform);

            menuStack.Push(menu);
        }

        menuStack.Peek().gameObject.SetActive(true);
        menuStack.Peek().OnEnter();

        float longestAnimLength;
        ActiveAnimation animation;

        if (firstPush) {
            var objectsToAnimate = new List<GameObject>(backgrounds);
            objectsToAnimate.Add(menuStack.Peek().gameObject);

            animation = PlayAnimations(menuStack.Peek(), objectsToAnimate.ToArray(), MenuAnimation.Direction.PushIn, prevAnimDelay, out longestAnimLength);
        } else {
            animation = PlayAnimations(menuStack.Peek(), MenuAnimation.Direction.PushIn, prevAnimDelay, out longestAnimLength);
        }

        // Strictly longer wins and ties go to the outgoing animation, so outgoing 0.4 and incoming
        // 0.4 picks the outgoing one.
        var longestAnimation = longestAnimLength > prevLongestAnimLength ? animation : prevAnim;

        lastMenuToPop = null;

        if (longestAnimation == null) {
            OnFinishedTransition(menuStack.Peek());

            if (onPushFinished != null) {
                onPushFinished(menuStack.Peek());
            }
        } else {
            // Peek runs at finish time, so the callback gets whatever is on top at that moment.
            longestAnimation.onFinished.Add(new EventDelegate(delegate {
                OnFinishedTransition(menuStack.Peek());

                if (onPushFinished != null) {
                    onPushFinished(menuStack.Peek());
                }
            }));
        }
    }

    /// <summary>
    /// Unlike Push, the finished transition and the callback receive the popped menu. On an empty
    /// stack it only logs an error, and the callback never runs.
    /// </summary>
    public void Pop(Action<Menu> onPopFinished) {
        if (menuStack.Count <= 0) {
            //Something is seriously wrong if this happens, but this at least ensures the
            //game doesn't crash since anyhow we have no good way to recover here.
            Debug.LogError("Tried to pop an empty menuStack. This is just to avoid crashing but the real problem is somewhere else. If this happens, something is seriously wrong!!!!!!11");
            
            return;
        }

        var prevMenu = menuStack.Pop();
        prevMenu.OnExit();

        prevMenu.onPop?.Invoke();
        
        float prevLongestAnimLength;
        ActiveAnimation prevAnimation;

        if (menuStack.Count == 0) {
            var objectsToAnimate = new List<GameObject>(backgrounds);
            objectsToAnimate.Add(prevMenu.gameObject);

            prevAnimation = PlayAnimations(prevMenu, objectsToAnimate.ToArray(), MenuAnimation.Direction.PopOut, 0, out prevLongestAnimLength);
        }
        else {
            prevAnimation = PlayAnimations(prevMenu, MenuAnimation.Direction.PopOut, 0, out prevLongestAnimLength);
        }

        // Starts below zero so that, with nothing beneath, the popped menu's animation wins the
        // comparison when its length is zero or more.
        float longestAnimLength = -1f;
        ActiveAnimation animation = null;

        if (menuStack.Count > 0) {
            float nextAnimDelay = prevMenu.prevMenuAnimationDelay;
            var nextMenu = menuStack.Peek();
            nextMenu.gameObject.SetActive(true);
            GameObjectTools.AddChild(anchor.transform, nextMenu.transform);
            nextMenu.OnEnter();

            animation = PlayAnimations(nextMenu, MenuAnimation.Direction.PopIn, nextAnimDelay, out longestAnimLength);
        }

        var longestAnimation = longestAnimLength > prevLongestAnimLength ? animation : prevAnimation;

        if (IsEmpty()) {
            lastMenuToPop = prevMenu;
        }

        if (longestAnimation == null) {
            OnFinishedTransition(prevMenu);

            if (onPopFinished != null) {
                onPopFinished(prevMenu);
            }
        } else {
            longestAnimation.onFinished.Add(new EventDelegate(delegate {
                OnFinishedTransition(prevMenu);

                if (onPopFinished != null) {
                    onPopFinished(prevMenu);
                }
            }));
        }
    }

    /// <summary>
    /// Matches the exact runtime type, not subclasses, and returns false with nothing popped if no
    /// menu matches. With A, B, C and C on top, PopUntil&lt;A&gt; pops C and then B, each with its
    /// own animations, and sets menusPopped to 2. onFinished gets A at once, without waiting for
    /// those animations.
    /// </summary>
    public bool PopUntil<UntilThisMenu>(out int menusPopped, Action<Menu> onFinished = null) where UntilThisMenu : Menu {
        var targetType = typeof(UntilThisMenu);
        menusPopped = 0;

        bool targetIsFound = menuStack.Any(m => m.GetType() == targetType);
        if (!targetIsFound) {
            return false;
        }
        
        if (menuStack.Count > 0) {
            while (menuStack.Peek().GetType() != targetType) {
                Pop(null);
                ++menusPopped;
            }

            if (onFinished != null) {
                onFinished(menuStack.Peek());
            }
        }

        return true;
    }

    public bool IsEmpty() {
        return menuStack.Count == 0;
    }

    /// <summary>
    /// Pop returns the top first, so the current top menu is the one kept. Menus below it are
    /// dropped without OnExit or animation, and only those with destroyOnPopOut are destroyed.
    /// </summary>
    public void Collapse() {
        if (menuStack.Count > 0) {
            var bottomMostMenu = menuStack.Pop();

            while (menuStack.Count > 0) {
                var m = menuStack.Pop();

                if (m.destroyOnPopOut) {
                    DestroyImmediate(m.gameObject);
                }
            }

            menuStack.Push(bottomMostMenu);
        }
    }

    /// <summary>
    /// Positions count from the bottom. Inserting X at 1 into A, B, C (C on top) pops C and B,
    /// pushes X, then pushes them back, giving A, X, B, C. A position at or above Count puts the
    /// menu on top, and the menu is not parented or entered.
    /// </summary>
    public void Insert(Menu menu, int stackPosition) {
        if (stackPosition < menuStack.Count) {
            var menuFromStack = menuStack.Pop();
            Insert(menu, stackPosition);
            menuStack.Push(menuFromStack);
        }
        else {
            menuStack.Push(menu);
        }
    }

    /// <summary>
    /// Removes only the topmost menu of type T or a subtype, and OnExit runs only if that menu was
    /// the top. Menus above it are parked in newStack and pushed back in their original order.
    /// </summary>
    public void Remove<T>() where T : Menu {
        var newStack = new Stack<Menu>();

        int n = menuStack.Count;

        for (int i = 0; i < n; ++i) {
            var menu = menuStack.Pop();

            if (menu is T) {

                if (i == 0) {
                    menu.OnExit();
                }

                Destroy(menu.gameObject);

                break;
            }

            newStack.Push(menu);
        }

        while (newStack.Count != 0) {
            menuStack.Push(newStack.Pop());
        }
    }

    private ActiveAnimation PlayAnimations(Menu menu, MenuAnimation.Direction dir, float delay, out float longestAnimLength) {
        return PlayAnimations(menu, new GameObject[] { menu.gameObject }, dir, delay, out longestAnimLength);
    }

    /// <summary>
    /// With animations disabled this returns null with length 0 and applies the direction's end
    /// effect at once; otherwise the effect waits for onFinished.
    /// </summary>
    private ActiveAnimation PlayAnimations(Menu menu, GameObject[] objectsToAnimate, MenuAnimation.Direction dir, float delay, out float longestAnimLength) {
        longestAnimLength = 0f;
        ActiveAnimation animation = null;

        if (menu.enableMenuAnimations) {
            animation = MenuAnimation.PlayAnimations(objectsToAnimate, dir, delay, out longestAnimLength);
        }

        if (animation == null) {
            OnFinishedMenuAnimation(menu, dir);
        } else {
            animation.onFinished.Add(new EventDelegate(delegate {
                OnFinishedMenuAnimation(menu, dir);
            }));
        }

        return animation;
    }

    private void OnFinishedMenuAnimation(Menu menu, MenuAnimation.Direction dir) {
        switch (dir) {
            case MenuAnimation.Direction.PushOut:
                if (menu.deactivateOnPushOut) {
                    menu.gameObject.SetActive(false);
                }
                break;

            case MenuAnimation.Direction.PopIn: {
                    menu.gameObject.SetActive(true);
                    break;
                }

            case MenuAnimation.Direction.PushIn: {
                    break;
                }

            case MenuAnimation.Direction.PopOut:
                if (menu.destroyOnPopOut) {
                    Destroy(menu.gameObject);
                }
                break;
        }
    }

    /// <summary>
    /// The empty-stack hide runs only for the pop that emptied the stack with no push since.
    /// onBecomeEmptyDelegate is cleared after it fires, so it runs once per assignment.
    /// </summary>
    private void OnFinishedTransition(Menu menu) {
        onFinishedTransition();

        if (menu == lastMenuToPop) {
            lastMenuToPop = null;

            if (IsEmpty()) {
                gameObject.SetActive(false);

                if (onBecomeEmptyDelegate != null) {
                    onBecomeEmptyDelegate();
                    onBecomeEmptyDelegate = null;
                }
            }
        }
    }

    public void Stash() {
        MenuStackStash stash = MenuStackStash.GetStash(stashIdentifier);
        stash.Stash(menuStack);
    }

    /// <summary>
    /// Restores through MenuStackStash.Pop, which pushes onto MenuSystem.instance rather than onto
    /// this object.
    /// </summary>
    public void PopStash() {
        MenuStackStash stash = MenuStackStash.GetStash(stashIdentifier);
        stash.Pop();
    }

    public void StartWithExistingMenu(Menu menu) {
        gameObject.SetActive(true);
        menu.OnEnter();
        menuStack.Push(menu);
    }

    public void ToggleBackgrounds() {
        for (int i = 0; i < backgrounds.Length; i++) {
            backgrounds[i].SetActive(!backgrounds[i].activeSelf);
        }
    }
}
