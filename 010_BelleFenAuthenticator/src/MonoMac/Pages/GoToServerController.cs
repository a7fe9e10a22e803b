/*
 * Runs a blocking page that picks a server from a domain. Show looks the domain up by name, binds
 * its servers to the table through ServerTableViewDataSource, then loops: wait on the
 * DialogPageState, read the table selection on the UI thread, and act on the result. An accepted
 * choice with a selected row writes that server's hostnames into the ref arguments and returns
 * true. Accepting with no selection shows a message and waits again. Any other result returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.CodeDom.Compiler;
using MonoMac.Foundation;
using MonoMac.AppKit;

using BelleFen.Application.MonoMac;
using BelleFen.Application.UI;
using BelleFen.MonoMac.Util;

using ApplicationBase = BelleFen.Application.MonoMac.ApplicationBase;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	[Register ("GoToServerController")]
	public partial class GoToServerController
		: NSViewController
    {
		#region Constructors

		/// <summary>
		/// Loads the "GoToServer" nib and creates the page state before Show can wait on it.
		/// </summary>
		public GoToServerController ()
			: base ("GoToServer", NSBundle.MainBundle)
		{
			m_pageState = new DialogPageState (this);
		}

		#endregion Constructors

		#region NSViewController Members

		/// <summary>
		/// Button handlers are attached here because the outlets exist only after the nib has
		/// loaded.
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			var app = ApplicationBase.Current;

			app.EnableDisableSideBarButtons (true);
			app.EnableDisableConfigButton (true);

			cmdGoToServer.Activated += cmdGoToServer_Activated;
			cmdCancel.Activated += cmdCancel_Activated;
		}

		#endregion NSViewController Members

		#region Public Members

		public bool Show (DomainCollection domains, string domainName, ref string hostname, ref string hostnameFQDN)
		{
			var domain = domains[domainName];
			DomainCollection.Domain.Server server = null;

			ApplicationBase.Current.InvokeOnUI (new Action (() => {
				ApplicationBase.Current.SetPage (this);
				lstServers.DataSource = new ServerTableViewDataSource (domain.Servers);
			}));

			// Loops so that accepting without a selection keeps the page open for another try.
			while (true) {
				m_pageState.Wait ();

				ApplicationBase.Current.InvokeOnUI (new Action (() => {
					// With no row selected, server keeps its value from any earlier pass.
					if (lstServers.SelectedRowCount != 0) {
						// The data source copied the servers in enumeration order, so table row n
						// maps to ElementAt(n).
						server = domain.Servers.ElementAt (lstServers.SelectedRow);
					}
				}));

				if (m_pageState.Result == DialogPageResult.Accept) {
					if (server != null) {
						hostname = server.Hostname;
						hostnameFQDN = server.HostnameFQDN;

						return true;
					} else {
						BelleFen.Application.UI.ApplicationBase.ShowMessageBox (BelleFen.Application.UI.ApplicationBase.MessageBoxButtons.OK, BelleFen.Application.UI.ApplicationBase.MessageBoxIcons.Information, "You must select a server first!");
					}
				} else {
					return false;
				}
			}
		}

		#endregion Public Members

		#region Event Handlers

		private void cmdGoToServer_Activated (object sender, EventArgs e)
		{
			m_pageState.Continue ();
		}

		private void cmdCancel_Activated (object sender, EventArgs e)
		{
			m_pageState.Cancel ();
		}

		#endregion Event Handlers

		#region Private Members

		private DialogPageState m_pageState;

		#endregion Private Members

		#region Internal Classes

		/// <summary>
		/// Copies the servers into a private list and serves the row count and per-column text to
		/// the table view.
		/// </summary>
		public class ServerTableViewDataSource
			: NSTableViewDataSource
		{
			#region Constructors

			public ServerTableViewDataSource (IEnumerable<DomainCollection.Domain.Server> servers)
			{
				m_servers.AddRange (servers);
			}

			#endregion Constructors

			#region Members

			private readonly List<DomainCollection.Domain.Server> m_servers = new List<DomainCollection.Domain.Server> ();

			#endregion Members

			#region NSTableViewDataSource Members

			public override int GetRowCount (NSTableView tableView)
			{
				// Locking m_servers guards the count and row reads.
				lock (m_servers) {
					return m_servers.Count;
				}
			}

			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, int row)
			{
				lock (m_servers) {
					var server = m_servers[row];

					// Column identifiers must match the nib: "Name" shows the hostname, and
					// "Status" shows Online or Offline. Any other identifier throws
					// ArgumentException.
					switch (tableColumn.Identifier) {
						case "Name":
							return new NSString (server.Hostname);
						case "Status":
							return new NSString (server.IsOnline ? "Online" : "Offline");
						default:
							throw new ArgumentException (String.Format ("Invalid Column Value Requested: {0}", tableColumn.Identifier));
					}
				}
			}

			#endregion
		}

		#endregion Internal Classes
	}
}
