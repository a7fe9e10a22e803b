namespace Mortis.src
{
    /// <summary>
    /// The first and last frame (both included) of an animation on its sheet.
    /// </summary>
    public class AnimationSlice
    {
        public int start;
        public int end;

        public AnimationSlice(int start, int end)
        {
            this.start = start;
            this.end = end;
        }
    }
}
