/*
 * Carries out the integrity-check dialog's requests by forwarding each one to the native side
 * through ResponseHandler rather than drawing anything itself. Most requests follow one sequence:
 * ResponseStart with a response type, any named arguments, an execute call, then
 * ResponseExecuteCompleted. Progress goes straight to Facade instead. The only state read later is
 * the continuing flag from the constructor, which ShowWindow sends when it starts the check.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Mac;

namespace MacClient.UI
{

	public class IntegrityCheckDialog : IIntegrityCheckDialog
	{
		/// <summary>
		/// Set once by the constructor; ShowWindow turns it into the "continued" argument, 1 when
		/// true and 0 when false.
		/// </summary>
		private bool _continuing;
		private WaitObject _waitObject; 

		public IntegrityCheckDialog(bool continuing)
		{
			_continuing = continuing;
			// Created here and handed out as is by WaitEvent; nothing in this class signals or
			// resets it.
			_waitObject = new WaitObject(true);
		}

		public void ShowAccountError()
		{
			// Same start, execute and complete sequence as the other requests, but it uses the
			// execute call that returns an integer.
			ResponseHandler.ResponseStart(ResponseType.eIntegrityCheckShowAccountError);
			int errorResponse = ResponseHandler.ResponseExecuteInt();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void UpdateProgress(int percent)
		{
			// The int is cast to uint without a range check, so a negative percent such as -1
			// arrives as 4294967295.
			Facade.IntegrityCheckSetProgress((uint)percent);
		}

		public void UpdateStatus(string status)
		{
			ResponseHandler.ResponseStart(ResponseType.eIntegrityCheckUpdateStatus);
			// The status text travels under the "statustext" key for the native side to show.
			ResponseHandler.ResponseSetArgument("statustext", status);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void SetUnknownProgress(bool enable)
		{
		}

		public void SetComplete(bool success)
		{
			ResponseHandler.ResponseStart(ResponseType.eIntegrityCheckShowResults);
			// allDone carries the outcome as 1 for success and 0 for failure, while closeOnExit is
			// always sent as 0.
			ResponseHandler.ResponseSetIntArgument("allDone", success ? 1 : 0);
			ResponseHandler.ResponseSetIntArgument("closeOnExit", 0);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void ShowConnectionError()
		{
			ResponseHandler.ResponseStart(ResponseType.eIntegrityCheckShowConnectionError);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void ShowError()
		{
			ResponseHandler.ResponseStart(ResponseType.eIntegrityCheckShowConnectionError);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public void ForceClose()
		{
			ResponseHandler.ResponseStart(ResponseType.eIntegrityCheckCloseDialog);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public bool ErrorShown
		{
			get
			{
				bool ret = false;
				return ret;
			}
		}

		public bool Retry
		{
			get
			{
				bool ret = false;
				return ret;
			}
		}

		public IWaitObject WaitEvent
		{
			get { return _waitObject; }
		}

		#region IDialog Members
		public event System.ComponentModel.CancelEventHandler Closing;
		public event EventHandler Closed;

		public void ShowWindow()
		{
			// The check is started by this request, with the continuing flag attached before
			// execute.
			ResponseHandler.ResponseStart(ResponseType.eIntegrityRunCheck);
			if (_continuing)
			{
				ResponseHandler.ResponseSetIntArgument("continued", 1);
			}
			else
			{
				ResponseHandler.ResponseSetIntArgument("continued", 0);
			}
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}

		public GardaliaDialogResult ShowWindowDialog()
		{
			throw new NotImplementedException();
		}

		public void CloseWindow()
		{
			throw new NotImplementedException();
		}

		public void FlashWindow()
		{
			throw new NotImplementedException();
		}

		public GardaliaDialogResult GardaliaDialogResult
		{
			get { throw new NotImplementedException(); }
		}
		
		public void Dispose()
		{
		}
		#endregion		

	}
}
