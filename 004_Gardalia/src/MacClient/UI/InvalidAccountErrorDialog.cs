/*
 * Shows the invalid-account message by sending fields of the stored account, plus the base domain,
 * to the native side through ResponseHandler. The constructor only captures the account and base
 * domain. Of the dialog members, FlashWindow is the one that builds the eShowInvalidAccountError
 * request and runs it through start, arguments, execute and complete.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Mac;

namespace MacClient.UI
{
    /// <summary>
    /// Displays a message when the account is invalid
    /// </summary>
    class InvalidAccountErrorDialog : IDialog
    {
        #region Members

        /// <summary>
        /// Supplies the subdomain, autologin, brand id, status and username sent by FlashWindow.
        /// </summary>
        private Account _acc;
        private string _basedomain;

        #endregion

        #region Constructors

        public InvalidAccountErrorDialog(Account acc, string basedomain)
        {
            _acc = acc;
            _basedomain = basedomain;
        }
        #endregion

        #region IDialog Members

        public event System.ComponentModel.CancelEventHandler Closing;
        public event EventHandler Closed;

        public void ShowWindow()
        {
            throw new NotImplementedException();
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
            ResponseHandler.ResponseStart(ResponseType.eShowInvalidAccountError);
            ResponseHandler.ResponseSetArgument("subdomain", _acc.SubDomain);
			ResponseHandler.ResponseSetArgument("basedomain", _basedomain);
			ResponseHandler.ResponseSetArgument("autologin", _acc.AutoLogin);
			// BrandId goes through int, but Status is first narrowed to short and then widened for
			// the int argument, so only Status values within short range arrive unchanged.
			ResponseHandler.ResponseSetIntArgument("brandid", (int)_acc.BrandId);
			ResponseHandler.ResponseSetIntArgument("status", (short)_acc.Status);
            ResponseHandler.ResponseSetArgument("username", _acc.Username);
			// Execute is followed by ResponseExecuteCompleted, matching the sequence the other
			// dialogs use.
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public GardaliaDialogResult GardaliaDialogResult
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
