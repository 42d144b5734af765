using System;
using System.Globalization;

namespace Eldenix.Core
{
    /// <summary>
    /// The things the driver asks for, written once and shared between the platform
    /// driver and the device drivers.
    /// </summary>
    public sealed class EldenixActions
    {
        /// <summary>Eldenix levels run 0 to 99; Crestron's run 0 to 1.</summary>
        public const int MaxLevel = 99;

        /// <summary>
        /// AcMode and AcFan drop any value not in these lists.
        /// </summary>
        public static readonly string[] Modes = { "cool", "heat", "fan", "auto" };
        /// <summary>
        /// Single letters; AcFanOf cuts a reported speed down to its first letter to match.
        /// </summary>
        public static readonly string[] FanSpeeds = { "l", "m", "h", "a" };

        private readonly EldenixClient _client;

        public EldenixActions(EldenixClient client)
        {
            _client = client;
        }

        // ---- lights and dimmers ----------------------------------------

        public void SetOn(EldenixEndpoint ep, bool on)
        {
            // The on/off option is preferred; without it a slider is driven to full or to zero.
            var onOff = ep.OnOff;
            if (onOff != null)
            {
                Set(ep, onOff, on ? "true" : "false", "");
                return;
            }
            var slider = ep.Slider;
            if (slider != null)
            {
                // On through a slider means full level (99), not the last level.
                Set(ep, slider, on ? MaxLevel.ToString(CultureInfo.InvariantCulture) : "0", "");
            }
        }

        /// <summary>Level is 0..1, as Crestron has it.</summary>
        public void SetLevel(EldenixEndpoint ep, double level)
        {
            var slider = ep.Slider;
            if (slider == null)
            {
                // Without a slider, any level above zero means on.
                SetOn(ep, level > 0);
                return;
            }
            // Clamped to 0..1, then scaled: 0.25 gives round(24.75) = 25, and 1 gives 99.
            var lvl = (int)Math.Round(Math.Max(0, Math.Min(1, level)) * MaxLevel);
            // A little above zero should not turn out off.
            if (level > 0 && lvl == 0) lvl = 1;
            Set(ep, slider, lvl.ToString(CultureInfo.InvariantCulture), "");
            // Keep the local copy of the switch in step, so the next update does not disagree.
            var onOff = ep.OnOff;
            // Changed locally only; nothing is sent for the switch.
            if (onOff != null) onOff.Value = lvl > 0 ? "true" : "false";
        }

        public static double ToRelative(double? eldenixLevel)
        {
            if (eldenixLevel == null) return 0;
            // For example, 99 gives 1 and 50 gives about 0.505; values above 99 clamp to 1; null
            // reads as 0.
            return Math.Max(0, Math.Min(1, eldenixLevel.Value / MaxLevel));
        }

        // ---- shades -----------------------------------------------------

        /// <summary>direction: up, down, or stop.</summary>
        public void Shade(EldenixEndpoint ep, string direction)
        {
            var openClose = ep.ShadeOpenClose;
            // An open/close shade takes no stop, and its presence means the shutter option is
            // never tried.
            if (openClose != null)
            {
                if (direction == "up" || direction == "down")
                {
                    // The direction goes as a JSON string, "up" or "down".
                    Send(ep, openClose.Id, "\"" + direction + "\"", "\"startLevel\"");
                }
                return;
            }

            // A shutter takes 1 for up and 0 for down.
            var shutter = ep.ShutterUpDown;
            if (shutter == null) return;
            if (direction == "up") Send(ep, shutter.Id, "1", "\"startLevel\"");
            else if (direction == "down") Send(ep, shutter.Id, "0", "\"startLevel\"");
            // Zero on stopLevel is what stops it.
            else if (direction == "stop") Send(ep, shutter.Id, "0", "\"stopLevel\"");
        }

        public void Tilt(EldenixEndpoint ep, string direction)
        {
            var tilt = ep.ShadeTilt;
            if (tilt == null) return;
            if (direction == "up" || direction == "down")
            {
                Send(ep, tilt.Id, "\"" + direction + "\"", "\"startLevel\"");
            }
        }

        public void SetPosition(EldenixEndpoint ep, int percent)
        {
            var slider = ep.Slider;
            if (slider == null) return;
            // A percent is clamped, not scaled: 100 is sent as 99, and negatives as 0.
            var level = Math.Max(0, Math.Min(MaxLevel, percent));
            Set(ep, slider, level.ToString(CultureInfo.InvariantCulture), "");
        }

        // ---- air conditioning ------------------------------------------

        public void AcPower(EldenixEndpoint ep, bool on)
        {
            SetOption(ep, "onoff", on ? "true" : "false");
        }

        public void AcMode(EldenixEndpoint ep, string mode)
        {
            if (Array.IndexOf(Modes, mode) < 0) return;
            SetOption(ep, "mode", mode);
        }

        public void AcFan(EldenixEndpoint ep, string fan)
        {
            if (Array.IndexOf(FanSpeeds, fan) < 0) return;
            SetOption(ep, "fspeed", fan);
        }

        /// <summary>
        /// The target is sent as one-degree steps, at most 14 of them, within 16 to 30 degrees.
        /// The option's value is then set to the target locally rather than waiting for a report.
        /// </summary>
        public void AcSetpoint(EldenixEndpoint ep, int target)
        {
            var st = ep.Option("st");
            if (st == null) return;

            var current = Json.Num(st.Value);
            // An unreadable current setpoint is taken as 22.
            var now = current == null ? 22 : (int)Math.Round(current.Value);
            target = Math.Max(16, Math.Min(30, target));
            var delta = target - now;
            if (delta == 0) return;

            // Fourteen steps cover the whole 16 to 30 range; for example, 22 to 26 sends four
            // "+1".
            for (var i = 0; i < Math.Min(Math.Abs(delta), 14); i++)
            {
                Send(ep, "st", delta > 0 ? "+1" : "-1", "");
            }
            // No report is waited for; the option is set to the target straight away.
            st.Value = target.ToString(CultureInfo.InvariantCulture);
        }

        public static int? AcSetpointOf(EldenixEndpoint ep)
        {
            var v = Json.Num(ep.ValueOf("st"));
            return v == null ? (int?)null : (int)Math.Round(v.Value);
        }

        public static double? AcRoomTemperatureOf(EldenixEndpoint ep)
        {
            return Json.Num(ep.ValueOf("rt"));
        }

        public static string AcModeOf(EldenixEndpoint ep)
        {
            var v = Json.Str(ep.ValueOf("mode"));
            // For example, "\"Cool\"" becomes "cool".
            return string.IsNullOrEmpty(v) ? null : v.Trim().Trim('"').ToLowerInvariant();
        }

        public static string AcFanOf(EldenixEndpoint ep)
        {
            var v = Json.Str(ep.ValueOf("fspeed"));
            if (string.IsNullOrEmpty(v)) return null;
            v = v.Trim().Trim('"').ToLowerInvariant();
            // For example, "auto" becomes "a" and "high" becomes "h".
            return v.Length == 0 ? null : v.Substring(0, 1);
        }

        // ---- helpers ----------------------------------------------------

        private void SetOption(EldenixEndpoint ep, string optionId, string value)
        {
            var option = ep.Option(optionId);
            if (option == null) return;
            Set(ep, option, value, "");
        }

        /// <summary>
        /// Writes the option locally as well as sending it, so the tiles show the new value
        /// without waiting for the next update.
        /// </summary>
        private void Set(EldenixEndpoint ep, EldenixOption option, string value, string property)
        {
            // Written locally before it is sent.
            option.Value = value;
            Send(ep, option.Id, value, property);
        }

        private void Send(EldenixEndpoint ep, string optionId, string value, string property)
        {
            _client.SetEndpoint(ep, optionId, value, property);
        }
    }
}
