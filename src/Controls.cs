/*
 * Merges each frame's input from touch, keyboard, Gametel keys, joystick and accelerometer into
 * one InputController, which the game reads through state. Update must run once per frame. It lets
 * the HUD process touches, refreshes each per-source controller, then clears the composite and
 * appends the sources in a fixed order. Because of that order, later sources win for lean, while
 * buttons from all sources are ORed. status and MasterInput.popupBlocksAllInput gate the merge,
 * and OnlyRestart lets through just the restart button. Reset clears the per-source controllers
 * and the composite and resets the HUD.
 */
#define SUPPORT_CONTROL_ICADE
#define SUPPORT_CONTROL_KEYBOARD

using UnityEngine;
using System.Diagnostics;

public class Controls
{
	/// <summary>
	/// Sets how much merged input Update lets through: everything, only restart, or nothing, in
	/// which case the composite stays cleared.
	/// </summary>
	public enum Status
	{
		Enabled,
		OnlyRestart,
		Disabled,
	}

	public Status status;

	/// <summary>
	/// One snapshot of input. Each source fills its own instance, and Update merges those instances
	/// into the composite.
	/// </summary>
	public class InputController
	{
		public bool throttle;
		public bool powerup;
		public bool brake;
		public bool idle;
		public bool pause;
		public bool restart;
		public bool go;
		public bool share;
		/// <summary>
		/// Keyboard x and Gametel axes are always exactly -1, 0 or 1. Analog sources can give
		/// values in between.
		/// </summary>
		public Vector2 lean = Vector2.zero;

		public Vector2 digitalLean
		{
			get
			{
				float m_Threshold = 0.66f;
				// Each axis snaps to -1, 0 or 1: a magnitude at or above 0.66 keeps its sign, and
				// anything smaller becomes 0. Example: lean (0.7, -0.5) gives (1, 0).
				float leanX = Mathf.Sign(lean.x) * (Mathf.Abs(lean.x) / m_Threshold >= 1f? 1 : 0);
				float leanY = Mathf.Sign(lean.y) * (Mathf.Abs(lean.y) / m_Threshold >= 1f? 1 : 0);
				return new Vector2(leanX, leanY);
			}
		}

		/// <summary>
		/// True if either lean axis is non-zero or any listed button is set. go and share are not
		/// checked here.
		/// </summary>
		public bool IsAnyButtonPressed()
		{
			return lean.x != 0f || lean.y != 0f || throttle || powerup || brake || pause ||
				restart || idle;
		}

		internal void Clear()
		{
			lean = Vector2.zero;
			throttle = false;
			powerup = false;
			brake = false;
			idle = false;
			pause = false;
			restart = false;
			go = false;
			share = false;
		}

		/// <summary>
		/// A non-zero lean axis from other replaces the current one, so the last appended source
		/// with non-zero lean wins; buttons are ORed so a press from any source counts. With
		/// onlyRestart, only restart is merged. Example: accelerometer lean.x 0.5 then keyboard -1
		/// gives -1, while keyboard 0 would leave 0.5.
		/// </summary>
		internal void Append(InputController other, bool onlyRestart = false)
		{
			if( !onlyRestart )
			{
				if( other.lean.x != 0f )
					lean.x = other.lean.x;
				if( other.lean.y != 0f )
					lean.y = other.lean.y;
				throttle |= other.throttle;
				powerup |= other.powerup;
				brake |= other.brake;
				idle |= other.idle;
				pause |= other.pause;
				go |= other.go;
				share |= other.share;
			}

			restart |= other.restart;
		}
	}

	public InputController state
	{
		get { return compositeController; }
	}

	/// <summary>
	/// Reads the keyboard source directly, so it reflects the key even when status or a popup
	/// blocks the composite.
	/// </summary>
	public bool isKeyboardThrottling
	{
		get
		{
			return keyboardController.throttle;
		}
	}

	private InputController keyboardController = new InputController();
	private InputController iCadeController = new InputController();
	private InputController joystickController = new InputController();
	private InputController compositeController = new InputController();

	private InputController accelerometerController = new InputController();

	HUD hud;

	public Controls( HUD hud )
	{
		this.hud = hud;
	}

	public void Update()
	{
		// Sources are read every frame even while input is gated, so their values are current as
		// soon as gating ends.
		hud.ProcessTouches();
		ReadKeyboardControls();
		ReadICadeControls();
		ReadJoystickControls();
		ReadAccelerometer();

		// Clearing first means a Disabled status or a blocking popup leaves state reporting
		// nothing pressed.
		compositeController.Clear();
		if( status != Status.Disabled && !MasterInput.popupBlocksAllInput )
		{
			// If enabled for multiple behaviours, place each one on separate
			// lines to make things clear.
			if( status == Status.OnlyRestart )
			{
				compositeController.Append( accelerometerController, onlyRestart:true );
				compositeController.Append( hud.touchController, onlyRestart:true );
				compositeController.Append( keyboardController, onlyRestart:true );
				compositeController.Append( iCadeController, onlyRestart:true );
				compositeController.Append( joystickController, onlyRestart:true );
			}
			else
			{
				// Order matters: a later source's non-zero lean overwrites an earlier one's.
				// Joystick lean therefore wins over Gametel, keyboard, touch and accelerometer
				// lean.
				compositeController.Append( accelerometerController );
				compositeController.Append( hud.touchController );
				compositeController.Append( keyboardController );
				compositeController.Append( iCadeController );
				compositeController.Append( joystickController );
			}
		}
	}

	/// <summary>
	/// Maps device tilt on x to lean.x using a 0.1 dead zone, then a gain of 10 applied after the
	/// dead zone is subtracted, clamped to -1..1. Replays and a disabled setting force 0. Example:
	/// x 0.15 gives -(0.15-0.1)*10 = -0.5, which is negated to a lean of 0.5; any x of 0.2 or more
	/// gives full lean 1.
	/// </summary>
	void ReadAccelerometer()
	{
		if( !GameSystem.instance.isWatchingReplay && Config.instance.useAccelerometer)
		{
			Vector3 accelerometerAcceleration = UnityEngine.Input.acceleration;

			float range = 0.5f; //The amount you have to titl the device to get a full lean
			float track = range * 20f;
			float deadZone = .1f;

			float currentAcceleration = accelerometerAcceleration.x;
			if (Mathf.Abs(currentAcceleration) > deadZone)
			{
				// The dead zone check rules out zero, so sign is exactly 1 or -1 here.
				float sign = currentAcceleration / Mathf.Abs(currentAcceleration);
				float currentAdjusted = -(currentAcceleration - deadZone * sign);
				float currentT = currentAdjusted * track;
				currentT = Mathf.Clamp(currentT, -1, 1);
				accelerometerController.lean.x = -currentT;
			}
			else
			{
				accelerometerController.lean.x = 0;
			}
		}
		else
		{
			accelerometerController.lean.x = 0;
		}
	}

	/// <summary>
	/// Clears the keyboard, Gametel and joystick sources plus the composite so no held input
	/// carries over; the sources refill on the next Update.
	/// </summary>
	public void Reset()
	{
		keyboardController.Clear();
        iCadeController.Clear();
		joystickController.Clear();
		compositeController.Clear();

		hud.Reset();
	}

	/// <summary>
	/// Through ConditionalAttribute, calls compile only while SUPPORT_CONTROL_KEYBOARD is defined,
	/// as it is at the top of this file. Without it, keyboardController keeps its cleared values.
	/// </summary>
	[Conditional("SUPPORT_CONTROL_KEYBOARD")]
	void ReadKeyboardControls()
	{
		// Holding both lean buttons gives 1 - 1 = 0.
		keyboardController.lean.x = (Input.GetButton( "LeanRight" ) ? 1 : 0) - (Input.GetButton( "LeanLeft" ) ? 1 : 0);
		keyboardController.lean.y = Input.GetAxis("LeanY");
		keyboardController.brake = Input.GetButton( "Brake" );
		keyboardController.pause = Input.GetButton( "Pause" );
		keyboardController.powerup = Input.GetButton( "UseRocket" );
		keyboardController.throttle = Input.GetButton( "Accelerate" );
		keyboardController.restart = Input.GetButton( "Restart" );
	}

	/// <summary>
	/// Calls depend on SUPPORT_CONTROL_ICADE the same way. Opposite keys add +1 and -1, so pressing
	/// both cancels that axis to 0.
	/// </summary>
	[Conditional("SUPPORT_CONTROL_ICADE")]
	void ReadICadeControls()
	{
		Vector2 lean = Vector3.zero;
		lean.x += Gametel.GetKey( 3 ) ? 1 : 0;
		lean.x += Gametel.GetKey( 2 ) ? -1 : 0;
		lean.y += Gametel.GetKey( 0 ) ? 1 : 0;
		lean.y += Gametel.GetKey( 1 ) ? -1 : 0;

		iCadeController.lean = lean;
		// Pause and restart use key-up, so they are true only on the release frame. The other
		// buttons are true while held.
		iCadeController.pause = Gametel.GetKeyUp(7);
		iCadeController.restart = Gametel.GetKeyUp(6);
		iCadeController.brake = Gametel.GetKey(9);
		iCadeController.powerup = Gametel.GetKey(10);
		iCadeController.throttle = Gametel.GetKey(8);
	}

	void ReadJoystickControls()
	{
		var config = Config.instance;
		// Clearing on disconnect stops the last readings from staying in the merge.
		if( !config.isJoystickConnected )
		{
			joystickController.Clear();
			return;
		}

		switch( config.joystickType )
		{
			case Config.JoystickType.MFi:
			{
				float lean = Input.GetAxis( "Joystick Axis 1" );
				joystickController.lean.x = lean;
				// A held button overrides the stick. Button 5 is checked first, so with both held
				// lean.x is 1.
				if( Input.GetButton( "Joystick Button 5" ) ) joystickController.lean.x = 1f;
				else if( Input.GetButton( "Joystick Button 7" ) ) joystickController.lean.x = -1f;
			}
			break;

			case Config.JoystickType.PS3:
			{
				float lean = Drasania.Input.GetAxis( "Joystick Axis 1", 0.4f, 3f );
				joystickController.lean.x = lean;
				if( Input.GetButton( "Joystick Button 5" ) ) joystickController.lean.x = 1f;
				else if( Input.GetButton( "Joystick Button 7" ) ) joystickController.lean.x = -1f;
			}
			break;

			case Config.JoystickType.Unknown:
			{
				float leanX = Input.GetAxis( "Joystick Axis 1" );
				joystickController.lean.x = leanX;
				// Here lean left is checked first, so holding both gives -1.
				if( Drasania.Input.GetButton( "Lean Left" ) ) joystickController.lean.x = -1f;
				else if( Drasania.Input.GetButton( "Lean Right" ) ) joystickController.lean.x = 1f;
			}
			break;
		}

		// As with Gametel, pause and restart fire only on release.
		joystickController.pause = Drasania.Input.GetButtonUp( "Pause" );
		joystickController.brake = Drasania.Input.GetButton( "Brake" );
		joystickController.powerup = Drasania.Input.GetButton( "UseRocket" );
		joystickController.throttle = Drasania.Input.GetButton( "Accelerate" );
		joystickController.restart = Drasania.Input.GetButtonUp( "Restart" );
	}
}
