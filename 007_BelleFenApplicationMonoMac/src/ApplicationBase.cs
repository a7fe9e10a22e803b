/*
 * Provides the MonoMac user interface for the shared application base class. It builds the main
 * window, the exception window and the page controllers on the thread that starts the UI, runs the
 * AppKit event loop, and answers the base class's callbacks by putting the matching page into the
 * main window. Worker code reaches the UI through InvokeOnUI, which either runs a delegate
 * directly on the UI thread or queues it to the main thread and blocks until it has run. Page
 * controllers call back through Current for SetPage and for the side bar and config buttons.
 * OnStartThreadUI has to run before the overrides that use the controller fields.
 */
using MonoMac.Foundation;
using BelleFen.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BelleFen.Application.MonoMac
{
    public abstract class ApplicationBase : BelleFen.Application.UI.ApplicationBase
    {
        /// <summary>
        /// Each controller stays null until OnStartThreadUI creates it, and then lives for the
        /// whole application. Pages are reused, not recreated, each time a callback shows them.
        /// </summary>
        private Windows.MainWindowController m_mainWindowController = null;
        private Windows.ExceptionWindowController m_exceptionWindowController = null;
        private Pages.ProgressController m_progressController = null;
        private Pages.NoConnectionController m_noConnectionController = null;
        private Pages.RegistrationSelectController m_registrationSelectController = null;
        private Pages.RegistrationStandardController m_registrationStandardController = null;
        private Pages.RegistrationUniqueSiteCodeController m_registrationUniqueSiteCodeController = null;
        private Pages.MessageOfTheDayController m_messageOfTheDayController = null;

        protected ApplicationBase() : base()
        {
        }

        /// <summary>
        /// Casts the base class's Current, so a null there gives null here. An application that is
        /// not a MonoMac ApplicationBase throws InvalidCastException.
        /// </summary>
        public static new ApplicationBase Current
        {
            get { return (ApplicationBase)UI.ApplicationBase.Current; }
        }

        /// <summary>
        /// Creates every controller on the calling thread and returns that thread as the UI thread.
        /// A failure in any constructor is rethrown as an ApplicationException, with the original
        /// as its inner exception.
        /// </summary>
        protected override Thread OnStartThreadUI()
        {
            Logging.Log.WriteLine(null, Logging.LogLevels.Normal, Logging.LogTypes.Informational, null, 0, "Initializing MonoMac Application ...", null, null, null, null, null);

            try
            {
                // Windows ...

                // Main
                this.m_mainWindowController = new Windows.MainWindowController();
                // Made the main window at once, since every page is shown inside it through
                // SetPage.
                this.m_mainWindowController.Window.MakeMainWindow();

                // Exception
                this.m_exceptionWindowController = new Windows.ExceptionWindowController();

                // Pages ...

                // Progress
                this.m_progressController = new Pages.ProgressController();

                // NoConnection
                this.m_noConnectionController = new Pages.NoConnectionController();

                // RegistrationSelect
                this.m_registrationSelectController = new Pages.RegistrationSelectController();

                // RegistrationStandard
                this.m_registrationStandardController = new Pages.RegistrationStandardController();

                // RegistrationUniqueSiteCode
                this.m_registrationUniqueSiteCodeController = new Pages.RegistrationUniqueSiteCodeController();

                // MessageOfTheDay
                this.m_messageOfTheDayController = new Pages.MessageOfTheDayController();

                // Return the UI Thread ...
                return Thread.CurrentThread;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Could not Start UI Controllers", ex);
            }
        }

        /// <summary>
        /// Titles the main window with the entry assembly's AssemblyTitle, or its assembly name
        /// when there is none. It then blocks in NSApplication.Run, and applicationRunning is set
        /// only after that call returns.
        /// </summary>
        protected override void OnMessagePump(ManualResetEvent applicationRunning, ApplicationCoreBase applicationCore)
        {
            // Run
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly.HasAttribute<AssemblyTitleAttribute>())
            {
                this.m_mainWindowController.Window.Title = entryAssembly.GetAttribute<AssemblyTitleAttribute>().Title;
            }
            else
            {
                this.m_mainWindowController.Window.Title = entryAssembly.GetName().Name;
            }

            global::MonoMac.AppKit.NSApplication.SharedApplication.Run();

            // Signal we are done ...
            applicationRunning.Set();
        }

        /// <summary>
        /// Maps the check result to a text resource, fills in its variables and, for the
        /// no-connection results, shows the no-connection page, blocking inside Show until its
        /// button is pressed. RoutedConnection loads its text but shows nothing, and other results
        /// load no text. For example, NoConnection with isRequired true shows the page with an Exit
        /// button, while NoConnection_InGrace always offers Continue.
        /// </summary>
        protected override bool OnConnectCheck(Application.Progress progress, SortedList<string, object> variables, ConnectCheckResults result, bool showWarning, bool isRequired)
        {
            string template = null;
            switch (result)
            {
                case ConnectCheckResults.NoConnection:
                    template = "Resources.Strings.txtNoConnection.txt";
                    break;

                case ConnectCheckResults.NoConnection_InGrace:
                    template = "Resources.Strings.txtNoConnection_Grace.txt";
                    break;

                case ConnectCheckResults.NoConnection_GraceExpired:
                    template = "Resources.Strings.txtNoConnection_Grace_Expired.txt";
                    break;

                case ConnectCheckResults.RoutedConnection:
                    template = "Resources.Strings.txtRoutedConnection.txt";
                    break;
            }

            if (!string.IsNullOrEmpty(template))
            {
                string messageDetail = Util.Resources.Strings.GetString(template).ReplaceVariables(variables);
                switch (result)
                {
                    case ConnectCheckResults.NoConnection_InGrace:
                        this.m_noConnectionController.Show(messageDetail, true);
                        break;

                    case ConnectCheckResults.NoConnection:
                    case ConnectCheckResults.NoConnection_GraceExpired:
                        this.m_noConnectionController.Show(messageDetail, !isRequired);
                        break;

                    case ConnectCheckResults.RoutedConnection:
                        break;
                }
            }

            // Return the results ...
            return true;
        }

        /// <summary>
        /// Returns without prompting when there is exactly one type, or when registrationType
        /// already holds a value. Otherwise the selection page's result is returned. For example,
        /// types {A, B} with registrationType "B" returns true and keeps "B", but an empty
        /// registrationType opens the page.
        /// </summary>
        protected override bool OnRegistrationSelect(Application.Progress progress, SortedList<string, object> variables, IEnumerable<string> registrationTypes, ref string registrationType)
        {
            // Do not display dialog if only one registration type ...
            if (registrationTypes.Count() == 1)
            {
                registrationType = registrationTypes.First();
                return true;
            }

            if (string.IsNullOrEmpty(registrationType))
            {
                return this.m_registrationSelectController.Show(variables, registrationTypes, ref registrationType);
            }

            return true;
        }

        /// <summary>
        /// The filled-in text and uniqueSiteCode, passed by ref, go to the page's Show, and its
        /// bool result is returned.
        /// </summary>
        protected override bool OnRegistrationUniqueSiteCode(Application.Progress progress, SortedList<string, object> variables, ref string uniqueSiteCode)
        {
            string messageDetail = Util.Resources.Strings.GetString("Resources.Strings.txtRegistrationUniqueSiteCode.txt").ReplaceVariables(variables);
            return this.m_registrationUniqueSiteCodeController.Show(messageDetail, ref uniqueSiteCode);
        }

        /// <summary>
        /// Like OnRegistrationUniqueSiteCode, but it also passes installationKey to the page and
        /// hands registrationKey over by ref.
        /// </summary>
        protected override bool OnRegistrationStandard(Application.Progress progress, SortedList<string, object> variables, string installationKey, ref string registrationKey)
        {
            string messageDetail = Util.Resources.Strings.GetString("Resources.Strings.txtRegistration.txt").ReplaceVariables(variables);
            return this.m_registrationStandardController.Show(messageDetail, installationKey, ref registrationKey);
        }

        /// <summary>
        /// Passes a shell command to ExecuteShellCommand that checks every 0.1 s whether this
        /// process still exists, then reopens the app bundle with open. When parameters are given,
        /// they follow --args. ps -p prints a header plus one line while the process is alive, so a
        /// count above 1 means it is still running. The reopen therefore waits until this process
        /// has exited.
        /// </summary>
        protected override void OnRestart(bool elevate, string parameters)
        {
            int processId = NSProcessInfo.ProcessInfo.ProcessIdentifier;
            // Each single quote becomes '\'' (close quote, escaped quote, reopen), so the path
            // stays one word inside the single quotes below. For example, /Apps/It's.app becomes
            // /Apps/It'\''s.app. A null bundle path becomes empty.
            string bundlePath = (NSBundle.MainBundle.BundlePath ?? string.Empty).Replace("'", "'\\''");

            if (string.IsNullOrEmpty(parameters))
            {
                Util.Processes.Execution.ExecuteShellCommand(false, "while [ `ps -p {0} | wc -l` -gt 1 ]; do sleep 0.1; done; open '{1}'", processId, bundlePath);
            }
            else
            {
                Util.Processes.Execution.ExecuteShellCommand(false, "while [ `ps -p {0} | wc -l` -gt 1 ]; do sleep 0.1; done; open '{1}' --args {2}", processId, bundlePath, parameters);
            }
        }

        /// <summary>
        /// Asks AppKit to terminate the shared application first, then disposes each controller
        /// created in OnStartThreadUI.
        /// </summary>
        protected override void OnStopThreadUI(Thread threadUI)
        {
            // Terminate Main Thread ...
            global::MonoMac.AppKit.NSApplication.SharedApplication.Terminate(global::MonoMac.AppKit.NSApplication.SharedApplication);

            // Release Controllers ...
            this.m_mainWindowController.Dispose();
            this.m_exceptionWindowController.Dispose();
            this.m_progressController.Dispose();
            this.m_noConnectionController.Dispose();
            this.m_registrationSelectController.Dispose();
            this.m_registrationStandardController.Dispose();
            this.m_registrationUniqueSiteCodeController.Dispose();
            this.m_messageOfTheDayController.Dispose();
        }

        /// <summary>
        /// On the UI thread the delegate is called directly, which avoids blocking that thread on a
        /// handle that only work queued to it could set. Exceptions there arrive wrapped in
        /// TargetInvocationException by DynamicInvoke. On any other thread, or when m_threadUI is
        /// null, the call is queued with InvokeOnMainThread and the caller waits. An exception on
        /// that path goes to ShowException and default(T) is returned.
        /// </summary>
        public override T InvokeOnUI<T>(Func<T> method, params object[] args)
        {
            if (this.m_threadUI != null)
            {
                if (this.m_threadUI.ManagedThreadId == Thread.CurrentThread.ManagedThreadId)
                {
                    return (T)method.DynamicInvoke(args);
                }
            }

            using (ManualResetEvent waitHandle = new ManualResetEvent(false))
            {
                T result;
                result = default(T);

                global::MonoMac.AppKit.NSApplication.SharedApplication.InvokeOnMainThread
                (
                    () =>
                    {
                        try
                        {
                            result = (T)method.DynamicInvoke(args);
                        }
                        catch (Exception ex)
                        {
                            BelleFen.Application.UI.ApplicationBase.ShowException(ex, false);
                        }
                        finally
                        {
                            // Set in finally so the waiting caller is released even when the
                            // delegate throws.
                            waitHandle.Set();
                        }
                    }
                );
                waitHandle.WaitOne();
                return result;
            }
        }

        /// <summary>
        /// These helpers forward to the main window controller and do no thread marshalling of
        /// their own. Page controllers call them from AwakeFromNib.
        /// </summary>
        public void EnableDisableSideBarButtons(bool enabled)
        {
            this.m_mainWindowController.EnableDisableSideBarButtons(enabled);
        }

        public void EnableDisableConfigButton(bool enabled)
        {
            this.m_mainWindowController.EnableDisableConfigButton(enabled);
        }

        public void SetPage(global::MonoMac.AppKit.NSViewController page)
        {
            this.m_mainWindowController.SetPage(page);
        }

        /// <summary>
        /// Calls the OnConfig hook, which does nothing unless a subclass overrides it.
        /// </summary>
        internal void ShowConfig()
        {
            this.OnConfig();
        }

        protected virtual void OnConfig()
        {
        }

        /// <summary>
        /// Each call returns a new Progress, but all of them share the one main window and progress
        /// page, so any of them updates the same label.
        /// </summary>
        public override Application.Progress GetProgress()
        {
            return new Progress(this, this.m_mainWindowController, this.m_progressController);
        }

        /// <summary>
        /// Builds an NSAlert on the UI thread and maps the pressed button back to a
        /// MessageBoxResults. RunModal returns 1000 for the first added button, 1001 for the second
        /// and 1002 for the third, so the AddButton order must match the response switch. For
        /// example, YesNoCancel with the third button gives 1002, which is Cancel. result starts as
        /// Error and stays Error for unlisted responses, while OK always gives OK. It is written
        /// inside the delegate and read after InvokeOnUI returns.
        /// </summary>
        protected override BelleFen.Application.UI.ApplicationBase.MessageBoxResults OnShowMessageBox(BelleFen.Application.UI.ApplicationBase.MessageBoxButtons buttons, BelleFen.Application.UI.ApplicationBase.MessageBoxIcons icon, string message)
        {
            BelleFen.Application.UI.ApplicationBase.MessageBoxResults result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.Error;

            // Icon ...
            global::MonoMac.AppKit.NSAlertStyle alertStyle = global::MonoMac.AppKit.NSAlertStyle.Informational;
            // Exclamation maps to Critical, Error and Stop map to Warning, and every other icon
            // keeps Informational.
            switch (icon)
            {
                case BelleFen.Application.UI.ApplicationBase.MessageBoxIcons.Exclamation:
                    alertStyle = global::MonoMac.AppKit.NSAlertStyle.Critical;
                    break;

                case BelleFen.Application.UI.ApplicationBase.MessageBoxIcons.Error:
                case BelleFen.Application.UI.ApplicationBase.MessageBoxIcons.Stop:
                    alertStyle = global::MonoMac.AppKit.NSAlertStyle.Warning;
                    break;
            }

            // Invoke ...
            this.InvokeOnUI
            (
                () =>
                {
                    // Create ...
                    global::MonoMac.AppKit.NSAlert alert = new global::MonoMac.AppKit.NSAlert();
                    alert.MessageText = message;
                    alert.AlertStyle = alertStyle;

                    // Buttons ...
                    switch (buttons)
                    {
                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.OK:
                            alert.AddButton("OK");
                            break;

                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.OKCancel:
                            alert.AddButton("OK");
                            alert.AddButton("Cancel");
                            break;

                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.YesNo:
                            alert.AddButton("Yes");
                            alert.AddButton("No");
                            break;

                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.YesNoCancel:
                            alert.AddButton("Yes");
                            alert.AddButton("No");
                            alert.AddButton("Cancel");
                            break;
                    }

                    // Run ...
                    int response = alert.RunModal();

                    // Determitne the result ...
                    switch (buttons)
                    {
                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.OK:
                            result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.OK;
                            break;

                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.OKCancel:
                            switch (response)
                            {
                                case 1000: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.OK; break;
                                case 1001: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.Cancel; break;
                            }
                            break;

                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.YesNo:
                            switch (response)
                            {
                                case 1000: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.Yes; break;
                                case 1001: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.No; break;
                            }
                            break;

                        case BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.YesNoCancel:
                            switch (response)
                            {
                                case 1000: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.Yes; break;
                                case 1001: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.No; break;
                                case 1002: result = BelleFen.Application.UI.ApplicationBase.MessageBoxResults.Cancel; break;
                            }
                            break;
                    }
                }
            );

            // Return the result ...
            return result;
        }

        /// <summary>
        /// The exception window controller builds the detail text and runs that window modally.
        /// </summary>
        protected override void OnShowException(Exception ex, bool isFatal = false)
        {
            this.m_exceptionWindowController.ShowException(ex, isFatal);
        }

        protected override void OnShowNotice(string title, string messageRtf)
        {
        }

        /// <summary>
        /// The page waits in its Show until its page state is continued.
        /// </summary>
        protected override void OnShowMOTD(string message, DateTime lastSet)
        {
            this.m_messageOfTheDayController.Show(message, lastSet);
        }

        protected override void OnShowAbout()
        {
        }
    }
}
