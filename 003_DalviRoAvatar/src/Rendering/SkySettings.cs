using System;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// Everything one frame needs to know about the sky: where the sun is, what colour it and the
    /// ambient fill are, and what the dome's three strips are painted. Built once per draw from the
    /// sliders, so the sun, the light on the avatar and the dome all read the same clock.
    ///
    /// The sun is a clock. It is highest at 13:00, crosses the horizon at 07:00 and at 19:00,
    /// and is below it in between -- which is all "night" here is. The light does not switch
    /// off or on: near the horizon it is orange and weak, by day it is white and some twenty times
    /// stronger, so dawn, noon and dusk all fall out of lighting the avatar honestly.
    ///
    /// The derivation needs no graphics device.
    /// </summary>
    internal sealed class SkySettings
    {
        public bool Enabled;
        public double Hour;

        public double SunX, SunY, SunZ;
        public double SunHeight;                    // sin(sun elevation) -- 1 at the zenith, -1 at the nadir

        public double LightR, LightG, LightB;
        public double LightPower;                   // linear multiplier on the single "sun" key set

        public double AmbientR, AmbientG, AmbientB;
        public double AmbientPower;                 // linear multiplier before the base scene fill

        public double ZenithR, ZenithG, ZenithB;    // the dome
        public double HorizonR, HorizonG, HorizonB;
        public double GroundR, GroundG, GroundB;

        public double Night;                        // 0..1, how far below the horizon the sun is

        // Weather -- cloud deck and rainfall. Weather washes the sky and desaturates the
        // light; the clock still decides the hour, so rain at night is simply lower and dimmer.
        public bool Clouds;
        public bool Rain;
        public double CloudCover;                   // 0..1 cloud density
        public double CloudLitR, CloudLitG, CloudLitB;
        public double CloudDarkR, CloudDarkG, CloudDarkB;
        public double RainAmount;                   // 0..1 precipitation demand


        /// <summary>
        /// The studio lighting every character carried before the sky was put on.
        /// </summary>
        public static SkySettings Off()
        {
            // Off never runs Weather, so its cloud colours come from NeutralClouds.
            SkySettings s = new SkySettings();
            s.Enabled = false;
            s.Hour = 14.0;

            // the studio key direction
            s.SunX = -0.42; s.SunY = -0.55; s.SunZ = 0.72;
            // The literal direction is not unit length, so SunHeight is taken only after
            // normalising.
            Normalise(ref s.SunX, ref s.SunY, ref s.SunZ);
            s.SunHeight = s.SunZ;

            s.LightR = 1.00; s.LightG = 0.96; s.LightB = 0.90; s.LightPower = 3.1;
            s.AmbientR = 0.44; s.AmbientG = 0.50; s.AmbientB = 0.62; s.AmbientPower = 0.62;

            // a flat blue-gray dome
            s.ZenithR = 0.36; s.ZenithG = 0.44; s.ZenithB = 0.56;
            s.HorizonR = 0.36; s.HorizonG = 0.44; s.HorizonB = 0.56;
            s.GroundR = 0.36; s.GroundG = 0.44; s.GroundB = 0.56;
            s.Night = 0.0;
            s.Clouds = false; s.Rain = false;
            s.CloudCover = 0.0; s.RainAmount = 0.0;
            NeutralClouds(s);
            return s;
        }

        /// <summary>The sky at a clock hour, fair weather.</summary>
        public static SkySettings At(double hour)
        {
            return At(hour, false, false);
        }

        /// <summary>The sky at a clock hour, clear or cloudy, clear or raining -- one clock, any weather.</summary>
        public static SkySettings At(double hour, bool clouds, bool rain)
        {
            SkySettings s = new SkySettings();
            s.Enabled = true;

            // A hostile clock value reaches the sun vectors and shader uniforms.  Pin it
            // before the clock is wrapped: 25 and 49 must be the same sky.
            if (double.IsNaN(hour) || double.IsInfinity(hour)) hour = 12.0;
            // The C# remainder keeps the dividend's sign, so -1 stays -1 here and the next line
            // turns it into 23.
            hour %= 24.0;
            if (hour < 0.0) hour += 24.0;
            s.Hour = hour;

            // +1 at 13:00, 0 at 07:00 and again at 19:00, -1 at 01:00; swings 62 degrees either way
            double a = Math.Cos((hour - 13.0) / 12.0 * Math.PI) * 1.0821041362364843;
            // Azimuth is measured from +Y toward +X: at 06:00 the sun lies along +X, and at 13:00
            // it is at 195 degrees.
            double azimuth = (90.0 + (hour - 6.0) * 15.0) * Math.PI / 180.0;   // 90 degrees at 06:00, turning 15 degrees an hour

            double ch = Math.Cos(a);
            s.SunX = Math.Sin(azimuth) * ch;
            s.SunY = Math.Cos(azimuth) * ch;
            s.SunZ = Math.Sin(a);
            // The vector is already unit length; this only absorbs rounding.
            Normalise(ref s.SunX, ref s.SunY, ref s.SunZ);
            s.SunHeight = s.SunZ;

            // --- light -----------------------------------------------------------------

            // Near the horizon the light is orange, turning white as the sun climbs; below
            // the horizon the day fades out by a height of -0.16.
            double twilight = Clamp01((s.SunHeight - 0.02) / 0.29);
            twilight         = twilight * twilight * (3.0 - 2.0 * twilight);
            double day      = Clamp01((s.SunHeight + 0.16) / 0.18);
            day              = day * day * (3.0 - 2.0 * day);
            s.Night          = 1.0 - day;

            s.LightR = Mix(1.00, 1.00, twilight);
            s.LightG = Mix(0.58, 0.96, twilight);
            s.LightB = Mix(0.34, 0.90, twilight);

            double daylight  = Mix(1.25, 3.1, twilight);
            // At noon twilight and day are both 1, giving 3.1 against 0.16 in deep night.
            s.LightPower = Mix(0.16, daylight, day);

            // past dusk, what is still in the sky is the moon -- cool and reflected.
            double past      = s.Night;
            // Night follows the day factor, so the moon tint acts only below the horizon and is
            // complete once the height reaches -0.16.
            s.LightR = Mix(s.LightR, 0.62, past);
            s.LightG = Mix(s.LightG, 0.70, past);
            s.LightB = Mix(s.LightB, 0.95, past);

            // at night the light comes from above the horizon, so the moon shadows down
            // just as the sun does.
            s.SunZ   = Math.Abs(s.SunZ) * past + s.SunZ * (1.0 - past);
            Normalise(ref s.SunX, ref s.SunY, ref s.SunZ);

            // --- ambient fill ---------------------------------------------------------

            s.AmbientR = Mix(Mix(0.05, 0.30, day), 0.44, twilight);
            s.AmbientG = Mix(Mix(0.07, 0.30, day), 0.50, twilight);
            s.AmbientB = Mix(Mix(0.14, 0.42, day), 0.62, twilight);

            // night keeps some fill while the sun fades.
            s.AmbientPower = Mix(0.22, Mix(0.42, 0.62, twilight), day);

            // --- sky ------------------------------------------------------------------

            s.ZenithR = Mix(Mix(0.007, 0.090, day), 0.13, twilight);
            s.ZenithG = Mix(Mix(0.009, 0.075, day), 0.26, twilight);
            s.ZenithB = Mix(Mix(0.019, 0.220, day), 1.20, twilight);

            // The horizon is not just a blue band -- at dusk and dawn it runs the whole
            // orange-to-purple strip, and that is what a photograph against it is read by.
            s.HorizonR = Mix(Mix(0.016, 1.60, day), 0.66, twilight);
            s.HorizonG = Mix(Mix(0.020, 0.19, day), 0.84, twilight);
            s.HorizonB = Mix(Mix(0.040, 0.045, day), 1.26, twilight);

            // The ground is the horizon at 42% plus a small floor, so it never reaches black.
            s.GroundR = s.HorizonR * 0.42 + 0.02;
            s.GroundG = s.HorizonG * 0.42 + 0.02;
            s.GroundB = s.HorizonB * 0.42 + 0.03;

            // ----- weather ------------------------------------------------------------
            // Cloud and rain never invent light they do not have: they pull the sky, the
            // ambient and the sun toward overcast and rescale the sun for transmitted
            // weather.
            Weather(s, clouds, rain, twilight, day);

            return s;
        }

        /// <summary>
        /// dusk carries At's day factor: 0 in deep night, 1 once the sun height reaches 0.02.
        /// </summary>
        private static void Weather(SkySettings s, bool clouds, bool rain, double day, double dusk)
        {
            s.Clouds = clouds;
            s.Rain = rain;
            s.RainAmount = rain ? 1.0 : 0.0;

            // the deck's two faces: sunlit top and shadowed underside, tinted to the
            // scene's own light so it warms at sunrise and cools at night
            double lit = Mix(0.06, 1.30, dusk);
            s.CloudLitR = s.LightR * lit; s.CloudLitG = s.LightG * lit; s.CloudLitB = s.LightB * lit;
            double shade = Mix(0.09, 0.46, dusk);
            s.CloudDarkR = (s.AmbientR + 0.06) * shade;
            s.CloudDarkG = (s.AmbientG + 0.06) * shade;
            s.CloudDarkB = (s.AmbientB + 0.08) * shade;
            s.CloudCover = 0.5;
            if (!rain) return;

            s.CloudCover = 0.86;
            s.LightPower *= 0.38;                      // the sun behind glass -- never off, just gone soft
            // The rain light is pulled 80% of the way toward a fixed grey-white.
            s.LightR = Mix(s.LightR, 0.82, 0.80);
            s.LightG = Mix(s.LightG, 0.84, 0.80);
            s.LightB = Mix(s.LightB, 0.88, 0.80);

            s.AmbientPower *= 1.22;                    // overcast scatters what is left

            s.AmbientR = Mix(s.AmbientR, 0.42, 0.70);
            s.AmbientG = Mix(s.AmbientG, 0.44, 0.70);
            s.AmbientB = Mix(s.AmbientB, 0.48, 0.70);
            // Each dome strip moves 82% toward its own grey, then is scaled: the zenith to 46%,
            // with the horizon and ground keeping more.
            Desaturate(ref s.ZenithR, ref s.ZenithG, ref s.ZenithB, 0.82, 0.46);
            Desaturate(ref s.HorizonR, ref s.HorizonG, ref s.HorizonB, 0.82, 0.58);
            Desaturate(ref s.GroundR, ref s.GroundG, ref s.GroundB, 0.82, 0.62);

            // These rain colours replace the tinted ones set above. At night cloudDusk leaves a
            // tenth of their brightness.
            double cloudDusk = Mix(0.10, 1.0, dusk);
            s.CloudLitR  = 0.30 * cloudDusk; s.CloudLitG  = 0.32 * cloudDusk; s.CloudLitB  = 0.35 * cloudDusk;
            s.CloudDarkR = 0.075 * cloudDusk; s.CloudDarkG = 0.08 * cloudDusk; s.CloudDarkB = 0.095 * cloudDusk;

            // the deck is low and steely; the stars go to a whisper behind it
            s.Night *= 0.10;
        }

        private static void NeutralClouds(SkySettings s)
        {
            // fixed, neutral cloud colours for the studio rig, which has no clock to tint them
            s.CloudLitR = 1.10; s.CloudLitG = 1.12; s.CloudLitB = 1.16;
            s.CloudDarkR = 0.26; s.CloudDarkG = 0.28; s.CloudDarkB = 0.33;
        }

        /// <summary>
        /// Drains saturation toward luminance and scales brightness, equally in all three channels.
        /// </summary>
        private static void Desaturate(ref double r, ref double g, ref double b, double amount, double scale)
        {
            // Rec. 709 luminance weights, so green counts most toward the grey.
            double l = r * 0.2126 + g * 0.7152 + b * 0.0722;
            r = Mix(r, l, amount) * scale;
            g = Mix(g, l, amount) * scale;
            b = Mix(b, l, amount) * scale;
        }

        /// <summary>The studio rig, or the sky at the hour -- one switch for the whole control.
        /// Off keeps whatever rain was asked for; the clouds and the hour are ignored.</summary>
        public static SkySettings Build(bool enabled, double hour)
        {
            return Build(enabled, hour, false, false);
        }

        public static SkySettings Build(bool enabled, double hour, bool clouds, bool rain)
        {
            // With the sky on, the hour goes through At's pinning and wrapping. With it off, the
            // hour and clouds are dropped.
            if (enabled) return At(hour, clouds, rain);
            SkySettings s = Off();
            // with the sky off the studio rig stands, but rain still falls
            s.Rain = rain;
            s.RainAmount = rain ? 1.0 : 0.0;
            return s;
        }

        /// <summary>The hour as the slider reads it -- 06:00, 14:00.</summary>
        public static string Clock(double hour)
        {
            // Same pinning and wrapping as At, so the label matches the sky drawn.
            if (double.IsNaN(hour) || double.IsInfinity(hour)) hour = 12.0;
            hour %= 24.0;
            if (hour < 0.0) hour += 24.0;
            int h = (int)hour;
            int m = (int)Math.Round((hour - h) * 60.0);
            // Rounding can give 60 minutes, which carries into the hour, and 24 wraps to 0. So
            // 23.999 reads "00:00".
            if (m >= 60) { m -= 60; h++; }
            if (h >= 24) h -= 24;
            return (h < 10 ? "0" : "") + h + ":" + (m < 10 ? "0" : "") + m;
        }

        /// <summary>Does applying <paramref name="other"/> change anything the 3D view draws?
        /// With the sky off only the rain matters.</summary>
        public bool SameAs(SkySettings other)
        {
            if (other == null) return false;
            if (other.Enabled != Enabled) return false;
            if (other.Rain != Rain) return false;
            // Every off sky draws the same studio rig, so past Enabled and Rain nothing else is
            // compared.
            if (!Enabled) return true;
            if (other.Clouds != Clouds) return false;
            // Hours are stored wrapped, so 24 and 0 compare equal; the tolerance absorbs rounding.
            return Math.Abs(other.Hour - Hour) < 1e-6;
        }

        private static double Mix(double a, double b, double t) { return a + (b - a) * t; }
        private static double Clamp01(double v)                 { return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v); }

        private static void Normalise(ref double x, ref double y, ref double z)
        {
            double l = Math.Sqrt(x * x + y * y + z * z);
            // A zero-length vector becomes straight up rather than NaN.
            if (l < 1e-9) { x = 0; y = 0; z = 1; return; }
            x /= l; y /= l; z /= l;
        }
    }
}
