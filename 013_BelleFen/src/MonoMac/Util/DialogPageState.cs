using System;
using System.Threading;
using MonoMac.AppKit;

namespace BelleFen.MonoMac.Util {
    public enum DialogPageResult {
        Accept, Cancel,
        OK = Accept, Ok = Accept
    }

    /// <summary>
    /// Class that wraps common behaviors regarding a page that is used with/in a dialog.  Unlike Windows, which allow for using ShowDialog
    /// and allows for replacing your DialogResult at close, Mac OSX seems to encourage (perhaps enforce) that your dialogs quickly return
    /// control to the entry point.  So, instead of using Modal syntax above, you'll use similar a Modal syntax below.
    /// Your entry method will call Wait() and call Continue() whenever your dialog is closed
    /// without it actually being closed.
    /// </summary>
    public class DialogPageState {
        readonly NSViewController m_viewController;

        /// <summary>
        /// Starts unsignalled so Wait blocks; auto-reset means each Set releases one waiter and
        /// then closes again.
        /// </summary>
        readonly AutoResetEvent m_autoResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Stays Cancel until a Continue call lands while Wait is blocking, so an unanswered dialog
        /// reads as cancelled.
        /// </summary>
        DialogPageResult m_result = DialogPageResult.Cancel;
        int m_resultCode;
        NSWindow m_mainWindow;

        public DialogPageState(NSViewController viewController) {
            m_viewController = viewController;

            // Only the main window at construction time is hooked; a window that becomes main
            // later is not watched.
            m_mainWindow = NSApplication.SharedApplication.MainWindow;
        }

        public DialogPageResult Result {
            get {
                return m_result;
            }
        }

        public int ResultCode {
            get {
                return m_resultCode;
            }
        }

        /// <summary>
        /// Is the Win executing the call to the blocking method Wait() that is waiting for a call to method Continue() to return control and results.
        /// </summary>
        public bool IsWaiting {
            get;
            private set;
        }

        /// <summary>
        /// Call to wait for the dialog to close.  Useful when you have a dialog you want to behave more like a Modal dialog.
        /// </summary>
        public bool Wait() {
            try {
                this.IsWaiting = true;
                if(NSApplication.SharedApplication != null)
                    NSApplication.SharedApplication.WillTerminate += Application_WillTerminate;
                if(m_mainWindow != null)
                    m_mainWindow.WillClose += Window_WillClose;
                // Blocks the calling thread with no timeout; if called on the main thread,
                // Continue must come from another thread or this never returns.
                return m_autoResetEvent.WaitOne();
            } finally {
                this.IsWaiting = false;
                if(NSApplication.SharedApplication != null)
                    NSApplication.SharedApplication.WillTerminate -= Application_WillTerminate;
                if(m_mainWindow != null)
                    m_mainWindow.WillClose -= Window_WillClose;
            }
        }

        /// <summary>
        /// Call to cancel the dialog.  Result will be Cancel.
        /// </summary>
        public bool Cancel() {
            return this.Continue(DialogPageResult.Cancel);
        }

        /// <summary>
        /// Call to continue past the dialog.  Wait() will return true.
        /// </summary>
        public bool Continue() {
            return this.Continue(DialogPageResult.Accept);
        }

        ///<summary>
        /// Call to continue past the dialog.
        /// </summary>
        public bool Continue(DialogPageResult result, int resultCode = 0) {
            // A Continue with nobody waiting is dropped and returns false, so result and code stay
            // untouched and no stray signal lets a later Wait return at once.
            if(this.IsWaiting) {
                m_result = result;
                m_resultCode = resultCode;

                // Result and code are stored before Set so the released waiter reads the new
                // values.
                m_autoResetEvent.Set();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Quitting or closing the main window counts as a cancel, so a blocked Wait is released
        /// instead of hanging.
        /// </summary>
        void Application_WillTerminate(object sender, EventArgs e) {
            this.Cancel();
        }

        void Window_WillClose(object sender, EventArgs e) {
            this.Cancel();
        }
    }
}
