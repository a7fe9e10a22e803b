/*
 * Shows an exception to the user in a modal window. ShowException gathers details about the
 * exception, the application, the machine, the runtime and the operating system into named
 * variables, fills a text template with them, and then, on the UI thread, brings the window
 * forward and runs it modally. Closing the window by any means raises WillClose, whose handler
 * stops the modal session so RunModalForWindow can return. If building or showing the details
 * throws, a critical NSAlert with the new error's message and stack trace is shown instead.
 */
using MonoMac.AppKit;
using MonoMac.Foundation;
using BelleFen.Logging;
using BelleFen.SystemInformation;
using BelleFen.Util.Extensions;
using BelleFen.Util.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BelleFen.Application.MonoMac.Windows
{
    [Register ("ExceptionWindowController")]
    public class ExceptionWindowController : NSWindowController
    {
        #region Constructors

        public ExceptionWindowController()
            : base("ExceptionWindow")
        {
        }

        #endregion

        #region NSWindowController Overrides

        /// <summary>
        /// Handling WillClose, not only the Close button, means any way of closing the window ends
        /// the modal session.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Window ...
            this.Window.WillClose += this.Window_WillClose;

            // Handlers ...
            this.cmdClose.Activated += this.cmdClose_Click;
        }

        #endregion

        /// <summary>
        /// Shows nothing when Current is null. isFatal only chooses the sentence shown in the
        /// window; this method never exits the application itself.
        /// </summary>
        public void ShowException(Exception exception, bool isFatal)
        {
            try
            {
                if (ApplicationBase.Current != null)
                {
                    // Application Information ...
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    string applicationName = entryAssembly.GetName().Name;
                    string applicationTitle = applicationName;
                    if (entryAssembly.HasAttribute<AssemblyTitleAttribute>())
                    {
                        applicationTitle = entryAssembly.GetAttribute<AssemblyTitleAttribute>().Title;
                    }

                    // Exception Message ...
                    string exceptionMessage = exception.Message;
                    // Exception types with an ErrorCode property get that code, read as an int, in
                    // front of the message. For example, ErrorCode 5 with message "Denied" gives
                    // "5: Denied".
                    if (exception.GetType().HasProperty("ErrorCode"))
                    {
                        exceptionMessage = string.Format("{0}: {1}", exception.GetType().GetPropertyValue<int>(exception, "ErrorCode"), exception.Message);
                    }

                    // Variables ...
                    SortedList<string, object> variables = new SortedList<string, object>();
                    variables.Add("Exception.Message", exceptionMessage);
                    variables.Add("Exception.Type", exception.GetType().FullName);
                    // A null or empty Source, HelpLink or StackTrace becomes "(none)", so those
                    // fields never render blank.
                    if (string.IsNullOrEmpty(exception.Source))
                    {
                        variables.Add("Exception.Source", "(none)");
                    }
                    else
                    {
                        variables.Add("Exception.Source", exception.Source);
                    }
                    if (string.IsNullOrEmpty(exception.HelpLink))
                    {
                        variables.Add("Exception.HelpLink", "(none)");
                    }
                    else
                    {
                        variables.Add("Exception.HelpLink", exception.HelpLink);
                    }
                    if (string.IsNullOrEmpty(exception.StackTrace))
                    {
                        variables.Add("Exception.StackTrace", "(none)");
                    }
                    else
                    {
                        variables.Add("Exception.StackTrace", exception.StackTrace);
                    }
                    // Exception.List holds whatever exception.WriteDetail writes to the writer.
                    using (StringWriter sw = new StringWriter())
                    {
                        exception.WriteDetail(sw);
                        variables.Add("Exception.List", sw.ToString());
                    }

                    if (isFatal)
                    {
                        variables.Add("IsFatal.Message", "This is a fatal exception and the application will exit once this dialog is closed.");
                    }
                    else
                    {
                        variables.Add("IsFatal.Message", "This is NOT a fatal exception and the application will continue once this dialog is closed.");
                    }

                    variables.Add("Machine.Name", Environment.MachineName);
                    variables.Add("Application.Name", applicationName);
                    variables.Add("Application.Title", applicationTitle);
                    variables.Add("Assembly.Version", Assembly.GetEntryAssembly().GetVersion().ToVersionString());
                    variables.Add("Library.Version", Assembly.GetExecutingAssembly().GetVersion().ToVersionString());
                    variables.Add("NetFramework.Runtime_Version_Current", Framework.Current.Version.ToVersionString());
                    variables.Add("NetFramework.Runtime_Version_Installed", Framework.Installed.Version.ToVersionString());
                    variables.Add("NetFramework.Runtime_Version_Latest", Framework.Latest.Version.ToVersionString());
                    variables.Add("OS.FullName", SystemInformation.OperatingSystem.FullName);
                    variables.Add("OS.Name", SystemInformation.OperatingSystem.Name);
                    variables.Add("OS.Edition", SystemInformation.OperatingSystem.Edition);
                    variables.Add("OS.ServicePack", SystemInformation.OperatingSystem.ServicePack);
                    variables.Add("OS.Architecture", SystemInformation.OperatingSystem.Architecture);
                    variables.Add("OS.Version", SystemInformation.OperatingSystem.Version);

                    // The template is filled on the calling thread, so only the window work below
                    // runs on the UI thread.
                    string messageDetail = Strings.GetString("Resources.Strings.txtException_Detail.txt").ReplaceVariables(variables);
                    ApplicationBase.Current.InvokeOnUI(
                        () =>
                        {
                            // Show Window ...
                            this.Window.MakeKeyAndOrderFront(this);
                            this.Window.Title = applicationTitle;
                            this.txtMessage.Value = messageDetail;
                            // Blocks in a modal session until Window_WillClose calls StopModal.
                            NSApplication.SharedApplication.RunModalForWindow(this.Window);
                        }
                    );
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including one from the runtime or OS queries, falls back to
                // this plain critical alert. The alert describes only the new exception.
                using (StringWriter sw = new StringWriter())
                {
                    sw.WriteLine("!Error!");
                    sw.WriteLine("Message: {0}", ex.Message);
                    sw.WriteLine(ex.StackTrace);

                    ApplicationBase.Current.InvokeOnUI(
                        () =>
                        {
                            global::MonoMac.AppKit.NSAlert alert = new global::MonoMac.AppKit.NSAlert();
                            alert.MessageText = sw.ToString();
                            alert.AlertStyle = global::MonoMac.AppKit.NSAlertStyle.Critical;
                            alert.RunModal();
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Ends the modal session started in ShowException so RunModalForWindow returns. Without it
        /// the UI thread would stay in the modal loop after the window closes.
        /// </summary>
        private void Window_WillClose(object sender, EventArgs e)
        {
            NSApplication.SharedApplication.StopModal();
        }

        /// <summary>
        /// Closing the window raises WillClose, which ends the modal session.
        /// </summary>
        private void cmdClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        [Outlet]
        private NSButton cmdClose { get; set; }

        [Outlet]
        private NSButton cmdDetail { get; set; }

        [Outlet]
        private NSTextView txtMessage { get; set; }

        /// <summary>
        /// Disposes and clears each outlet; the null checks make a second call do nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (this.txtMessage != null)
            {
                this.txtMessage.Dispose();
                this.txtMessage = null;
            }

            if (this.cmdClose != null)
            {
                this.cmdClose.Dispose();
                this.cmdClose = null;
            }

            if (this.cmdDetail != null)
            {
                this.cmdDetail.Dispose();
                this.cmdDetail = null;
            }
        }
    }
}
