using System;

namespace Gardalia.Mac
{
  /// <summary>
  /// Managed side of the reply channel. The InternalCall methods are provided by the hosting native
  /// runtime, and a response is built by calling ResponseStart, then the setters, then one Execute
  /// variant.
  /// </summary>
  public class ResponseHandler
	{
    //*****************************************************************
		// ResponseStart
    //
		// publicly visible function for starting a command
    //
    // this has to be done in man c because you cant compile all the
    // possible and 'extended' versions of CommandStart that may or
    // may not be there.... (you would have to examine C++ exe images)
		//*****************************************************************
    
    public static void __ResponseStart(ResponseType command, int commandID) { NativeHost.Call("__ResponseStart", command, commandID); }

    /// <summary>
    /// Public managed wrapper that forwards to the internal call, so callers do not bind to the
    /// native entry point directly.
    /// </summary>
    public static void ResponseStart(ResponseType command, int commandID)
    {
      __ResponseStart(command, commandID);
    }

    /// <summary>
    /// Starts a response that answers no particular command (id 0).
    /// </summary>
    public static void ResponseStart(ResponseType command)
    {
      ResponseStart(command, 0);
    }

		//*****************************************************************
		// ResponseSetArgument
    //
		// Sets a string parameter for responses.
		//*****************************************************************
    public static void ResponseSetArgument(string key, string value) { NativeHost.Call("ResponseSetArgument", key, value); }

		//*****************************************************************
		// ResponseSetIntArgument
    //
		// Sets an int parameter for responses.
		//*****************************************************************
    public static void ResponseSetIntArgument(string key, int value) { NativeHost.Call("ResponseSetIntArgument", key, value); }
    
		//*****************************************************************
		// ResponseSetLongArgument
    //
		// Sets an Long parameter for responses.
		//*****************************************************************
    public static void ResponseSetLongArgument(string key, long value) { NativeHost.Call("ResponseSetLongArgument", key, value); }

		//*****************************************************************
		// ResponseSetPointerArgument
    //
		// Sets a pointer parameter for responses.
		//*****************************************************************
    public unsafe static void ResponseSetPointerArgument(string key, void* ptr, ulong length) { NativeHost.Call("ResponseSetPointerArgument", key, (IntPtr)ptr, length); }
    
		//*****************************************************************
		// ResponseSetStringArrayArgument
    //
		// Sets a string array parameter for responses.
		//*****************************************************************
    public static void ResponseSetStringArrayArgument(string key, string[ ] stringList) { NativeHost.Call("ResponseSetStringArrayArgument", key, stringList); }

    //*****************************************************************
    // ResponseExecuteUnsignedInt
    //
    // Sends a response with an unisigned interger as its return value
    //*****************************************************************
    public static uint ResponseExecuteUnsignedInt() { return NativeHost.Call<uint>("ResponseExecuteUnsignedInt"); }

    //*****************************************************************
		// ResponseExecute
    //
		// Send a response with no return type.
		//*****************************************************************
    public static void ResponseExecute() { NativeHost.Call("ResponseExecute"); }
	
    
    //*****************************************************************
    // ResponseExecuteString
    //
    // Sends a response with a response.
    //*****************************************************************
    public static string ResponseExecuteString() { return NativeHost.Call<string>("ResponseExecuteString"); }

    //*****************************************************************
    // ResponseExecuteUnsignedLong
    //
    // Sends a response with a response.
    //*****************************************************************
    public static ulong ResponseExecuteUnsignedLong() { return NativeHost.Call<ulong>("ResponseExecuteUnsignedLong"); }


    //*****************************************************************
    // ResponseExecuteInt
    //
    // Sends a response with an int response.
    //*****************************************************************
    public static int ResponseExecuteInt() { return NativeHost.Call<int>("ResponseExecuteInt"); }
	
    //*****************************************************************
    // ResponseExecuteLong
    //
    // Sends a response with a Long response.
    //*****************************************************************
    public static long ResponseExecuteLong() { return NativeHost.Call<long>("ResponseExecuteLong"); }

    //*****************************************************************
    // ResponseExecuteArray
    //
    // Sends a response with an array response.
    //*****************************************************************
    public static string[ ] ResponseExecuteArray() { return NativeHost.Call<string[]>("ResponseExecuteArray"); }

    //*****************************************************************
    // ResponseExecuteCompleted
    //
    // Send a response indicating that an asynchronous responses has
    // finished
    //*****************************************************************
    public static void ResponseExecuteCompleted() { NativeHost.Call("ResponseExecuteCompleted"); }

    //*****************************************************************
		// LogNormal
    //
		// Messages for logging to a file
		//*****************************************************************
    public static void LogNormal(string msg) { NativeHost.Call("LogNormal", msg); }

    //*****************************************************************
		// LogVerbose
    //
		// Messages for logging to a file
		//*****************************************************************
    public static void LogVerbose(string msg) { NativeHost.Call("LogVerbose", msg); }

    //*****************************************************************
		// LogDetail
    //
		// Messages for logging to a file
		//*****************************************************************
    public static void LogDetail(string msg) { NativeHost.Call("LogDetail", msg); }

    //*****************************************************************
		// LogError
    //
		// Messages for logging to a file
		//*****************************************************************
    public static void LogError(string msg) { NativeHost.Call("LogError", msg); }


  };
}
