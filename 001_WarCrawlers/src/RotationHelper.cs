namespace WarCrawlers
{
    using System;

    using Microsoft.Xna.Framework;

    public static class RotationHelper
    {
        public static float Lerp(float value1, float value2, float amount)
        {
            float num = value2 - value1;

            if (Math.Abs(num) > MathHelper.Pi)
            {
                if (num < 0.0f)
                {
                    num += MathHelper.TwoPi;
                }
                else
                {
                    num -= MathHelper.TwoPi;
                }
            }

            return MathHelper.WrapAngle(value1 + num * amount);
        }

        public static float Towards(float value, float target, float step)
        {
            float num = target - value;

            if (Math.Abs(num) > MathHelper.Pi)
            {
                if (num < 0.0f)
                {
                    num += MathHelper.TwoPi;
                }
                else
                {
                    num -= MathHelper.TwoPi;
                }
            }

            if (Math.Abs(num) < step)
            {
                return target;
            }

            if (num < 0.0f)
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
