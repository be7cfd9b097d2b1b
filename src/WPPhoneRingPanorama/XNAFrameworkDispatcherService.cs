/*
 * Keeps the XNA FrameworkDispatcher pumped inside a Silverlight app by calling
 * FrameworkDispatcher.Update once at construction and then on every DispatcherTimer tick. As an
 * IApplicationService, StartService and StopService start and stop that timer, so periodic updates
 * happen only between those two calls.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Xna.Framework;

namespace WPPhoneRingPanorama
{
    /// <summary>
    /// Provides a service for synchronously updating the XNA Framework's
    /// FrameworkDispatcher helper class.
    /// </summary>
    public class XNAFrameworkDispatcherService : IApplicationService
    {
        /// <summary>
        /// The timer that periodically calls FrameworkDispatcher.Update().
        /// </summary>
        DispatcherTimer frameworkDispatcherTimer;

        /// <summary>
        /// Sets up the FrameworkDispatcher.Update() timer.
        /// </summary>
        public XNAFrameworkDispatcherService()
        {
            // Create a timer that calls FrameworkDispatcher.Update() at the 
            // default frame rate of 30 FPS.
            frameworkDispatcherTimer = new DispatcherTimer();
            // 333333 ticks of 100 ns is about 33.3 ms per tick, giving roughly 30 updates per
            // second.
            frameworkDispatcherTimer.Interval = TimeSpan.FromTicks(333333);

            // The callback, in this case frameworkDispatcherTimer_Tick, must be 
            // a method whose signature matches the EventHandler delegate.
            frameworkDispatcherTimer.Tick += new EventHandler(frameworkDispatcherTimer_Tick);

            // This call will pump events a single time in case any are 
            // waiting to be handled.
            FrameworkDispatcher.Update();
        }

        void frameworkDispatcherTimer_Tick(object sender, EventArgs e)
        {
            // DispatcherTimer raises Tick on the dispatcher it was created with, so Update runs on
            // that thread between other queued work.
            FrameworkDispatcher.Update();
        }

        public void StartService(ApplicationServiceContext context)
        {
            frameworkDispatcherTimer.Start();
        }

        public void StopService()
        {
            // Stopping halts ticks but keeps the timer, so a later StartService resumes it with
            // the same interval and handler.
            frameworkDispatcherTimer.Stop();
        }
    }
}
