/*
 * Starts the game through Device.Start with command arguments (click, frames, key, dump, sounds)
 * and looks for lines in the returned dump text. Checks that use Substring from the last "scene: "
 * header look only at the final dump. The remaining tests boot once and call Alert, CSVReader or
 * the PopupSystem directly.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The start, the menus and popups, the alert, the language and the bailout.</summary>
public class StartTests
{
	[Fact]
	public void BootLandsOnTheMainMenu()
	{
		Assert.Contains("MenuSystem: MainMenu\n", Device.Start(Device.NewDataFolder(), "dump"));
	}

	[Fact]
	public void CareerOpensTheDivisionsAndEscapeGoesBack()
	{
		// The first Career click opens the game mode menu and the second opens the division list.
		// Escape pops one level back.
		string output = Device.Start(Device.NewDataFolder(), "click", "OnClickCareer", "frames", "30", "click", "OnClickCareer", "frames", "30", "dump", "key", "Escape", "frames", "30", "dump");
		Assert.Contains("MenuSystem: MainMenu > GameMode > DivisionSelect\n", output);
		Assert.Contains("label nameLabel: Novice", output);
		Assert.Contains("MenuSystem: MainMenu > GameMode\n", output.Substring(output.LastIndexOf("scene: ")));
	}

	[Fact]
	public void TheLanguagePopupSwitchesTheLabels()
	{
		string output = Device.Start(Device.NewDataFolder(), "click", "OnClickOptions", "frames", "30", "click", "OnClickLanguage", "frames", "30", "dump", "click", "OnClickSelectFrench", "frames", "30", "dump");
		Assert.Contains("PopupSystem: SelectLanguage\nlabel title: Select language", output);
		Assert.Contains("label title: Choisir la langue\n", output.Substring(output.LastIndexOf("scene: ")));
	}

	[Fact]
	public void OptionsAreKeptOnTheNextStart()
	{
		string data = Device.NewDataFolder();
		// Turns sound off and inverts controls, then leaves the options with Escape.
		Device.Start(data, "click", "OnClickOptions", "frames", "20", "click", "OnClickSound", "click", "OnClickInvertControls", "key", "Escape", "frames", "20");
		// A second start on the same data folder must show both options kept. With sound off, the
		// sounds command lists nothing.
		string output = Device.Start(data, "click", "OnClickOptions", "frames", "20", "dump", "sounds");
		Assert.Contains("toggle soundToggle: off\n", output);
		Assert.Contains("toggle invertControlsToggle: on\n", output);
		Assert.Contains("sounds: \n", output);
	}

	[Fact]
	public void AStartFailureShowsTheBailoutScreen()
	{
		string data = Device.NewDataFolder();
		// The first start fills the cache, so the achievements file exists to be broken.
		Device.Start(data, "dump");
		File.WriteAllText(Path.Combine(data, "cache", "assets", "Achievements", "achievements.json"), "{broken");
		// The second start fails while reading the broken JSON and shows the bailout scene. Its
		// details show the exception and the Startup.Initialize frame.
		string output = Device.Start(data, "click", "OnClickDetails", "dump");
		Assert.Contains("scene: BailoutScene\n", output);
		Assert.Contains("label detailsLabel: System.Exception: Failed to deserialize JSON", output);
		Assert.Contains("at Startup.Initialize()", output);
	}

	[Fact]
	public void TheAlertCallbackGetsTheChosenButton()
	{
		Device.Boot();
		string chosen = null;
		Alert.Show("Caption", "Message", Alert.Type.YesNo, (MessagePopup popup, string action) => chosen = action);
		Host.RunFrames(30);
		// The callback fires only when a button is tapped, not when the alert is shown.
		Assert.Null(chosen);
		Assert.True(GameHost.Click("OnClickButton", "No"));
		Host.RunFrames(30);
		Assert.Equal("No", chosen);
		Assert.True(MonoSingleton<PopupSystem>.instance.IsEmpty());
		// An error with details keeps its caption and still reports the button.
		Alert.ShowError("Caption", "Message", "Details", Alert.Type.Ok, (MessagePopup popup, string action) => chosen = action);
		Host.RunFrames(30);
		Assert.Equal("Caption", Object.FindObjectOfType<MessagePopup>().caption);
		Assert.True(GameHost.Click("OnClickButton", "OK"));
		Host.RunFrames(30);
		Assert.Equal("OK", chosen);
	}

	[Fact]
	public void TheTranslationTableKeepsQuotedCommasAndDoubledQuotes()
	{
		string path = Path.GetTempFileName();
		// The first field is plain. The second is quoted, so its comma is kept and each doubled
		// quote becomes one. The third has its quotes dropped and the text after them appended,
		// giving "ab".
		File.WriteAllText(path, "KEY,\"Say \"\"hi\"\", then go\",\"a\"b\n");
		var posts = new string[3];
		using (var reader = new CSVReader(path))
			Assert.True(reader.ReadNextLine(posts));
		Assert.Equal(new[] { "KEY", "Say \"hi\", then go", "ab" }, posts);
	}

	[Fact]
	public void TheTutorialPagesStepToTheLastThenExitShows()
	{
		Device.Boot();
		var popups = MonoSingleton<PopupSystem>.instance;
		var tutorial = popups.CreatePopup<TutorialPopup>("JamTutorialPopup");
		popups.Push(tutorial);
		Host.RunFrames(30);
		GameHost.Click("OnClickNext");
		GameHost.Click("OnClickNext");
		// Two Next taps move from page 0 to the last of the three pages.
		Assert.Equal(new[] { false, false, true }, tutorial.tutorialPages.Select(p => p.activeSelf));
		Assert.False(tutorial.nextButton.activeSelf);
		Assert.True(tutorial.exitButton.activeSelf);
		// Pops the tutorial and waits, so no popup is left behind.
		popups.Pop();
		Host.RunFrames(30);
	}
}
