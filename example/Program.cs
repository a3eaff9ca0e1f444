// The README's example, a host's part: it validates a licence key and reports a first run with
// and without a key, prints every status that it gets, and exits once each call has given one
// other than StillWorking.
using System;
using System.Collections.Concurrent;
using System.Threading;
using ObsaDex.KeyValidation.FirstRun;
using ObsaDex.KeyValidation.Validation;

namespace ObsaDex.KeyValidation.Example
{
    /// <summary>
    /// Main starts three calls that run in the background and then blocks until each has reported a
    /// final status. It returns 2 on a wrong argument count, 1 on an ArgumentException, and 0 once
    /// all three calls have finished.
    /// </summary>
    public static class Program
    {
        private const int StillWorkingUpdateFrequencyInMilliseconds = 1000;
        private static readonly CountdownEvent PendingCalls = new CountdownEvent(3);
        /// <summary>
        /// Guards the countdown. A call that reports a second final status must not signal again,
        /// because signalling past zero makes CountdownEvent.Signal throw
        /// InvalidOperationException.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> FinishedCalls = new ConcurrentDictionary<string, bool>();

        public static int Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("Usage: ObsaDex.KeyValidation.Example <api public key> <api secret key> <licence key> <product> <version> <unique id> <days since install>");
                return 2;
            }
            try
            {
                var validator = new KeyValidator(args[0], args[1]);
                validator.StatusChanged += (sender, e) => Report("Key validation", e.ValidationResult, e.ValidationResult == ValidationResult.StillWorking);
                var withKeyNotifier = new FirstRunNotifier(args[0], args[1]);
                withKeyNotifier.StatusChanged += (sender, e) => Report("First run with key", e.FirstRunResult, e.FirstRunResult == FirstRunResult.StillWorking);
                var withoutKeyNotifier = new FirstRunNotifier(args[0], args[1]);
                withoutKeyNotifier.StatusChanged += (sender, e) => Report("First run without key", e.FirstRunResult, e.FirstRunResult == FirstRunResult.StillWorking);

                validator.ValidateKeyAsync(new KeyValidationRequest(args[2], args[3], args[4], args[5], int.Parse(args[6])), StillWorkingUpdateFrequencyInMilliseconds);
                // One request serves both first-run calls. It takes the unique id, product and
                // version in that order: "KEY-1 ObsaDex 1.0 machine-1 3" gives machine-1, ObsaDex,
                // 1.0.
                var firstRunRequest = new FirstRunRequest(args[5], args[3], args[4]);
                withKeyNotifier.SendFirstRunWithKeyAsync(firstRunRequest, StillWorkingUpdateFrequencyInMilliseconds);
                withoutKeyNotifier.SendFirstRunWithoutKeyAsync(firstRunRequest, StillWorkingUpdateFrequencyInMilliseconds);
            }
            catch (ArgumentException e)
            {
                // Anything already started keeps running, but Main returns here without waiting on
                // the countdown.
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
            PendingCalls.Wait();
            return 0;
        }

        /// <summary>
        /// Every status is printed, the StillWorking ones included. Only the first non-StillWorking
        /// status per call label counts toward the exit.
        /// </summary>
        private static void Report(string call, object status, bool stillWorking)
        {
            Console.WriteLine(call + ": " + status);
            if (!stillWorking && FinishedCalls.TryAdd(call, true))
            {
                PendingCalls.Signal();
            }
        }
    }
}
