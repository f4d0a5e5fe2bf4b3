/*
 * Drives two particle systems, fine dust and lumps, from wheel data, and forwards every setting
 * and emission to both. Awake instantiates them from the prefabs and parents them to this object,
 * so the other members rely on it having run. In live play, UpdateWithBike computes a throttle
 * power and passes each wheel to EmitParticles, which turns penetration and spin into a smoothed
 * strength. UpdateWithReplay instead emits the recorded strengths as they are.
 */
using UnityEngine;

public class DustEmitter : MonoBehaviour
{
    [SerializeField]
    DustParticleSystem dustPrefab;
    [SerializeField]
    DustParticleSystem lumpsPrefab;

    DustParticleSystem dust;
    DustParticleSystem lumps;

    public bool isPaused {
        get {
            // Reports paused only when both systems are paused.
            return dust.isPaused && lumps.isPaused;
        }
        set {
            dust.isPaused = lumps.isPaused = value;
        }
    }
    public void SetRenderQueue(int dustQueue, int lumpQueue)
    {
        dust.GetComponent<Renderer>().material.renderQueue = dustQueue;
        lumps.GetComponent<Renderer>().material.renderQueue = lumpQueue;
    }

    public void Clear()
    {
        // The false argument leaves any child particle systems untouched.
        dust.GetComponent<ParticleSystem>().Clear(false);
        lumps.GetComponent<ParticleSystem>().Clear(false);
    }

    public Track track {
        set {
            dust.track = value;
            lumps.track = value;
        }
    }

    void Awake()
    {
        dust = GameObject.Instantiate(dustPrefab);
        lumps = GameObject.Instantiate(lumpsPrefab);

        dust.name = ("DustParticles");
        lumps.name = ("LumpParticles");

        GameObjectTools.AddChild(transform, dust.transform);
        GameObjectTools.AddChild(transform, lumps.transform);
    }

    [SerializeField]
    private float contactCooldown;
    /// <summary>
    /// Counts calls rather than seconds, since it drops by 1 per airborne call regardless of dt.
    /// </summary>
    private float contactCooldownTickFront;
    private float contactCooldownTickRear;

    public float rearWheelStrength;
    public float frontWheelStrength;

    public void SetHasCameraFocus(bool hasCameraFocus)
    {
        dust.SetHasCameraFocus(hasCameraFocus);
        lumps.SetHasCameraFocus(hasCameraFocus);
    }


    /// <summary>
    /// Stays within 0 to 1: it drains while the rear wheel throttles on the ground and refills
    /// otherwise.
    /// </summary>
    private float throttlePower = 1;

    [SerializeField]
    private float throttlePowerIncrease;
    [SerializeField]
    private float throttlePowerDecrease;
    [SerializeField]
    private float throttlePowerPenetrationBoost;
    [SerializeField]
    private float throttlePowerAngVelBoost;

    [SerializeField]
    private float strengthFalloff;
    /// <summary>
    /// Shared by both wheels. Each update handles the rear wheel first, so the front wheel's
    /// smoothing starts from the rear's value.
    /// </summary>
    private float strengthDrag; //represents drag induced by dust

    [SerializeField]
    private float minAngVel;
    [SerializeField]
    private float maxAngVel;

    [SerializeField]
    private float maxPenetration;

    public void SetColor(Color color)
    {
        dust.SetColor(color);
        lumps.SetColor(color);
    }

    public void UpdateWithReplay(Replay replay, float dt)
    {
        Replay.Wheel rearWheel = replay.rearWheel;
        Replay.Wheel frontWheel = replay.frontWheel;

        Vector3 rearPos = new Vector3(rearWheel.pos.x, rearWheel.pos.y, 0);
        Vector3 frontPos = new Vector3(frontWheel.pos.x, frontWheel.pos.y, 0);

        // Replay frames place wheels at z 0 and use the stored strength with no smoothing or
        // contact cooldown.
        dust.Emit(true, rearPos, rearWheel.vel, rearWheel.dustStrength);
        lumps.Emit(true, rearPos, rearWheel.vel, rearWheel.dustStrength);
        dust.Emit(false, frontPos, frontWheel.vel, frontWheel.dustStrength);
        lumps.Emit(false, frontPos, frontWheel.vel, frontWheel.dustStrength);
    }

    public void UpdateWithBike(PlayerBike bike, float dt)
    {
        float power = 0;

        // With throttlePowerDecrease 0.5 and dt 0.1, power goes from 1 to 0.95. Power is nonzero
        // only here, and the front wheel always gets 0.
        if (bike.isThrottling && bike.rearWheel.inContact)
        {
            throttlePower = Mathf.Max(0, throttlePower - throttlePowerDecrease * dt);
            power = throttlePower;
        }
        else
        {
            throttlePower = Mathf.Min(1, throttlePower + throttlePowerIncrease * dt);
        }

        float zPos = bike.bikeTransform.localPosition.z;

        rearWheelStrength = EmitParticles(bike.rearWheel, true, power, dt, zPos);
        frontWheelStrength = EmitParticles(bike.frontWheel, false, 0.0f, dt, zPos);
    }

    private float EmitParticles(PlayerBike.Wheel wheel, bool isRearWheel, float power, float dt, float zPos)
    {
        float pen = wheel.penetration;
        float angVel = wheel.angVel;

        pen *= 1 + power * throttlePowerPenetrationBoost;

        // Scales penetration so that maxPenetration or more gives 1. Only the upper end is capped.
        pen = Mathf.Min(pen / maxPenetration, 1);

        angVel *= 1 + power * throttlePowerAngVelBoost;
        // With minAngVel 2, maxAngVel 10 and angVel 6, this gives (6-2)/8 = 0.5.
        angVel = (angVel - minAngVel) / (maxAngVel - minAngVel);
        angVel = Mathf.Clamp01(angVel);

        float strength = angVel * pen;

        // Strength jumps up at once but decays by the fraction strengthFalloff on each call,
        // unscaled by dt.
        if (strength > strengthDrag)
        {
            strengthDrag = strength;
        } 
        else
        {
            strengthDrag = Mathf.Lerp(strengthDrag, strength, strengthFalloff);
        }
        strength = strengthDrag;

        if (isRearWheel) 
        {
            // With contactCooldown 3, a wheel that leaves the ground keeps emitting for three
            // calls (3→2→1→0) and then emits zero. strengthDrag keeps updating meanwhile.
            if (wheel.inContact)
            {
                contactCooldownTickRear = contactCooldown;
            }
            else
            {
                if (contactCooldownTickRear > 0)
                {
                    contactCooldownTickRear -= 1;
                }
                else
                {
                    strength = 0;
                }
            }
        }
        else 
        {
            if (wheel.inContact)
            {
                contactCooldownTickFront = contactCooldown;
            } 
            else
            {
                if (contactCooldownTickFront > 0)
                {
                    contactCooldownTickFront -= 1;
                } 
                else
                {
                    strength = 0;
                }
            }
        }

        Vector3 wheelPos = wheel.pos;
        dust.Emit(isRearWheel, wheelPos, wheel.vel, strength);
        lumps.Emit(isRearWheel, wheelPos, wheel.vel, strength);

        // The returned strength includes the cooldown cut-off, and UpdateWithBike publishes it in
        // the wheel strength fields.
        return strength;
    }
}
