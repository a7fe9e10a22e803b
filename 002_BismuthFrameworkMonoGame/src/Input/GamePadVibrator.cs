using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Bismuth.Framework.Input
{
	/// <summary>
	/// Rumbles a pad's left and right motors for a time; a timer stops each motor when its time is
	/// over.
	/// </summary>
	public class GamePadVibrator
	{
		private float _left;
		private float _right;
		private DateTime _leftUntil;
		private DateTime _rightUntil;
		private Timer _leftTimer;
		private Timer _rightTimer;

		public PlayerIndex PlayerIndex { get; set; }

		public void RumbleLeft(float amount, int milliseconds)
		{
			this._left = amount;
			this._leftUntil = DateTime.UtcNow.AddMilliseconds(milliseconds);
			this._leftTimer = new Timer(state => this.Apply(), null, milliseconds, Timeout.Infinite);
			this.Apply();
		}

		public void RumbleRight(float amount, int milliseconds)
		{
			this._right = amount;
			this._rightUntil = DateTime.UtcNow.AddMilliseconds(milliseconds);
			this._rightTimer = new Timer(state => this.Apply(), null, milliseconds, Timeout.Infinite);
			this.Apply();
		}

		private void Apply()
		{
			DateTime now = DateTime.UtcNow;
			GamePad.SetVibration(this.PlayerIndex, now < this._leftUntil ? this._left : 0f, now < this._rightUntil ? this._right : 0f);
		}
	}
}
