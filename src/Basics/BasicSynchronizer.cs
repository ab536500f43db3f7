/*
 * Counts actions in progress with an atomic counter, so any thread can ask whether work is
 * running. Execute pairs Enter with Leave even when the action throws. A Leave without a matching
 * Enter drops the count below zero, and IsBusy then stays false until later Enter calls bring it
 * back above zero.
 */
using System;
using System.Threading;

namespace Zalvalin.Basics
{
    /// <summary>
    /// Counts nested Enter/Leave pairs; busy while any is open.
    /// </summary>
    public class BasicSynchronizer
    {
        private int busy = 0;

        public void Enter()
        {
            Interlocked.Increment(ref busy);
        }

        public void Leave()
        {
            Interlocked.Decrement(ref busy);
        }

        public bool IsBusy()
        {
            return busy > 0;
        }

        public void Execute(Action action)
        {
            Enter();
            try
            {
                action();
            }
            finally
            {
                Leave();
            }
        }
    }
}
