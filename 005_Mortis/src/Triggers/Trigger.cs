namespace Mortis.src.Triggers
{
    /// <summary>
    /// A condition a Behavior tests on its owner each frame.
    /// </summary>
    public abstract class Trigger
    {
        public abstract bool IsSatisfied(MortisObject owner);
    }
}
