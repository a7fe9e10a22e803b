using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Mortis.src
{
    /// <summary>
    /// Plays a run of frames from a sprite sheet of cols by rows equal cells, numbered left to
    /// right then top to bottom. The run goes from StartFrame to EndFrame, both included, or
    /// backwards when Reverse is set; it loops unless playOnce is set, in which case it stops on
    /// its last frame.
    /// </summary>
    public class Animation
    {
        private Texture2D texture;
        private int cols;
        private int rows;
        private int fps;
        private bool playOnce;
        private int frame;
        private float timer;

        public bool Playing { get; private set; }
        public bool Reverse { get; set; }
        public int StartFrame { get; set; }
        public int EndFrame { get; set; }
        public Texture2D AnimatedTexture { get { return texture; } }

        public Animation(int fps, bool playOnce, bool reverse)
        {
            this.fps = fps;
            this.playOnce = playOnce;
            this.Reverse = reverse;
        }

        public Animation(int fps, Texture2D texture, int cols, int rows)
            : this(fps, false, false)
        {
            Load(texture, cols, rows);
        }

        public Animation(int fps, Texture2D texture, int cols, int rows, AnimationSlice slice, bool playOnce, bool reverse)
            : this(fps, playOnce, reverse)
        {
            Load(texture, cols, rows);
            StartFrame = slice.start;
            EndFrame = slice.end;
            Reset();
        }

        /// <summary>
        /// Sets the sheet; the run covers the whole sheet until StartFrame and EndFrame are set.
        /// </summary>
        public void Load(Texture2D texture, int cols, int rows)
        {
            this.texture = texture;
            this.cols = Math.Max(cols, 1);
            this.rows = Math.Max(rows, 1);
            StartFrame = 0;
            EndFrame = this.cols * this.rows - 1;
            Reset();
        }

        private int First { get { return Reverse ? Math.Max(StartFrame, EndFrame) : Math.Min(StartFrame, EndFrame); } }
        private int Last { get { return Reverse ? Math.Min(StartFrame, EndFrame) : Math.Max(StartFrame, EndFrame); } }

        public void Reset()
        {
            frame = First;
            timer = 0;
        }

        public void Play()
        {
            Playing = true;
        }

        public void Stop()
        {
            Playing = false;
        }

        public void UpdateFrame(float seconds)
        {
            if (!Playing || fps <= 0)
                return;
            timer += seconds;
            float frameTime = 1f / fps;
            // The run may have been moved since the last frame: start it over then.
            if (frame < Math.Min(StartFrame, EndFrame) || frame > Math.Max(StartFrame, EndFrame))
                frame = First;
            while (Playing && timer >= frameTime)
            {
                timer -= frameTime;
                if (frame == Last)
                {
                    if (playOnce)
                        Playing = false;
                    else
                        frame = First;
                }
                else
                {
                    frame += Reverse ? -1 : 1;
                }
            }
        }

        /// <summary>
        /// The size of one cell.
        /// </summary>
        public Rectangle BoundingRectangle
        {
            get { return texture == null ? Rectangle.Empty : new Rectangle(0, 0, texture.Width / cols, texture.Height / rows); }
        }

        /// <summary>
        /// The cell of the current frame, kept inside the run and the sheet (a run may be shifted
        /// to -1 when a transition turns round).
        /// </summary>
        public Rectangle FrameRectangle
        {
            get
            {
                Rectangle cell = BoundingRectangle;
                int f = MathHelper.Clamp(frame, Math.Min(StartFrame, EndFrame), Math.Max(StartFrame, EndFrame));
                f = MathHelper.Clamp(f, 0, cols * rows - 1);
                return new Rectangle(f % cols * cell.Width, f / cols * cell.Height, cell.Width, cell.Height);
            }
        }
    }
}
