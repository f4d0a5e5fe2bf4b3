/*
 * Stores terrain heights as a flat int array indexed x + z * xsize and lengthens a height row by
 * repeating it with smoothed joins. ExtendHeightMap replaces heightData and xsize through
 * SetHeightData, so later lookups and min/max scans see the extended row; stepScale is kept for
 * callers.
 */
using UnityEngine;

public class HeightMap
{
    public HeightMap()
    {
    }

    public int[] heightData { get; set; }
    public int xsize { get; set; }
    public int ysize { get; set; }
    public int padding { get; set; }
    public Vector3 stepScale { get; set; } // world pos divided by stepScale to get height map pos

    public void SetHeightData(int[] heightData, int xsize, int ysize)
    {
        this.heightData = heightData;
        this.xsize = xsize;
        this.ysize = ysize;
    }

    /// <summary>
    /// With tension fixed at 1, the tangents m0 and m1 are always zero, so y0 and y3 have no effect
    /// and the result eases from y1 at mu 0 to y2 at mu 1; y1 = 10, y2 = 20, mu = 0.5 gives 15,
    /// truncated toward zero by the int cast.
    /// </summary>
    private int HermiteInterpolate(double y0, double y1, double y2, double y3, double mu)
    {
        double mu2, mu3;
        double tension = 1; // 1 is high, 0 normal, -1 is low
        double bias = 0; // 0 is even, positive is towards first segment, negative towards the other

        double m0, m1, a0, a1, a2, a3;

        mu2 = mu * mu;
        mu3 = mu2 * mu;
        m0 = (y1 - y0) * (1 + bias) * (1 - tension) / 2;
        m0 += (y2 - y1) * (1 - bias) * (1 - tension) / 2;
        m1 = (y2 - y1) * (1 + bias) * (1 - tension) / 2;
        m1 += (y3 - y2) * (1 - bias) * (1 - tension) / 2;
        a0 = 2 * mu3 - 3 * mu2 + 1;
        a1 = mu3 - 2 * mu2 + mu;
        a2 = mu3 - mu2;
        a3 = -2 * mu3 + 3 * mu2;

        return (int)(a0 * y1 + a1 * m0 + a2 * m1 + a3 * y2);
    }

    public void ExtendHeightMap(int start, int times, int padding, int end) // start, times, padding and end is in height map units (meters for speed runners)
    {
        this.padding = padding;

        // Layout is start copies of the first sample, then times copies of the row with padding
        // blended samples between copies, then end samples; start 2, xsize 4, times 3, padding 5,
        // end 1 gives 2 + 12 + 10 + 1 = 25.
        int newXsize = start + xsize * times + padding * (times - 1) + end;
        int[] srcData = heightData;
        int[] newHeightData = new int[newXsize];

        int i;

        for (i = 0; i < start; i++)
            newHeightData[i] = srcData[0];
        for (int t = 0; t < times; t++)
        {
            for (int x = 0; x < xsize; x++)
            {
                newHeightData[i] = srcData[x];
                i++;
            }

            if (t != times - 1)
                for (int p = 0; p < padding; p++)
                {
                    // mu runs from 1/padding up to 1, so the last padding sample already equals
                    // srcData[0], the value the next copy begins with.
                    double mu = (p + 1) / (double)padding;
                    newHeightData[i] = HermiteInterpolate(srcData[xsize - 2], srcData[xsize - 1], srcData[0], srcData[1], mu);
                    i++;
                }
        }

        for (int e = 0; e < end; e++)
        {
            double mu = (e + 1) / (double)end;
            // y1 and y2 are both the last sample here, so every end sample equals it and the tail
            // is flat.
            newHeightData[i] = HermiteInterpolate(srcData[xsize - 2], srcData[xsize - 1], srcData[xsize - 1], srcData[xsize - 1], mu);
            i++;
        }

        SetHeightData(newHeightData, newXsize, ysize);
    }

    public int GetTrueHeightAtPoint(int x, int z)
    {
        int index = x + z * xsize;

        return heightData[index];
    }

    public int FindLowestY()
    {
        if (heightData.Length == 0)
            return 0;

        int min = heightData[0];

        for (int i = 0; i < heightData.Length; i++)
        {
            int current = heightData[i];

            if (current < min)
                min = current;
        }

        return min;
    }
    public void FindExtremeY(out float min, out float max, int ignoreAtStart = 0)
    {
        if (heightData.Length == 0)
        {
            min = 0;
            max = 0;
            return;
        }

        // Samples before ignoreAtStart take no part in either result.
        min = max = heightData[ignoreAtStart];

        for (int i = ignoreAtStart; i < heightData.Length; i++)
        {
            int current = heightData[i];

            min = Mathf.Min(min, current);
            max = Mathf.Max(max, current);
        }
    }
}
