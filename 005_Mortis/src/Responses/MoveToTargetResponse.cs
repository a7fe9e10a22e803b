namespace Mortis.src.Responses
{
    /// <summary>
    /// Sends the owner toward the target.
    /// </summary>
    class MoveToTargetResponse : Response
    {
        private MoveToTarget moveToTarget;

        public MoveToTargetResponse(MoveToTarget moveToTarget)
        {
            this.moveToTarget = moveToTarget;
        }

        public override void Respond(MortisObject owner)
        {
            owner.moveToTarget = moveToTarget;
        }
    }
}
