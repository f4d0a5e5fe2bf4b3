/*
 * Menu announcing a division unlock; DoBack is empty, Accelerate calls OnClickBack, and exiting
 * reports the last division in the leading run of unlocked ones.
 */
using UnityEngine;

public class UnlockedDivision : Menu
{
	public override void OnExit()
	{
		string divisionUnlocked = null;
		// For example, unlocked, unlocked, locked gives the second filename; if the first is
		// locked, the event name ends in "exit.".
		for (int i = 0; i < Divisions.instance.divisions.Count; i++)
		{
			DivisionDescriptor division = Divisions.instance.divisions[i];
			if (!division.unlocked)
			{
				break;
			}
			divisionUnlocked = division.filename;
		}
		
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.race.unlocked_division.exit." + divisionUnlocked);
	}
	
	protected override void DoBack()
	{
		
	}

	protected override void Update()
	{
		if(!SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsTransitioning() && Drasania.Input.GetButtonUp("Accelerate"))
		{
			this.OnClickBack();
		}
		
		base.Update();
	}

}
