/*
 * Drives one virtual Xbox 360 pad through the ViGEm client. Startup.Invoke creates and connects a
 * Controller and returns a delegate; each call of that delegate passes button, trigger and axis
 * arrays to Controller.Update, which builds and sends one report. Buttons are boxed ints where 1
 * means pressed, sticks range from -1 to 1 and triggers from 0 to 1.
 */
using System;
using System.Threading.Tasks;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace ViGEmControl
{
    class Controller
    {
        private ViGEmClient client = new ViGEmClient();
        private Xbox360Controller controller;
        private Xbox360FeedbackReceivedEventArgs previousXbox360FeedbackReceivedEventArgs;

        public Controller()
        {
            Console.WriteLine("New controller object");
            // The pad is connected as soon as the Controller exists, so each new Controller plugs
            // in another virtual device.
            controller = new Xbox360Controller(client);
            previousXbox360FeedbackReceivedEventArgs = new Xbox360FeedbackReceivedEventArgs(0, 0, 1);
            controller.Connect();
        }

        public async Task Update(object[] buttons, object[] triggers, object[] axes)
        {
            // Wait blocks until the report is sent, so the task Update returns is already
            // complete, and errors come out of Wait as an AggregateException.
            var t = Task.Run(() =>
            {
                var report = new Xbox360Report();
                
                
                // Elements 0 to 3 map to A, B, X and Y, and must be boxed ints for the cast; any
                // value other than 1 releases the button, and a bad cast ends the task because it
                // lies outside the try.
                if ((int)buttons[0] == 1)
                {
                    report.SetButtonState(Xbox360Buttons.A, true);
                } else
                {
                    report.SetButtonState(Xbox360Buttons.A, false);
                }
                if ((int)buttons[1] == 1)
                {
                    report.SetButtonState(Xbox360Buttons.B, true);
                }
                else
                {
                    report.SetButtonState(Xbox360Buttons.B, false);
                }
                if ((int)buttons[2] == 1)
                {
                    report.SetButtonState(Xbox360Buttons.X, true);
                }
                else
                {
                    report.SetButtonState(Xbox360Buttons.X, false);
                }
                if ((int)buttons[3] == 1)
                {
                    report.SetButtonState(Xbox360Buttons.Y, true);
                }
                else
                {
                    report.SetButtonState(Xbox360Buttons.Y, false);
                }

                try
                {
                    double lX = Convert.ToDouble(axes[0].ToString());
                    double lY = Convert.ToDouble(axes[1].ToString());
                    double rX = Convert.ToDouble(axes[2].ToString());
                    double rY = Convert.ToDouble(axes[3].ToString());

                    // Maps -1 to 1 onto -32767 to 32767: -1 gives -32767, 0 gives 0 and 1 gives
                    // 32767; 1.1 gives 36044, which overflows Int16 and throws.
                    short lX_scaled = Convert.ToInt16(Math.Ceiling(65534 * ((lX - -1) / (1 - -1)) - 32767));
                    // The Y axes are negated, so -1 becomes 32767 and 1 becomes -32767.
                    short lY_scaled = Convert.ToInt16(-1 * Math.Ceiling(65534 * ((lY - -1) / (1 - -1)) - 32767));
                    short rX_scaled = Convert.ToInt16(Math.Ceiling(65534 * ((rX - -1) / (1 - -1)) - 32767));
                    short rY_scaled = Convert.ToInt16(-1 * Math.Ceiling(65534 * ((rY - -1) / (1 - -1)) - 32767));

                    // Axes are set only after all four values are scaled, so an overflow on any
                    // stick leaves every stick unset.
                    report.SetAxis(Xbox360Axes.LeftThumbX, lX_scaled);
                    report.SetAxis(Xbox360Axes.LeftThumbY, lY_scaled);
                    report.SetAxis(Xbox360Axes.RightThumbX, rX_scaled);
                    report.SetAxis(Xbox360Axes.RightThumbY, rY_scaled);

                    double lZ = Convert.ToDouble(triggers[0].ToString());
                    double rZ = Convert.ToDouble(triggers[1].ToString());

                    // Maps 0 to 1 onto 0 to 255 and rounds up, so 0.5 gives 128.
                    short lZ_scaled = Convert.ToInt16(Math.Ceiling(255 * ((lZ - 0) / (1 - 0)) + 0));
                    short rZ_scaled = Convert.ToInt16(Math.Ceiling(255 * ((rZ - 0) / (1 - 0)) + 0));

                    report.SetAxis(Xbox360Axes.LeftTrigger, lZ_scaled);
                    report.SetAxis(Xbox360Axes.RightTrigger, rZ_scaled);
                } catch (Exception e)
                {
                    // The error is logged and the report is still sent with whatever state was
                    // already set.
                    Console.WriteLine(e);
                }

                

                controller.SendReport(report);

            });
            t.Wait();
        }

        
    }

    public class Startup
    {
        // Hooks the embedded ViGEm client in before Invoke needs it.
        static Startup()
        {
            Costura.AssemblyLoader.Attach();
        }

        /// <summary>
        /// The argument is not used, and each call creates and connects a new Controller.
        /// </summary>
        public async Task<object> Invoke(dynamic none)
        {
            try
            {
                var controller = new Controller();

                // The delegate captures this Controller; input must expose buttons, triggers and
                // axes that cast to object[], and the delegate yields null after sending.
                return (Func<dynamic, Task<dynamic>>)(async (dynamic input) =>
                {
                    await controller.Update((object[])input.buttons, (object[])input.triggers, (object[])input.axes);
                    return null;
                });
            }
            catch(Exception err)
            {
                // When setup fails, the error is logged and Invoke returns null instead of a
                // delegate.
                Console.WriteLine(err);
            }
            return null;
        }
    }
}
