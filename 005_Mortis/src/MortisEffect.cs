using System.Collections.Generic;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// The shader effect a level names, with its technique and parameter values. Effects are not
    /// built for this platform, so the named effect is kept but nothing is applied; a level
    /// without an effect has an empty name.
    /// </summary>
    public class MortisEffect
    {
        private MortisLevel level;
        public string Name { get; private set; }
        public string Technique { get; private set; }
        public IList<string> ParameterNames { get; private set; }
        public IDictionary<string, string> ParameterValues { get; private set; }

        public MortisEffect(MortisLevel level, string name, string technique)
        {
            this.level = level;
            Name = name;
            Technique = technique;
            ParameterNames = new List<string>();
            ParameterValues = new Dictionary<string, string>();
        }

        public void AddParameterName(string name)
        {
            ParameterNames.Add(name);
        }

        public void AddParameterValue(string name, string value)
        {
            ParameterValues[name] = value;
        }
    }
}
