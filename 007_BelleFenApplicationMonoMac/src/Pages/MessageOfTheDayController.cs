/*
 * Shows the message of the day as a page in the main window and holds the calling thread until the
 * user presses Continue. Show puts the page and text in place on the UI thread, then waits on a
 * DialogPageState. The button handler calls Continue on that same state, and Show reports whether
 * its Result is OK.
 */
using MonoMac.AppKit;
using MonoMac.Foundation;
using BelleFen.MonoMac.Util;
using System;

namespace BelleFen.Application.MonoMac.Pages
{
    [Register ("MessageOfTheDayController")]
    public class MessageOfTheDayController : NSViewController
    {
        private DialogPageState m_pageState;

        #region Constructors

        public MessageOfTheDayController()
            : base("MessageOfTheDay", NSBundle.MainBundle)
        {
            this.m_pageState = new DialogPageState(this);
        }

        #endregion

        [Outlet]
        private NSButton cmdContinue { get; set; }

        [Outlet]
        private NSTextField txtMessage { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (this.txtMessage != null)
            {
                this.txtMessage.Dispose();
                this.txtMessage = null;
            }

            if (this.cmdContinue != null)
            {
                this.cmdContinue.Dispose();
                this.cmdContinue = null;
            }
        }

        /// <summary>
        /// Runs after the nib loads: it enables the side bar and config buttons for this page and
        /// wires the Continue button to the page state.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Menu Icons ...
            ApplicationBase application = ApplicationBase.Current;
            application.EnableDisableSideBarButtons(true);
            application.EnableDisableConfigButton(true);

            // Handlers ...
            this.cmdContinue.Activated += this.cmdContinue_Activated;
        }

        public bool Show(string message, DateTime lastSet)
        {
            // Show ...
            ApplicationBase.Current.InvokeOnUI(
                () =>
                {
                    ApplicationBase.Current.SetPage(this);
                    this.txtMessage.StringValue = message;
                }
            );

            // Wait ...
            this.m_pageState.Wait();

            return (this.m_pageState.Result == DialogPageResult.OK);
        }

        private void cmdContinue_Activated(object sender, EventArgs e)
        {
            this.m_pageState.Continue();
        }
    }
}
