// Stand-in for the ViGEm client and the ViGEmBus driver behind it (a Windows device), which
// cannot be had here. It plays the pad by printing what it is sent, with only what Class1.cs calls.
using System;
using System.Collections.Generic;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client
{
    public class ViGEmClient
    {
    }
}

namespace Nefarius.ViGEm.Client.Targets
{
    public class Xbox360Controller
    {
        /// <summary>
        /// The client is ignored here, while the library's constructor ties the pad to that
        /// client's bus.
        /// </summary>
        public Xbox360Controller(ViGEmClient client)
        {
        }

        public void Connect()
        {
            Console.WriteLine("connected Xbox 360 pad");
        }

        public void SendReport(Xbox360Report report)
        {
            Console.WriteLine(report);
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    public enum Xbox360Buttons { A, B, X, Y }

    public enum Xbox360Axes { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY, LeftTrigger, RightTrigger }

    public class Xbox360Report
    {
        private readonly HashSet<Xbox360Buttons> pressed = new HashSet<Xbox360Buttons>();
        private readonly short[] axes = new short[6];

        public void SetButtonState(Xbox360Buttons button, bool state)
        {
            if (state) pressed.Add(button); else pressed.Remove(button);
        }

        public void SetAxis(Xbox360Axes axis, short value)
        {
            axes[(int)axis] = value;
        }

        public override string ToString()
        {
            var parts = new List<string> { "report" };
            foreach (Xbox360Buttons button in Enum.GetValues(typeof(Xbox360Buttons)))
                if (pressed.Contains(button)) parts.Add(button.ToString());
            foreach (Xbox360Axes axis in Enum.GetValues(typeof(Xbox360Axes)))
                parts.Add(axis + "=" + axes[(int)axis]);
            return string.Join(" ", parts);
        }
    }

    public class Xbox360FeedbackReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The motor and LED values are dropped here, while the library's event args keep them as
        /// LargeMotor, SmallMotor and LedNumber.
        /// </summary>
        public Xbox360FeedbackReceivedEventArgs(byte largeMotor, byte smallMotor, byte ledNumber)
        {
        }
    }
}
