namespace Mortis.src
{
    /// <summary>
    /// What a level file says about one animation state of an object; the Animation is built from
    /// it when the object loads its content.
    /// </summary>
    public class AnimationInfo
    {
        public AnimationSlice animationSlice;
        public string textureName;
        public int width;
        public int height;
        public bool loop;
        public bool reverse;
        public int fps;
        public bool overrideTransition;

        public AnimationInfo(AnimationSlice animationSlice, string textureName, int width, int height,
                             bool loop, bool reverse, int fps, bool overrideTransition)
        {
            this.animationSlice = animationSlice;
            this.textureName = textureName;
            this.width = width;
            this.height = height;
            this.loop = loop;
            this.reverse = reverse;
            this.fps = fps;
            this.overrideTransition = overrideTransition;
        }
    }
}
