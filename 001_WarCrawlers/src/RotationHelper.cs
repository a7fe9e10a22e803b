/*
 * Angle helpers that move the shorter way around the circle. Both methods shift a raw difference
 * larger than π by a full turn and wrap the result with MathHelper.WrapAngle.
 */
namespace WarCrawlers
{
    using System;

    using Microsoft.Xna.Framework;

    public static class RotationHelper
    {
        public static float Lerp(float value1, float value2, float amount)
        {
            float difference = value2 - value1;

            // For example, from 3.0 to -3.0 the raw difference is -6.0; adding 2π gives about
            // 0.28, so the halfway point is about ±π instead of 0.
            if (Math.Abs(difference) > MathHelper.Pi)
            {
                if (difference < 0.0f)
                {
                    difference += MathHelper.TwoPi;
                }
                else
                {
                    difference -= MathHelper.TwoPi;
                }
            }

            return MathHelper.WrapAngle(value1 + difference * amount);
        }

        public static float Towards(float value, float target, float step)
        {
            float difference = target - value;

            if (Math.Abs(difference) > MathHelper.Pi)
            {
                if (difference < 0.0f)
                {
                    difference += MathHelper.TwoPi;
                }
                else
                {
                    difference -= MathHelper.TwoPi;
                }
            }

            // Snaps to the target once it is within one step, so the value never overshoots.
            // Otherwise it moves one step in the direction of the difference.
            if (Math.Abs(difference) < step)
            {
                return target;
            }

            if (difference < 0.0f)
            {
                value -= step;
            }
            else
            {
                value += step;
            }

            return MathHelper.WrapAngle(value);
        }
    }
}
