/*
 * Drives the game mode menu. Start fills in flag and ace completion counts and arranges the mode
 * buttons. The career and time attack handlers record the chosen mode in a static field and then
 * push the same division select menu. The shared field keeps the choice after this menu is gone.
 * The context action opens Options, and the next-menu action behaves like choosing career.
 */
using UnityEngine;

/// <summary>
/// Button events callbacks.
/// </summary>
public class GameMode : Menu
{
    [SerializeField]
    private UILabel labelFlags;

    [SerializeField]
    private UILabel labelAces;

    [SerializeField]
    private GameObject goCareerButton;

    [SerializeField]
    private GameObject goTimeAttackButton;

    [SerializeField]
    private GameObject goGumblerButton;

    [SerializeField]
    private GameObject pointCareer;

    [SerializeField]
    private GameObject pointTimeAttack;

    public static GameSystem.GameMode chosenMode = GameSystem.GameMode.Career;

    protected override void Start()
    {
        base.Start();

        // count pack completions
        Divisions divisions = Divisions.instance;
        int numFlagsCompleted;
        int numAcesCompleted;
        // Both counts are out of the total number of tracks, so each label reads completed/total,
        // for example "12/40".
        divisions.CountCompletedTracks(out numFlagsCompleted, out numAcesCompleted);
        int targetNum = divisions.NumTracks;

        // set text to {label}/{finalCount}
        this.labelFlags.text = string.Format("{0}/{1}", numFlagsCompleted, targetNum);
        this.labelAces.text = string.Format("{0}/{1}", numAcesCompleted, targetNum);

        // With this flag false, the else branch runs: the gumbler button is hidden and the career
        // and time attack buttons move to the positions of the two point markers.
        bool shouldShowGumbler = false;

        if (shouldShowGumbler)
        {
            MonoSingleton<Analytics>.instance.TrackOnlySwrve("gumbler.gamemode.button_shown");
        }
        else
        {
            this.goGumblerButton.SetActive(false);
            this.goCareerButton.transform.localPosition = this.pointCareer.transform.localPosition;
            this.goTimeAttackButton.transform.localPosition = this.pointTimeAttack.transform.localPosition;
        }
    }

	void OnClickCareer()
    {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        DivisionSelect divisionSelectMenu = menuSystem.CreateMenu<DivisionSelect>();

        // The mode must be set before the push so that the division select menu, and whatever
        // follows it, can read it.
        GameMode.chosenMode = GameSystem.GameMode.Career;
        menuSystem.Push(divisionSelectMenu);
	}

    void OnClickTimeAttack()
    {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        DivisionSelect divisionSelectMenu = menuSystem.CreateMenu<DivisionSelect>();

        // Time attack is stored as the ReplayAttack game mode.
        GameMode.chosenMode = GameSystem.GameMode.ReplayAttack;
        menuSystem.Push(divisionSelectMenu);
    }

    public void OnClickGumbler()
    {
    }

    protected override void DoContextMenu()
    {
        MonoSingleton<MenuSystem>.instance.Push("Options");
    }

    protected override void DoNextMenu()
    {
        // The next-menu action defaults to career mode.
        OnClickCareer();
    }
}
