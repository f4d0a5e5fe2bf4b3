using UnityEngine;

namespace ChartboostSDK {
	public enum CBClickError {
		UriInvalid          = 0,    // URI was invalid - the impression will be terminal
		UriUnrecognized     = 1,    // The URI could not be opened by the system - the impression will be terminal
		AgeGateFailure      = 2,    // The user failed the age gate - the click will be terminal
		Internal            = 3,    // Other non-recoverable failure
	};


	/// <summary>
	/// Ignore is 0, the default for an unset field.
	/// </summary>
	public enum CBStatusBarBehavior {
		Ignore = 0, // Ignores the status bar, leaving it untouched.
		RespectButtons = 1, // Adjusts ad offscreen by status bar height. Ads receive "faux" taps when user taps on the statusbar.
		Respect = 2, // Similar to Ignore but ads end up behind the status bar.
	}

	/// <summary>
	/// Numbering starts at 1, so 0, the default value, is not a defined member.
	/// </summary>
	public enum CBLevelType {
		HIGHEST_LEVEL_REACHED  = 1,
		CURRENT_AREA           = 2,
		CHARACTER_LEVEL        = 3,
		OTHER_SEQUENTIAL       = 4,
		OTHER_NONSEQUENTIAL    = 5,
	};

}
