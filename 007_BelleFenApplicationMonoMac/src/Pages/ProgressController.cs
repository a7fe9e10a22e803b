/*
 * Controls the progress page loaded from the "Progress" nib. Once loaded, it hides the level bar,
 * starts the spinning indicator and sets the side bar and config buttons. SetProgress replaces the
 * label text. Updates come through Progress, which first puts this page in the main window on the
 * UI thread.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace BelleFen.Application.MonoMac.Pages
{
	[Register ("ProgressController")]
	public class ProgressController : NSViewController 
	{
        #region Constructors
        public ProgressController()
            : base("Progress", NSBundle.MainBundle)
        {
        }
        #endregion

        [Outlet]
        private NSLevelIndicator barProgress { get; set; }

        [Outlet]
        private NSTextField lblProgress { get; set; }

        [Outlet]
        private NSProgressIndicator piProgress { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (this.barProgress != null)
            {
                this.barProgress.Dispose();
                this.barProgress = null;
            }

            if (this.lblProgress != null)
            {
                this.lblProgress.Dispose();
                this.lblProgress = null;
            }

            if (this.piProgress != null)
            {
                this.piProgress.Dispose();
                this.piProgress = null;
            }
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Menu Icons ...
            ApplicationBase application = ApplicationBase.Current;
            application.EnableDisableSideBarButtons(true);
            // The config button is disabled while progress is shown, unlike on the dialog pages,
            // which enable it.
            application.EnableDisableConfigButton(false);

            // Show ...
            this.barProgress.Hidden = true;
            this.piProgress.StartAnimation(this);
        }

        /// <summary>
        /// String.Format throws FormatException when format refers to an argument that args does
        /// not supply.
        /// </summary>
        public void SetProgress(string format, params object[] args)
        {
            this.lblProgress.StringValue = String.Format(format, args);
        }
    }
}
