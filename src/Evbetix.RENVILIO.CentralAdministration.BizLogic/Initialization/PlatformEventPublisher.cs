/*
 * Waits in the background until the data engine reports that it is initialized, then runs each
 * registered callback once. A thrown exception is logged so the other callbacks still run.
 * Subscribers either join the event before publication or, once the processed flag is set, run
 * their callback straight away. One lock covers both the flag and the publish step, so a callback
 * registered at any time runs.
 */
using System;
using System.Threading.Tasks;
using Evbetix.RENVILIO.Common.ServiceContracts;

using Matrix42.Logging.Contracts;
using update4u.SPS.DataLayer;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic.Initialization
{
    internal class PlatformEventPublisher : IPlatformEventPublisher
    {
        private object SPSDATAENGINE_INITIALIZATION_LOCK = new object();

        const Int32 POLLING_INTERVAL_IN_MS = 500;

        Matrix42.Logging.Contracts.ILog logger;

        public event Action SPSDataEngineInitialized;

        public PlatformEventPublisher(
            Matrix42.Logging.Contracts.ILog logger)
        {
            this.logger = logger;

            // Polling runs on the thread pool, so construction returns at once and the callbacks
            // later fire on a pool thread.
            System.Threading.Tasks.Task.Run(() => PollInitialization());
        }

        private static bool SPSDATAENGINE_PROCESSED = false;

        private async System.Threading.Tasks.Task PollInitialization()
        {
            // check if the SPS is initialized
            while (!SPSDataEngine.Instance().IsInitialized)
            {
                // Checks every 500 ms with no timeout, so the loop ends only when the engine
                // reports it is initialized.
                await Task.Delay(POLLING_INTERVAL_IN_MS);
            }

            lock (SPSDATAENGINE_INITIALIZATION_LOCK)
            {
                // Set under the same lock that subscription takes, so a subscriber sees either the
                // flag or its callback in the event list.
                SPSDATAENGINE_PROCESSED = true;

                PublishInitialization();
            }
        }

        public void PublishInitialization()
        {
            // The local copy keeps the delegate list fixed between the null check and the loop.
            var handlers = SPSDataEngineInitialized;
            if (handlers == null)
            {
                return;
            }

            foreach (var subscriber in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)subscriber).Invoke();
                }
                catch (Exception ex)
                {
                    // never let the publisher break the chain
                    logger.Error("Exception in DataEngine Initialization subscriber:+\n" + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        public void SubscribeToSPSDataEngineInitialization(Action callback)
        {
            var processed = false;

            lock (SPSDATAENGINE_INITIALIZATION_LOCK)
            {
                if (SPSDATAENGINE_PROCESSED)
                {
                    processed = true;
                }
                else
                {
                    SPSDataEngineInitialized += callback;
                }
            }

            if (processed)
            {
                // Runs outside the lock on the caller's thread, and an exception here reaches the
                // caller.
                callback();
            }
        }
    }
}
