using System;
using UnityEngine;

/// <summary>
/// The bike the player rides. MadSkillsPhysics steps its native twin and copies the 16 particles
/// (x, y, z each) into physics.positions, then calls UpdateParticles, which derives the wheels,
/// positions, rotation, dust, engine and tricks from them and poses the sprites.
/// </summary>
public class PlayerBike : Bike
{
	public class Wheel
	{
		public Vector2 pos;
		public Vector2 vel;
		/// <summary>Radians per second, positive rolling forward.</summary>
		public float angVel;
		public float penetration;
		public float maxStress;
		public bool inContact;
		public float inAirForTime;
	}

	public class Physics
	{
		public readonly float[] positions = new float[48];
	}

	/// <summary>
	/// Turns throttle changes into replay events, so a replay revs where the player did.
	/// </summary>
	public class SoundController
	{
		private readonly PlayerBike bike;
		private bool wasThrottling;

		public SoundController(PlayerBike bike)
		{
			this.bike = bike;
		}

		public void Update(bool isThrottling)
		{
			if (isThrottling != wasThrottling && bike.replayRecorder != null)
			{
				bike.replayRecorder.AddEvent(isThrottling ? ReplayEventType.Accelerate : ReplayEventType.Decelerate);
			}
			wasThrottling = isThrottling;
		}
	}

	/// <summary>Wheel radius of the physics, for the engine's revs.</summary>
	private const float wheelRadius = 0.36f;
	/// <summary>Rear tyre speed at which the engine reaches its limiter.</summary>
	private const float topSpeed = 24f;

	public IntPtr physicsPtr = IntPtr.Zero;
	public readonly Physics physics = new Physics();
	public bool turboEnabled;
	public readonly Wheel rearWheel = new Wheel();
	public readonly Wheel frontWheel = new Wheel();
	public bool braking;
	public Vector2 lean;
	public ReplayRecorder replayRecorder;
	public SoundController soundController { get; private set; }
	public PlayerSkin playerSkin { get; private set; }

	private float airRotation;
	private bool riderWasCrashed;
	private float landingTime;
	private float rpm = Engine.minRPM;
	private float load;

	public bool isEasyMode
	{
		get { return GameSystem.hasInstance && GameSystem.instance.isEasyMode; }
	}

	public bool throttling
	{
		get { return isThrottling; }
		set { isThrottling = value; }
	}

	public PlayerBikeNode playerBikeNode
	{
		get { return (PlayerBikeNode)bikeNode; }
	}

	public bool isRearWheelInContact { get { return rearWheel.inContact; } }
	public bool isFrontWheelInContact { get { return frontWheel.inContact; } }
	public bool isAirborne { get { return !rearWheel.inContact && !frontWheel.inContact; } }
	public override bool isJumping { get { return isAirborne && riderVelocity.y > 0f; } }
	/// <summary>For a quarter second after touching down from a jump of half a second or more.</summary>
	public override bool isLanding { get { return landingTime > 0f; } }

	public override BikeSprite this[BikePart part]
	{
		get { return playerBikeNode[part]; }
	}

	protected override void Awake()
	{
		base.Awake();
		playerSkin = PublicProfile.GetMe().playerSkin;
		bikeNode = new PlayerBikeNode(transform, playerSkin.bikeSkin);
		soundController = new SoundController(this);
	}

	public void UseRocket()
	{
		MadSkillsPhysics.UseRocket(this);
	}

	/// <summary>
	/// Called by MadSkillsPhysics after it put the bike back; starts everything from the new pose.
	/// </summary>
	public void ResetBike()
	{
		ReadParticles(0f);
		rearWheel.vel = frontWheel.vel = riderVelocity = Vector2.zero;
		rearWheel.inAirForTime = frontWheel.inAirForTime = 0f;
		airRotation = landingTime = load = 0f;
		riderWasCrashed = hasCrashed;
		rpm = Engine.minRPM;
		playerBikeNode.BikeReset();
		if (engine)
		{
			engine.UpdateEngineTo(rpm, load, 1f, 0f);
		}
	}

	/// <summary>
	/// Called by MadSkillsPhysics after every physics step.
	/// </summary>
	public void UpdateParticles()
	{
		float dt = Time.fixedDeltaTime;
		bool wasAirborne = isAirborne;
		float airTime = Mathf.Min(rearWheel.inAirForTime, frontWheel.inAirForTime);
		float oldRotation = bikeRotation;
		bool wasCrashed = riderWasCrashed;
		ReadParticles(dt);

		landingTime = Mathf.Max(0f, landingTime - dt);
		if (wasAirborne && !isAirborne && airTime >= 0.5f)
		{
			landingTime = 0.25f;
		}

		// A full turn in the air is a flip; touching down starts the count again.
		if (isAirborne && !hasCrashed)
		{
			airRotation += Mathf.DeltaAngle(oldRotation * Mathf.Rad2Deg, bikeRotation * Mathf.Rad2Deg);
			if (Mathf.Abs(airRotation) >= 360f)
			{
				airRotation -= Mathf.Sign(airRotation) * 360f;
				RecordAndPlay(ReplayEventType.Flip);
			}
		}
		else
		{
			airRotation = 0f;
		}
		if (hasCrashed && !wasCrashed)
		{
			RecordAndPlay(ReplayEventType.Fence);
		}
		riderWasCrashed = hasCrashed;

		dust.UpdateWithBike(this, dt);
		UpdateEngine(dt);
	}

	/// <summary>
	/// Turns the wheels' sprites by their spin; the pose itself follows the physics steps.
	/// </summary>
	public void UpdateGraphics()
	{
		playerBikeNode.UpdateGraphics(playerBikeNode.frame);
	}

	private void ReadParticles(float dt)
	{
		float[] p = physics.positions;
		SetWheel(rearWheel, new Vector2(p[0], p[1]), dt);
		SetWheel(frontWheel, new Vector2(p[3], p[4]), dt);
		Vector2 torso = new Vector2(p[15] + p[18], p[16] + p[19]) * 0.5f;
		if (dt > 0f)
		{
			riderVelocity = (torso - riderPos) / dt;
		}
		riderPos = torso;
		bikePos = (rearWheel.pos + frontWheel.pos) * 0.5f;
		bikeRotation = Mathf.Atan2(frontWheel.pos.y - rearWheel.pos.y, frontWheel.pos.x - rearWheel.pos.x);
		playerBikeNode.SetFromParticles(p, rearWheel.angVel, frontWheel.angVel);
	}

	private static void SetWheel(Wheel wheel, Vector2 pos, float dt)
	{
		if (dt > 0f)
		{
			wheel.vel = (pos - wheel.pos) / dt;
		}
		wheel.pos = pos;
		wheel.inContact = wheel.penetration > 0f;
		wheel.inAirForTime = wheel.inContact ? 0f : wheel.inAirForTime + dt;
	}

	/// <summary>
	/// Revs follow the rear tyre's speed on the ground and the throttle in the air; load follows
	/// the throttle. Both ease towards their targets.
	/// </summary>
	private void UpdateEngine(float dt)
	{
		if (!engine)
		{
			return;
		}
		bool pulling = isThrottling && !hasCrashed;
		float speed = rearWheel.inContact ? Mathf.Abs(rearWheel.angVel) * wheelRadius / topSpeed : (pulling ? 1f : 0f);
		float target = Mathf.Lerp(Engine.minRPM, Engine.maxRPM, Mathf.Clamp01(Mathf.Max(speed, pulling ? 0.3f : 0f)));
		rpm = Mathf.Lerp(rpm, target, Mathf.Clamp01(dt * 8f));
		load = Mathf.Lerp(load, pulling ? 1f : 0f, Mathf.Clamp01(dt * 10f));
		engine.UpdateEngineTo(rpm, load, 1f, 0f);
	}

	private void RecordAndPlay(ReplayEventType type)
	{
		if (replayRecorder != null)
		{
			replayRecorder.AddEvent(type);
		}
		if (type == ReplayEventType.Flip)
		{
			PlayFlipSound();
		}
		else
		{
			PlayFenceSound();
		}
	}
}
