/*
 * Carries one master key string per assembly, stored exactly as passed with no checks.
 */
using System;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class MasterKeyAttribute : Attribute
    {
        public MasterKeyAttribute(string masterKey)
        {
            MasterKey = masterKey;
        }

        public string MasterKey { get; private set; }
    }
}
