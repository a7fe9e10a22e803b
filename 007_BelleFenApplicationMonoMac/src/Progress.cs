/*
 * Adapts the shared Application.Progress to the MonoMac UI. Each text update is marshalled through
 * InvokeOnUI, where it makes the progress page current in the main window and then sets its label.
 */
using BelleFen.Application.MonoMac.Pages;

namespace BelleFen.Application.MonoMac
{
    public class Progress : Application.Progress
    {
        #region Fields

        private readonly ApplicationBase m_application;
        private readonly Windows.MainWindowController m_mainWindowController;
        private readonly ProgressController m_progressController;

        #endregion

        #region Constructors

        /// <summary>
        /// Created by ApplicationBase.GetProgress with the application's shared controllers; being
        /// internal, other assemblies obtain one only through GetProgress.
        /// </summary>
        internal Progress(ApplicationBase application, Windows.MainWindowController mainWindowController, ProgressController progressController)
        {
            this.m_application = application;
            this.m_mainWindowController = mainWindowController;
            this.m_progressController = progressController;
        }

        #endregion

        public override void SetProgress(int value)
        {
        }

        public override void SetProgress(string format, params object[] args)
        {
            this.m_application.InvokeOnUI
            (
                () =>
                {
                    // SetPage runs on every update, so the progress page returns even if another
                    // page was shown in between.
                    this.m_mainWindowController.SetPage(this.m_progressController);
                    this.m_progressController.SetProgress(format, args);
                }
            );
        }

        public override void SetProgress(int value, string format, params object[] args)
        {
            this.m_application.InvokeOnUI
            (
                () =>
                {
                    this.m_mainWindowController.SetPage(this.m_progressController);
                    this.m_progressController.SetProgress(format, args);
                }
            );
        }
    }
}
