namespace Mortis.src.Responses
{
    class DoorCloseResponse : Response
    {
        public override void Respond(MortisObject owner)
        {
            owner.level.door.Close();
        }
    }
}
