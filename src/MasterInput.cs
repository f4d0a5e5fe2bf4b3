/*
 * Keeps two static flags that together decide whether popups block all input. The chartboost flag
 * alone also makes popupBlocksAllInput true. The setter, the enable method and the deferred
 * disable each call InputBlockingChanged, which asks the menu and popup systems, when present, to
 * refresh their input state. Disabling is deferred: a temporary object that survives scene loads
 * waits for end of frame, clears the flag, notifies, then destroys itself.
 */
using UnityEngine;
using System.Collections;

public class MasterInput : MonoBehaviour
{
    public static bool chartboostBlocksInput
    {
        get
        {
            return m_chartboostBlocksInput;
        }
        set
        {
            m_chartboostBlocksInput = value;
            InputBlockingChanged();
        }
    }

    public static bool popupBlocksAllInput
    {
        get
        {
            return m_popupBlocksAllInput || m_chartboostBlocksInput;
        }
    }
    public static bool m_chartboostBlocksInput = false;


    // This is the underlying value that popupBlocksAllInput looks at.
    public static bool m_popupBlocksAllInput = false;

    public static void EnablePopupBlocksAllInput()
    {
        m_popupBlocksAllInput = true;
        InputBlockingChanged();
    }

    public static void DisablePopupBlocksAllInputNextFrame()
    {
        // Each call creates its own host object, so repeated calls each run a separate coroutine
        // that destroys only its own object.
        GameObject inputBlocker = new GameObject("Stop Blocking Input");
        DontDestroyOnLoad(inputBlocker);

        MasterInput input = inputBlocker.AddComponent<MasterInput>();
        input.StartCoroutine(input.DoDisablePopupBlocksAllInputNextFrame());
    }

    IEnumerator DoDisablePopupBlocksAllInputNextFrame()
    {
        yield return new WaitForEndOfFrame();

        m_popupBlocksAllInput = false;
        InputBlockingChanged();

        Destroy(gameObject);
    }

    static void InputBlockingChanged()
    {
        if (MonoSingleton<MenuSystem>.hasInstance)
        {
            MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
        }
        if (MonoSingleton<PopupSystem>.hasInstance)
        {
            MonoSingleton<PopupSystem>.instance.UpdateInputEnabledState();
        }
    }
}
