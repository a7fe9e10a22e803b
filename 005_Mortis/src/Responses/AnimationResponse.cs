namespace Mortis.src.Responses
{
    /// <summary>
    /// Plays one of the owner's animations (such as "special") from its start; the owner falls
    /// back to its state animation when a play-once animation ends.
    /// </summary>
    class AnimationResponse : Response
    {
        private string animationName;

        public AnimationResponse(string animationName)
        {
            this.animationName = animationName;
        }

        public override void Respond(MortisObject owner)
        {
            InteractiveMortisObject obj = (InteractiveMortisObject)owner;
            Animation animation = obj.animationMap[animationName];
            if (obj.CurrentAnimation != animation)
            {
                obj.CurrentAnimation = animation;
                animation.Reset();
                animation.Play();
            }
        }
    }
}
