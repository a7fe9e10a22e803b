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
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public static extern void __ResponseStart(ResponseType command, int commandID);

    /// <summary>
    /// Public managed wrapper that forwards to the internal call, so callers do not bind to the
    /// native entry point directly.
    /// </summary>
    public static void ResponseStart(ResponseType command, int commandID)
    {
      __ResponseStart(command, commandID);
    }

		//*****************************************************************
		// ResponseSetArgument
    //
		// Sets a string parameter for responses.
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void ResponseSetArgument(string key, string value);

		//*****************************************************************
		// ResponseSetIntArgument
    //
		// Sets an int parameter for responses.
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void ResponseSetIntArgument(string key, int value);
    
		//*****************************************************************
		// ResponseSetLongArgument
    //
		// Sets an Long parameter for responses.
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void ResponseSetLongArgument(string key, long value);

		//*****************************************************************
		// ResponseSetPointerArgument
    //
		// Sets a pointer parameter for responses.
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public unsafe extern static void ResponseSetPointerArgument(string key, void* ptr, ulong length);
    
		//*****************************************************************
		// ResponseSetStringArrayArgument
    //
		// Sets a string array parameter for responses.
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void ResponseSetStringArrayArgument(string key, string[ ] stringList);

    //*****************************************************************
    // ResponseExecuteUnsignedInt
    //
    // Sends a response with an unisigned interger as its return value
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static uint ResponseExecuteUnsignedInt();

    //*****************************************************************
		// ResponseExecute
    //
		// Send a response with no return type.
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void ResponseExecute();
	
    
    //*****************************************************************
    // ResponseExecuteString
    //
    // Sends a response with a response.
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static string ResponseExecuteString();

    //*****************************************************************
    // ResponseExecuteUnsignedLong
    //
    // Sends a response with a response.
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static ulong ResponseExecuteUnsignedLong();


    //*****************************************************************
    // ResponseExecuteInt
    //
    // Sends a response with an int response.
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static int ResponseExecuteInt();
	
    //*****************************************************************
    // ResponseExecuteLong
    //
    // Sends a response with a Long response.
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static long ResponseExecuteLong();

    //*****************************************************************
    // ResponseExecuteArray
    //
    // Sends a response with an array response.
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static string[ ] ResponseExecuteArray();

    //*****************************************************************
    // ResponseExecuteCompleted
    //
    // Send a response indicating that an asynchronous responses has
    // finished
    //*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void ResponseExecuteCompleted();

    //*****************************************************************
		// LogNormal
    //
		// Messages for logging to a file
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void LogNormal(string msg);

    //*****************************************************************
		// LogVerbose
    //
		// Messages for logging to a file
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void LogVerbose(string msg);

    //*****************************************************************
		// LogDetail
    //
		// Messages for logging to a file
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void LogDetail(string msg);

    //*****************************************************************
		// LogError
    //
		// Messages for logging to a file
		//*****************************************************************
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    public extern static void LogError(string msg);


  };
}
