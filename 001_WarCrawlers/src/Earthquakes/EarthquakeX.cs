/*
 * Produces a horizontal screen-shake translation. Update advances a sine phase by speed times
 * elapsed milliseconds and sets X to the sine times the current amount, truncated to a whole
 * number. After any duration runs out, the amount falls by 0.02 per millisecond, and the effect is
 * finished once the amount reaches zero. With the one-argument constructor the duration is zero,
 * so decay starts at once: an amount of 8 fades out over 400 ms.
 */
using System;
using Microsoft.Xna.Framework;
using Genetics.Model;
using Genetics.Numeric;
using Bismuth.Framework.Composite;
using Bismuth.Framework;

namespace WarCrawlers.Earthquakes
{
	public class EarthquakeX : WarCrawlers.Earthquakes.IEarthquake
	{
		private Vector3 _translation;
		private float _speed = 0.03f;
		private float _timer;
		private float _amount;
		private float _duration;
		private bool _isFinished = true;

		public bool IsFinished
		{
			get
			{
				return this._isFinished;
			}
		}

		public EarthquakeX(float amount)
		{
			this._timer = 0f;
			this._amount = amount;
			this._isFinished = false;
		}

		public EarthquakeX(float amount, float duration, float speed)
		{
			this._timer = 0f;
			this._amount = amount;
			this._isFinished = false;
			this._duration = duration;
			this._speed = speed;
		}

		public Matrix Matrix
		{
			get
			{
				return Matrix.CreateTranslation(this._translation);
			}
		}

		public void Update(GameTime gameTime)
		{
			float milliseconds = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
			
            if (!this._isFinished)
			{
				this._timer += this._speed * milliseconds;
				
                if (this._duration > 0f)
				{
					this._duration -= milliseconds;
				}
				else
				{
					this._amount -= 0.02f * milliseconds;
				}
				
                if (this._amount > 0f)
				{
					this._translation.X = (int)(Math.Sin((double)this._timer) * (double)this._amount);
				}
				else
				{
					this._isFinished = true;
				}
			}
		}
	}
}
