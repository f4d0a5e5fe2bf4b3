/*
 * Offers to equip the golden bike frame once the player aces a track after unlocking it.
 * CheckAchievement decides whether to show the popup and records that it was shown. Equipping,
 * whether by click or by releasing Accelerate, equips the frame if needed and closes the popup.
 */
using UnityEngine;

public class GoldenFrameUnlock : Popup
{

    private void OnClickEquip()
    {
        var achievementSystem = MonoSingleton<AchievementSystem>.instance;

        Debug.Log("Equip golden frame.");

        var goldenFrame = achievementSystem.GetAchievement("golden_bike_frame");
        // The equip is a toggle, so it runs only when the frame is not already equipped. Otherwise
        // confirming would unequip it.
        if (!PvPRewards.IsEquipped(goldenFrame))
        {
            PvPRewards.ToggleEquip(goldenFrame);
        }

        MonoSingleton<PopupSystem>.instance.Pop();
    }

    public static void CheckAchievement(bool didAce)
    {
        var achievementSystem = MonoSingleton<AchievementSystem>.instance;
        var goldenFrame = achievementSystem.GetAchievement("golden_bike_frame");
        bool goldenFrameUnlocked = goldenFrame != null && goldenFrame.unlocked;

        if (didAce && goldenFrameUnlocked)
        {
            const string VARIABLE_NAME = "did_show_golden_frame";
            var didShowMessage = achievementSystem.GetVariable<bool>(VARIABLE_NAME, false);
            // An already equipped frame counts as the message having been seen, so the popup is
            // skipped.
            didShowMessage |= PvPRewards.IsEquipped(goldenFrame);
            if (!didShowMessage)
            {
                achievementSystem.SetVariable<bool>(VARIABLE_NAME, true);
                // The shown flag is saved before the popup opens and is marked as persisting,
                // merged with the Max operator. This keeps the popup from appearing again.
                achievementSystem.MarkVariableAsPersisting(VARIABLE_NAME, Achievements.MergeOperator.Max);
                var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<GoldenFrameUnlock>("GoldenFrameUnlocked");
                MonoSingleton<PopupSystem>.instance.Push(popup);
            }
        }
    }

    protected override void Update()
    {
        //  Next is the way to confirm the popup.
        if (!SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsTransitioning() && Drasania.Input.GetButtonUp("Accelerate"))
        {
            this.OnClickEquip();
        }

        base.Update();
    }
}
