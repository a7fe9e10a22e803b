/*
 * Message-only exception formatting an object name and integer result, such as
 * "DatabaseObjectName: Orders. Result: 3".
 */
namespace Gardalia.Exceptions
{
    public class UnsupportedDatabaseResultException: GardaliaException
    {
        public UnsupportedDatabaseResultException(string DatabaseObjectName, int Result) : base(string.Format("DatabaseObjectName: {0}. Result: {1}", DatabaseObjectName, Result)) { }
    }
}//END NS
