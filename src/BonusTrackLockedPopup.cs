/*
 * Popup type with no members of its own; all behaviour comes from Popup.
 */
using UnityEngine;

public class BonusTrackLockedPopup : Popup
{

}
