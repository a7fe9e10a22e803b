namespace Mortis.src.Responses
{
    /// <summary>
    /// What a Behavior does to its owner once its triggers are satisfied.
    /// </summary>
    public abstract class Response
    {
        public abstract void Respond(MortisObject owner);
    }
}
