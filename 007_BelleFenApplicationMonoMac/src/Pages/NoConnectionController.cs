/*
 * Shows the no-connection page in the main window and holds the calling thread until its single
 * button is pressed. Show sets the page and the button caption on the UI thread, then waits on a
 * DialogPageState that the button handler continues. Its result is whether that state's Result is
 * OK.
 */
using MonoMac.AppKit;
using MonoMac.Foundation;
using BelleFen.MonoMac.Util;
using System;

namespace BelleFen.Application.MonoMac.Pages
{
    [Register ("NoConnectionController")]
    public class NoConnectionController : NSViewController
    {
        private DialogPageState m_pageState;

        #region Constructors

        public NoConnectionController()
            : base("NoConnection", NSBundle.MainBundle)
        {
            this.m_pageState = new DialogPageState(this);
        }

        #endregion

        [Outlet]
        private NSButton cmdContinue { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (this.cmdContinue != null)
            {
                this.cmdContinue.Dispose();
                this.cmdContinue = null;
            }
        }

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

        /// <summary>
        /// showContinue only switches the caption between Continue and Exit; the same handler runs
        /// either way. For example, ApplicationBase passes false for a required check that found no
        /// connection.
        /// </summary>
        public bool Show(string message, bool showContinue)
        {
            // Show ...
            ApplicationBase.Current.InvokeOnUI(
                () =>
                {
                    ApplicationBase.Current.SetPage(this);
                    this.cmdContinue.Title = showContinue ? "Continue" : "Exit";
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
