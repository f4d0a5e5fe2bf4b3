/*
 * Turns NGUI input messages on a widget into named messages sent to a ClickTarget found on this
 * object or its nearest ancestor. A click sends "OnClick" plus functionName with a ClickEvent
 * holding the button's string arguments. Hover and press use optional suffixes, and clickSound
 * picks whether the menu click plays on press, on click or not at all. Press and drag are also
 * forwarded to a redirected scroll view, so dragging over the button still scrolls its list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

[ExecuteInEditMode]
public class MenuButton : MonoBehaviour
{
    public string functionName;
    public string onHoverFunctionNameSuffix;
    public string onPressFunctionNameSuffix;
    public List<string> arguments = new List<string>();
    public ClickTarget clickTarget;
    public ClickSound clickSound;
    public RedirectInput redirectInput;
    /// <summary>
    /// Called with this button on every click that passes the target and functionName checks.
    /// </summary>
    public Action<MenuButton> clickListener;

    private bool isPressing;

    /// <summary>
    /// Scroll view that receives this button's press and drag; scrollView takes precedence over
    /// infiniteScrollView's own scroll view.
    /// </summary>
    [Serializable]
    public class RedirectInput
    {
        public InfiniteScroll infiniteScrollView;
        public UIScrollView scrollView;
    }

    private void Start()
    {
        // A target assigned in the inspector is kept; otherwise the search walks up the parents
        // and may leave it null.
        if (clickTarget == null)
            clickTarget = GetComponentBackwards<ClickTarget>(gameObject);
    }

    public void SetArgument(int index, string arg)
    {
        // Pads the list with arg itself until index exists, so gap slots get the same value: with
        // an empty list and index 2, three copies are added and slot 2 is then set.
        while (arguments.Count < index + 1)
            arguments.Add(arg);

        arguments[index] = arg;
    }

    private void OnHover(bool isOver)
    {
        if (clickTarget != null && !string.IsNullOrEmpty(onHoverFunctionNameSuffix))
        {
            var args = new HoverEvent(isOver, arguments);
            // The receiving method gets a HoverEvent carrying isOver and the same argument list.
            clickTarget.SendMessage("OnHover" + onHoverFunctionNameSuffix, args);
        }
    }

    private void OnPress(bool pressed)
    {
        // Scroll forwarding runs before the target checks, so it happens even when no press suffix
        // is set.
        OnPressScrollView(pressed);

        if (pressed && clickSound == ClickSound.OnPress) {
            MonoSingleton<GameSoundManager>.instance.PlayMenuClick();
        }
        if (clickTarget != null && !string.IsNullOrEmpty(onPressFunctionNameSuffix))
        {
            // Unlike hover and click, the press message carries the plain bool, not a PressEvent.
            clickTarget.SendMessage("OnPress" + onPressFunctionNameSuffix, pressed);
        }
    }

    private void OnDrag(Vector2 delta)
    {
        OnDragScrollView(delta);
    }

    private void OnPressScrollView(bool pressed)
    {
        UIScrollView usv = null;

        if (redirectInput.scrollView)
            usv = redirectInput.scrollView;
        else if (redirectInput.infiniteScrollView)
            usv = redirectInput.infiniteScrollView.scrollView;

        // Forwarding is skipped if neither scroll view is set or the chosen one is inactive.
        if (usv && NGUITools.GetActive(usv.gameObject))
            usv.Press(pressed);
    }

    private void OnDragScrollView(Vector2 delta)
    {
        UIScrollView usv = null;

        if (redirectInput.scrollView)
            usv = redirectInput.scrollView;
        else if (redirectInput.infiniteScrollView)
            usv = redirectInput.infiniteScrollView.scrollView;

        // The drag delta is not passed on; only the scroll view's own Drag call is made.
        if (usv && NGUITools.GetActive(usv.gameObject))
            usv.Drag();
    }

    private void OnClick()
    {
        // Without a target or functionName, a click plays no sound and reaches neither the
        // listener nor the target.
        if (clickTarget != null && !string.IsNullOrEmpty(functionName))
        {
            if (clickSound == ClickSound.OnClick) {
                MonoSingleton<GameSoundManager>.instance.PlayMenuClick();
            }

            // The listener runs before the message is sent, so it sees the click first.
            if (clickListener != null)
                clickListener(this);

            var args = new ClickEvent(arguments);
            clickTarget.SendMessage("OnClick" + functionName, args);
        }
    }

    public abstract class Event
    {
        public List<string> arguments;
        public Event(List<string> args)
        {
            // Events hold the button's list itself, not a copy, so later SetArgument calls show
            // through events still referenced.
            arguments = args;
        }
    }

    public class ClickEvent : Event
    {
        public ClickEvent(List<string> args) : base(args) { }
    }

    public class HoverEvent : Event
    {
        public bool isOver;

        public HoverEvent(bool isOver, List<string> args) : base(args)
        {
            this.isOver = isOver;
        }
    }

    public class PressEvent : Event
    {
        public bool pressed;

        public PressEvent(bool pressed, List<string> args) : base(args)
        {
            this.pressed = pressed;
        }
    }

    public enum ClickSound { OnPress, OnClick, Off }
    
    /// <summary>
    /// Checks the given object, then each parent in turn, returning the first match or null once
    /// the root has no parent.
    /// </summary>
    private T GetComponentBackwards<T>(GameObject searchFrom) where T : Component
    {
        T comp = searchFrom.GetComponent<T>();
        if (comp == null)
        {
            var parent = searchFrom.transform.parent;
            if (parent)
            {
                comp = GetComponentBackwards<T>(parent.gameObject);
            }
        }
        return comp;
    }

    protected virtual void SwitchMenu(string nextMenu)
    {
        // The literal "Back" pops the current menu; any other name is pushed as the next menu.
        if (nextMenu == "Back")
        {
            MonoSingleton<MenuSystem>.instance.Pop();
        }
        else
        {
            MonoSingleton<MenuSystem>.instance.Push(nextMenu);
        }
    }

    /// <summary>
    /// Calls to this method are kept only in builds where UNITY_EDITOR is defined.
    /// </summary>
    [Conditional ("UNITY_EDITOR")]
    protected virtual void AssertStart() {}
}
