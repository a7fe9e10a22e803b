using System;

namespace BelleFen.Application.Attributes
{
    /// <summary>
    /// Attribute which specifies how to interact with configuration files
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class SettingsAttribute : Attribute
    {
        /// <summary>
        /// A value of 100 is used when no priority is supplied. The shown code places no bounds on
        /// it.
        /// </summary>
        public SettingsAttribute(int priority = 100)
        {
            Priority = priority;
        }

        /// <summary>
        /// The priority that this file has in relation to the entire scope 
        /// of configuration files.  Should you have 30 config files, you can
        /// specify which specific files should be reference in the event of
        /// a collision and which have a lower priority.
        /// </summary>
        public Int32 Priority { get; private set; }
    }
}
