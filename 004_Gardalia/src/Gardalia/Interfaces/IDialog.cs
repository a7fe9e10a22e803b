/*
 * Disposable dialog contract: modeless show, modal show returning a GardaliaDialogResult, close
 * and flash, with a cancelable Closing event and a Closed event.
 */
using System;
using System.ComponentModel;

namespace Gardalia.Interfaces
{
	public interface IDialog : IDisposable
	{
		event CancelEventHandler Closing;

		event EventHandler Closed;

		void ShowWindow();

		GardaliaDialogResult ShowWindowDialog();

		void CloseWindow();

		void FlashWindow();

		GardaliaDialogResult GardaliaDialogResult { get; }
	}
}
