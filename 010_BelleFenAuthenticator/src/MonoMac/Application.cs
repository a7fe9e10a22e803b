/*
 * Authenticator-specific Mac application built on ApplicationBase. It creates an options
 * controller when the UI thread starts, shows it on a config request and disposes it when that
 * thread stops. It also supplies its own ApplicationCore and can switch on FQDN use during a
 * connection check.
 */
using System;
using System.Collections.Generic;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Application.MonoMac;
using BelleFen.Application.UI;
using BelleFen.Authenticator.MonoMac.Windows;

namespace BelleFen.Authenticator.MonoMac
{
	public class Application : BelleFen.Application.MonoMac.ApplicationBase
	{
		OptionsController m_optionsController;

		public Application() : base() { }

		protected override System.Threading.Thread OnStartThreadUI()
		{
			// Created before the base starts the UI thread; OnConfig and OnStopThreadUI both
			// dereference this field and expect it to be set here first.
			m_optionsController = new OptionsController();
			return base.OnStartThreadUI();
		}

		protected override global::BelleFen.Application.UI.ApplicationCoreBase OnStartApplicationCore()
		{
			return new ApplicationCore();
		}

		protected override bool OnConnectCheck(global::BelleFen.Application.Progress progress, System.Collections.Generic.SortedList<string, object> variables, ConnectCheckResults result, bool showWarning, bool isRequired)
		{
			// When the check reports the current address as internal and FQDN.AutoEnable is true,
			// FQDN.Enabled is set before the base handling runs.
			if (result == ConnectCheckResults.InternalIPDetectedCurrent && Settings["FQDN.AutoEnable"].CastValue<bool>())
			{
				Settings["FQDN.Enabled"].Value = true;
			}
			return base.OnConnectCheck(progress, variables, result, showWarning, isRequired);
		}

		protected override void OnStopThreadUI(System.Threading.Thread threadUI)
		{
			m_optionsController.Dispose();
			base.OnStopThreadUI(threadUI);
		}

		protected override void OnConfig()
		{
			m_optionsController.Show();
		}
	}
}
