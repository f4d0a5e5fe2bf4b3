/*
 * Both buttons reload the menu scene and rebuild the menu stack in the loader callback: Ace opens
 * division select over the main menu, and Jam runs the main menu's Jam action.
 */
using UnityEngine;

public class GameOver : Menu {
	void OnClickAce() {
		SceneLoader.Load(
			Scenes.menuScene,
			delegate() {
				MonoSingleton<MenuSystem>.instance.Push("MainMenu", "DivisionSelect");
			},
			null,
			null
		);
	}

	void OnClickJam() {
		SceneLoader.Load(
			Scenes.menuScene,
			delegate() {
				MainMenu mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>();
				MonoSingleton<MenuSystem>.instance.Push(mainMenu);
				mainMenu.OnClickJam();
			},
			null,
			null
		);
	}
}
