/*
 * Declares a callback signature that receives one log line item.
 */
namespace BelleFen.Logging
{
  public delegate void LogFilterHandler(LogItemLine logItem);
}
