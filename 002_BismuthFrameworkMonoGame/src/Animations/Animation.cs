using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Animations
{
	/// <summary>
	/// Tracks of key frames played over the nodes of a tree, bound by node name. Time runs in
	/// frames at <see cref="Fps"/> frames per second.
	/// </summary>
	public class Animation
	{
		public Animation()
		{
			this.Tracks = new List<AnimationTrack>();
			this.Fps = 30f;
		}

		public string Name { get; set; }
		public List<AnimationTrack> Tracks { get; private set; }
		public float Fps { get; set; }
		public bool IsLooping { get; set; }
		public AnimationState State { get; private set; }
		public AnimationDirection Direction { get; set; }

		/// <summary>
		/// The current frame.
		/// </summary>
		public float Time { get; set; }

		/// <summary>
		/// The last key frame of all tracks.
		/// </summary>
		public float Length
		{
			get
			{
				float length = 0;
				foreach (AnimationTrack track in this.Tracks)
				{
					length = System.Math.Max(length, track.Length);
				}
				return length;
			}
		}

		public void Bind(INode root)
		{
			foreach (AnimationTrack track in this.Tracks)
			{
				track.Bind(root);
			}
		}

		/// <summary>
		/// Plays on from the current frame in the current direction.
		/// </summary>
		public void Play()
		{
			this.State = AnimationState.Playing;
		}

		/// <summary>
		/// Back to frame 0, stopped.
		/// </summary>
		public void Reset()
		{
			this.Time = 0;
			this.State = AnimationState.Stopped;
		}

		public void Update(GameTime gameTime)
		{
			this.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
		}

		/// <summary>
		/// Advances a playing animation by the elapsed seconds and poses the nodes; Update(0) poses
		/// them at the current frame whatever the state.
		/// </summary>
		public void Update(float elapsedSeconds)
		{
			if (this.State == AnimationState.Playing)
			{
				float length = this.Length;
				float step = elapsedSeconds * this.Fps;
				if (this.Direction == AnimationDirection.Forward)
				{
					this.Time += step;
					if (this.Time >= length)
					{
						if (this.IsLooping && length > 0)
						{
							this.Time %= length;
						}
						else
						{
							this.Time = length;
							this.State = AnimationState.Completed;
						}
					}
				}
				else
				{
					this.Time -= step;
					if (this.Time <= 0)
					{
						if (this.IsLooping && length > 0)
						{
							this.Time = length + this.Time % length;
						}
						else
						{
							this.Time = 0;
							this.State = AnimationState.Completed;
						}
					}
				}
			}
			else if (elapsedSeconds != 0)
			{
				return;
			}
			foreach (AnimationTrack track in this.Tracks)
			{
				track.Apply(this.Time);
			}
		}
	}
}
