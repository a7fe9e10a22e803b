namespace Mortis.src.Responses
{
    class DoorOpenResponse : Response
    {
        public override void Respond(MortisObject owner)
        {
            owner.level.door.Open();
        }
    }
}
