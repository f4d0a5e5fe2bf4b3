using UnityEngine;

/// <summary>
/// The player's control and sound settings, kept in PlayerPrefs. A connected game pad is reported
/// by whoever detects it through isJoystickConnected; wasJoystickConnected remembers that one was
/// seen during this run.
/// </summary>
public class Config
{
	public enum JoystickType
	{
		Unknown,
		MFi,
		PS3
	}

	private static Config m_instance;

	public static Config instance
	{
		get { return m_instance ?? (m_instance = new Config()); }
	}

	private bool m_isJoystickConnected;

	public JoystickType joystickType = JoystickType.Unknown;

	public bool wasJoystickConnected { get; private set; }

	public bool isJoystickConnected
	{
		get { return m_isJoystickConnected; }
		set
		{
			m_isJoystickConnected = value;
			wasJoystickConnected |= value;
		}
	}

	public bool enableSound
	{
		get { return PlayerPrefsUtil.GetBool("config.enableSound", true); }
		set { PlayerPrefsUtil.SetBool("config.enableSound", value); }
	}

	public bool useAutoThrottle
	{
		get { return PlayerPrefsUtil.GetBool("config.useAutoThrottle", false); }
		set { PlayerPrefsUtil.SetBool("config.useAutoThrottle", value); }
	}

	public bool useAccelerometer
	{
		get { return PlayerPrefsUtil.GetBool("config.useAccelerometer", false); }
		set { PlayerPrefsUtil.SetBool("config.useAccelerometer", value); }
	}

	public bool invertControls
	{
		get { return PlayerPrefsUtil.GetBool("config.invertControls", false); }
		set { PlayerPrefsUtil.SetBool("config.invertControls", value); }
	}

	/// <summary>
	/// The rocket button and rocket offers; on unless turned off, and turned on again by a rocket
	/// purchase.
	/// </summary>
	public bool enableRockets
	{
		get { return PlayerPrefsUtil.GetBool("config.enableRockets", true); }
		set { PlayerPrefsUtil.SetBool("config.enableRockets", value); }
	}

	/// <summary>
	/// Number of opponents last chosen for a jam race.
	/// </summary>
	public int jamOpponentCount
	{
		get { return PlayerPrefs.GetInt("config.jamOpponentCount", 1); }
		set { PlayerPrefs.SetInt("config.jamOpponentCount", value); }
	}
}
