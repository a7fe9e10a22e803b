/*
 * Adds to the non-UI core base an Application property that returns ApplicationBase.Current on
 * every read.
 */
using BelleFen.Application;

namespace BelleFen.Application.UI
{
    public abstract class ApplicationCoreBase : BelleFen.Application.ApplicationCoreBase
    {
        public ApplicationBase Application
        {
            get
            {
                return ApplicationBase.Current;
            }
        }
    }
}
