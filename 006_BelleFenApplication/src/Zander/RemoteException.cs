/*
 * Carries an exception together with the identifier and command of the packet it answers, for
 * sending back through EncodeException.
 */
using System;

namespace BelleFen.Application.Zander
{
  public class RemoteException : Exception
  {
    public RemoteException(Int16 identifer, String command, Exception ex) : base("Remote Exception", ex)
    {
      this.Identifier = identifer;
      this.Command = command;
    }

    public Int16 Identifier { get; private set; }
    public String Command { get; private set; }
  }
}
