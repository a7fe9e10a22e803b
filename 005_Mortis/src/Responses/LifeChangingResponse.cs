namespace Mortis.src.Responses
{
    /// <summary>
    /// Brings the owner to life or kills it, with no life taken from or given by the player.
    /// </summary>
    class LifeChangingResponse : Response
    {
        private bool setLifeTo;

        public LifeChangingResponse(bool setLifeTo)
        {
            this.setLifeTo = setLifeTo;
        }

        public override void Respond(MortisObject owner)
        {
            InteractiveMortisObject obj = (InteractiveMortisObject)owner;
            if (obj.IsAlive != setLifeTo)
                obj.IsAlive = setLifeTo;
        }
    }
}
