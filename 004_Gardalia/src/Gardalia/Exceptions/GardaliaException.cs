/*
 * Common base for most exception types here; an optional message is passed to System.Exception.
 */
using System;

namespace Gardalia.Exceptions
{
    public class GardaliaException : Exception
    {
        public GardaliaException():base(){}
        public GardaliaException(string message): base(message){}
    }
}
