namespace FMOOD.Internal
{
    /// <summary>
    /// A stretch of a parameter's axis, from min to max.
    /// </summary>
    public struct Range
    {
        public float min;
        public float max;

        public Range(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }
}
