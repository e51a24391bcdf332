/*
 * Turns edition values into display names through the runtime activation provider, and formats
 * expiry times as year-month-day with 24-hour hours and minutes.
 */
using System;

using MemoQ.Activator.Common;
using System.Windows.Forms;

using Bridarix.Utils.Net.Proxy;

namespace Bridarix.Utils.GUI.Activator
{
    public static class ActivationLogic
    {
        public static string EditionToString(Edition ed)
        {
            return ActivatorRuntime.ActivationProvider.EditionToString(ed.EditionType);
        }

        public static string FormatExpiry(DateTime e)
        {
            return e.ToString("yyyy-MM-dd HH:mm");
        }
    }
}
