namespace Mortis.src.Triggers
{
    /// <summary>
    /// Satisfied while the monitored interactive object is alive (triggerOnAlive) or dead (not
    /// triggerOnAlive).
    /// </summary>
    internal class LifeTrigger : Trigger
    {
        private string objectToMonitor;
        private bool triggerOnAlive;

        public LifeTrigger(string objectToMonitor, bool triggerOnAlive)
        {
            this.objectToMonitor = objectToMonitor;
            this.triggerOnAlive = triggerOnAlive;
        }

        public override bool IsSatisfied(MortisObject owner)
        {
            InteractiveMortisObject monitored = (InteractiveMortisObject)owner.level.ObjectRegister[objectToMonitor];
            return monitored.IsAlive == triggerOnAlive;
        }
    }
}
