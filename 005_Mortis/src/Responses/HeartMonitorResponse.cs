namespace Mortis.src.Responses
{
    /// <summary>
    /// Makes the owning heart monitor show the patient's life: working while it lives, silent
    /// once it is dead.
    /// </summary>
    class HeartMonitorResponse : Response
    {
        private string patientName;

        public HeartMonitorResponse(string patientName)
        {
            this.patientName = patientName;
        }

        public override void Respond(MortisObject owner)
        {
            InteractiveMortisObject patient = (InteractiveMortisObject)owner.level.ObjectRegister[patientName];
            ((HeartMonitor)owner).TurnOn(patient.IsAlive);
        }
    }
}
