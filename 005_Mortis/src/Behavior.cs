using System.Collections.Generic;
using System.Linq;

using Mortis.src.Responses;
using Mortis.src.Triggers;

namespace Mortis.src
{
    /// <summary>
    /// Runs its responses on the owner in every frame in which its triggers are satisfied: all of
    /// them when requireAll is set (no trigger at all then counts as satisfied), at least one
    /// otherwise. A oneTime behavior runs its responses only the first time.
    /// </summary>
    public class Behavior
    {
        public bool requireAll;
        public bool oneTime;
        private bool done;
        private readonly IList<Trigger> triggers;
        private readonly IList<Response> responses;

        public Behavior(IList<Trigger> triggers, IList<Response> responses, bool requireAll, bool oneTime)
        {
            this.triggers = triggers ?? new List<Trigger>();
            this.responses = responses ?? new List<Response>();
            this.requireAll = requireAll;
            this.oneTime = oneTime;
        }

        public void AddTrigger(Trigger trigger)
        {
            triggers.Add(trigger);
        }

        public void AddResponse(Response response)
        {
            responses.Add(response);
        }

        public void Check(MortisObject owner)
        {
            if (oneTime && done)
                return;

            bool satisfied = requireAll ? triggers.All(t => t.IsSatisfied(owner))
                                        : triggers.Any(t => t.IsSatisfied(owner));
            if (!satisfied)
                return;

            foreach (Response response in responses)
                response.Respond(owner);
            done = true;
        }
    }
}
