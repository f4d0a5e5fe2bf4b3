/*
 * Turns a body direction into a head rotation and offset for a rider skin: the ass-to-shoulder
 * angle is subtracted from a target angle, wrapped, bent back into the allowed range, then used to
 * rotate HeadSkinPart's headPosition. HeadSkinPart reads that position from its dictionary or
 * copies it from another part.
 */
using System;
using UnityEngine;

[Serializable]
public class HeadAnimation
{
    public HeadSkinPart head;
    public Vector2 position;
    public float rotation = 0;

    public float wantedRotation = 0.20071286f;

    public float maxRotation = 0.08726646f; // 5 degrees
    public float minRotation = -1.3089969f; // -75 degrees

    public HeadAnimation(HeadSkinPart head)
    {
        this.head = head;
    }

    public void Update(Vector2 ass, Vector2 shoulder)
    {
        Vector2 chainToShoulder = shoulder - ass;

        // body angle to horizontal angle
        float bodyAngle = Mathf.Atan2(chainToShoulder.y, chainToShoulder.x);

        Update(bodyAngle);
    }

    public void Update(float bodyAngle)
    {
        // compute the wanted head angle from body angle
        rotation = wantedRotation - bodyAngle;

        // One wrap brings the difference into (-π, π]; for example 0.2 - (-3.1) = 3.3 becomes
        // about -2.98.
        if (rotation <= -Mathf.PI)
            rotation += 2 * Mathf.PI;
        else if (rotation > Mathf.PI)
            rotation -= 2 * Mathf.PI;

        // Out-of-range angles are spread linearly over the excluded arc from maxRotation to
        // minRotation + 2π rather than snapped: rotation π gives deg ≈ 0.625 and a result of about
        // -0.785, so the head moves smoothly between the limits.
        if (rotation < minRotation || rotation > maxRotation)
        {
            float a = maxRotation;
            float b = minRotation + 2 * Mathf.PI;

            if (rotation < 0) // make it positive
                rotation += 2 * Mathf.PI;

            float deg = (rotation - a) / (b - a);

            rotation = Mathf.Lerp(maxRotation, minRotation, deg);
        }

        // compute the position offset of the head due to rotation around the shoulder
        // rotate head pos around (0, 0) by rotation
        float cos = Mathf.Cos(rotation);
        float sin = Mathf.Sin(rotation);

        // headPosition is rotated about the origin by the clamped angle; head must be set first.
        position.x = cos * head.headPosition.x - sin * head.headPosition.y;
        position.y = sin * head.headPosition.x + cos * head.headPosition.y;
    }
}

[Serializable]
public class HeadSkinPart : BikeSkinPart
{
    public Vector2 headPosition;

    public HeadSkinPart(int groupId, int id, ColorOverlay[] colors)
        : base(BikePart.Head, groupId, id, colors)
    {
    }

    public HeadSkinPart(HeadSkinPart other)
        : base(other)
    {
        this.headPosition = other.headPosition;
    }

    protected override void LoadFromDictionary(MutableDictionary dict)
    {
        base.LoadFromDictionary(dict);

        headPosition.x = (float)dict["headX"];
        headPosition.y = (float)dict["headY"];
    }
}
