/*
 * Binds the checkboxes of the Options window to boolean application settings by naming convention
 * and runs the window modally. When the nib loads, each NSButton outlet whose name starts with chk
 * is mapped to a setting name. The button's state is seeded from that setting, and a callback
 * keeps the button in step with later value changes. Clicks write the new state back to the
 * setting. Closing the window ends the modal session, and the reset button restores the defaults
 * of every bound setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MonoMac.AppKit;
using MonoMac.Foundation;

using BelleFen.MonoMac.Util.Extensions;
using BelleFen.Util.Extensions;

namespace BelleFen.Authenticator.MonoMac.Windows
{
	[Register ("OptionsController")]
	public partial class OptionsController : NSWindowController
	{
		/// <summary>
		/// Maps a dotted setting name to its checkbox; every read and write of it takes a lock on
		/// the list.
		/// </summary>
		private SortedList<string, NSView> m_settingMappings = new SortedList<string, NSView>();

		#region Constructors

		public OptionsController() : base("Options")
		{
		}
		#endregion

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			Window.WillClose += Window_WillClose;

			global::BelleFen.Application.MonoMac.ApplicationBase app = global::BelleFen.Application.MonoMac.ApplicationBase.Current;
			IDictionary<string, NSView> views = this.GetAttachedViews();

			lock (m_settingMappings)
			{
				m_settingMappings.Clear();
			}

			foreach (KeyValuePair<string, NSView> kvp in views)
			{
				if (kvp.Value is NSButton)
				{
					string key = kvp.Key;
					if (key.StartsWith("chk"))
					{
						// An outlet named chkFQDN_AutoEnable becomes the setting name
						// FQDN.AutoEnable.
						string name = key.Substring(3).Replace("_", ".");

						if (app.Settings.HasSetting(name))
						{
							lock (m_settingMappings)
							{
								// SortedList.Add throws if two buttons map to the same setting
								// name.
								m_settingMappings.Add(name, kvp.Value);
							}

							app.Settings[name].With(s =>
							{
								// The button is first set from the current value, and the
								// registered callback then keeps it in step with later changes.
								Callback_NewValue(s.Name, s.Value);
								s.RegisterCallback_NewValue(Callback_NewValue);
							});

							((NSButton)kvp.Value).Activated += CheckBox_Activated;
						}
						else
						{
							((NSButton)kvp.Value).Enabled = false;

							// A checkbox with no matching setting stays disabled, and an error box
							// names that setting, once for each unmapped button.
							global::BelleFen.Application.UI.ApplicationBase.ShowMessageBox(global::BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.OK,
								global::BelleFen.Application.UI.ApplicationBase.MessageBoxIcons.Error, "Setting not mapped: {0}", name);
						}
					}
				}
			}
			cmdResetDefaults.Activated += cmdResetDefaults_Activated;
		}

		public void Show()
		{
			global::BelleFen.Application.MonoMac.ApplicationBase.Current.InvokeOnUI(delegate()
			{
				// RunModalForWindow blocks until Window_WillClose calls StopModal.
				NSApplication.SharedApplication.RunModalForWindow(Window);
			});
		}

		void Window_WillClose(object sender, EventArgs e)
		{
			NSApplication.SharedApplication.StopModal();
		}

		void Callback_NewValue(string name, object value)
		{
			global::BelleFen.Application.MonoMac.ApplicationBase.Current.InvokeOnUI(delegate()
			{
				lock (m_settingMappings)
				{
					if (m_settingMappings.Any(sm => sm.Key == name))
					{
						var kvp = m_settingMappings.First(sm => sm.Key == name);
						NSButton button = (NSButton)kvp.Value;
						// The value is cast to bool, so only boolean settings can be bound; any
						// other type throws here.
						button.State = (bool)value ? NSCellStateValue.On : NSCellStateValue.Off;
					}
				}
			});
		}

		void CheckBox_Activated(object sender, EventArgs e)
		{
			lock (m_settingMappings)
			{
				if (m_settingMappings.Any(sm => sm.Value == sender))
				{
					string name = m_settingMappings.First(sm => sm.Value == sender).Key;
					NSButton button = (NSButton)sender;

					// The On state maps to true; Off, and also a mixed state, map to false.
					global::BelleFen.Application.MonoMac.ApplicationBase.Current.Settings[name].Value = button.State == NSCellStateValue.On;
				}
			}
		}

		void cmdResetDefaults_Activated(object sender, EventArgs e)
		{
			lock (m_settingMappings)
			{
				foreach (string settingName in m_settingMappings.Keys)
				{
					// Only settings bound to a checkbox are reset, not the rest of the
					// application's settings.
					global::BelleFen.Application.MonoMac.ApplicationBase.Current.Settings[settingName].ResetDefault();
				}
			}
		}
	}
}
