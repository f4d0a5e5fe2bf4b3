/*
 * Animates a gauge needle to a position that reflects the given division's rank. StartGauge resets
 * the needle to maxRotate and works out a 0-to-1 fraction. After a half-second delay, Update plays
 * the rev-up animation. RevComplete then either plays the max animation or starts an eased turn,
 * which Update carries out frame by frame until the needle reaches its target.
 */
using UnityEngine;

public class DivisionGauge : MonoBehaviour
{
    public Transform gaugeSprite;
    private Animation gaugeAnim;

    public float minRotate = 95f;
    public float maxRotate = -85f;

    private float divisionIncrement;

    private float timer = .5f;

    private bool moveToRotation = false;
    private Quaternion rotateTo;

	// Use this for initialization
	void Start ()
    {
        this.gaugeAnim = GetComponent<Animation>();
	}
	
	// Update is called once per frame
	void Update ()
    {
        // Phases run in order. First the delay counts down. The frame after it drops below zero,
        // the rev-up animation plays and the timer is pinned at 0. After that, the needle turns
        // while moveToRotation is set.
        if (timer > 0f)
        {
            timer -= Time.deltaTime;
        }
        else if (timer < 0f)
        {
            gaugeAnim.Play("Division Gauge RevUp");
            timer = 0f;
        }
        else if (moveToRotation)
        {
            // The step is proportional to the remaining angle, so the needle slows as it closes
            // in. For example, with 180 degrees left and deltaTime 0.02, the step is 0.5 * 500 *
            // 0.02 = 5 degrees.
            float movement = (Quaternion.Angle(gaugeSprite.rotation, rotateTo) / 360f) * 500f * Time.deltaTime;
            gaugeSprite.rotation = Quaternion.RotateTowards(gaugeSprite.rotation, rotateTo, movement);

            if (gaugeSprite.rotation == rotateTo)
            {
                moveToRotation = false;
            }
        }
	}

    public void StartGauge(int division)
    {
        int divisionCount = 0;
        int divisionNumber = 0;
        // Only divisions without an icon are counted. divisionNumber becomes the number of such
        // divisions before the matching one. For example, with four icon-less divisions and a
        // match on the third, divisionNumber is 2 and divisionCount is 4.
        foreach(DivisionDescriptor desc in Divisions.instance.divisions)
        {
            if (desc.divisionNumber == division)
            {
                divisionNumber = divisionCount;
            }

            if(string.IsNullOrEmpty(desc.divisionIcon))
            {
                ++divisionCount;
            }
        }

        this.gaugeSprite.localEulerAngles = new Vector3(0f, 0f, maxRotate);
        // Turns the rank into a 0-to-1 fraction. In the example above, 2 / 3 is about 0.667.
        this.divisionIncrement = divisionNumber / ((float)divisionCount - 1);
        this.timer = .5f;
        moveToRotation = false;
    }

    public void RevComplete()
    {
        // A fraction of 1 (the last counted division) plays the max animation instead of a turn.
        if (divisionIncrement >= .999f)
        {
            gaugeAnim.Play("Division Gauge Max");
        }
        else
        {
            // With the default angles, a fraction of 0.667 gives -85 + 180 * 0.667, about 35
            // degrees. A fraction of 0 leaves the needle where StartGauge put it.
            float rotation = Mathf.Lerp(maxRotate, minRotate, divisionIncrement);
            rotateTo = Quaternion.Euler(0, 0, rotation);
            moveToRotation = true;
        }
    }
}
