/*
 * Checks BackgroundTask<EventArgs> by registering the test class itself in the shared Dependency
 * container as both task factory and thread. Work then runs synchronously inside FakeTask, and
 * sleeps are only recorded. xUnit builds a new instance for each test, so each test gets a fresh
 * container and empty lists. The handlers that CreateTask attaches append to these lists, and the
 * tests compare the lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ObsaDex.DependencyInjection;
using ObsaDex.KeyValidation.SystemApis;
using ObsaDex.KeyValidation.Validation;
using Xunit;

namespace ObsaDex.KeyValidation.Tests
{
    /// <summary>
    /// Stands in for the task factory and the thread in the shared container: work runs at once,
    /// sleeps are only recorded, and each task reports one wait that timed out before its end.
    /// </summary>
    public class BackgroundTaskTests : ITaskFactoryApi<EventArgs>, IThreadApi
    {
        /// <summary>
        /// Each Sleep argument in call order. The retry test expects the back-off to double from
        /// 10000.
        /// </summary>
        private readonly List<int> _sleeps = new List<int>();
        private readonly List<ExceptionEventArgs> _errors = new List<ExceptionEventArgs>();
        private readonly List<EventArgs> _done = new List<EventArgs>();
        /// <summary>
        /// Counted by the StillWorkingUpdate handler, which is attached only when CreateTask is
        /// asked for it.
        /// </summary>
        private int _stillWorkingUpdates;

        public BackgroundTaskTests()
        {
            // Replaces the static container, so the next test does not see this instance's
            // registrations.
            Dependency.DependencyContainer = new UnityContainerAdapter();
            Dependency.DependencyContainer.RegisterInstance<ITaskFactoryApi<EventArgs>>(this);
            Dependency.DependencyContainer.RegisterInstance<IThreadApi>(this);
        }

        [Fact]
        public void RetriesWithDoublingBackoffWhileReportingStillWorking()
        {
            var result = new EventArgs();
            // Counts down on each attempt. The first attempt sees 2 > 0 and throws, the second
            // sees 1 > 0 and throws, and the third sees 0 > 0 false and returns the result: two
            // failures and three attempts.
            var failures = 2;

            var task = CreateTask(true, true, true);
            task.DoWorkWithStillWorkingUpdatesAndRetries(() =>
            {
                if (failures-- > 0)
                {
                    throw new WebException("down", WebExceptionStatus.ConnectFailure);
                }
                return result;
            }, 100);

            Assert.Equal(new[] { 10000, 20000 }, _sleeps);
            Assert.Equal(2, _errors.Count);
            Assert.Equal(new[] { result }, _done);
            // One update for each of the three attempts and for each of the two back-offs.
            Assert.Equal(5, _stillWorkingUpdates);
        }

        [Fact]
        public void StopsWhenTheErrorHandlerClearsRetry()
        {
            var task = CreateTask(true, true, true);
            // This handler runs after the recording one from CreateTask and clears Retry. The test
            // therefore expects one error, no sleep and no Done.
            task.Error += (sender, args) => args.Retry = false;

            task.DoWorkWithStillWorkingUpdatesAndRetries(() => { throw new ArgumentException("bad"); }, 100);

            Assert.IsType<ArgumentException>(Assert.Single(_errors).Exception);
            Assert.Empty(_sleeps);
            Assert.Empty(_done);
        }

        /// <summary>
        /// The rows expect InvalidOperationException when Done or Error has no handler. Without a
        /// StillWorkingUpdate handler the call still throws at frequency 0, but at -1 it runs and
        /// raises Done once.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, 100, true)]
        [InlineData(true, false, true, 100, true)]
        [InlineData(true, true, false, 0, true)]
        [InlineData(true, true, false, -1, false)]
        public void RequiresTheHandlersThatItWillRaise(bool done, bool error, bool stillWorking, int frequency, bool throws)
        {
            var task = CreateTask(done, error, stillWorking);

            var exception = Record.Exception(() => task.DoWorkWithStillWorkingUpdatesAndRetries(() => EventArgs.Empty, frequency));

            Assert.Equal(throws, exception is InvalidOperationException);
            Assert.Equal(throws ? 0 : 1, _done.Count);
        }

        private BackgroundTask<EventArgs> CreateTask(bool done, bool error, bool stillWorking)
        {
            var task = new BackgroundTask<EventArgs>();
            if (done)
            {
                task.Done += (sender, args) => _done.Add(args);
            }
            if (error)
            {
                task.Error += (sender, args) => _errors.Add(args);
            }
            if (stillWorking)
            {
                task.StillWorkingUpdate += (sender, args) => _stillWorkingUpdates++;
            }
            return task;
        }

        /// <summary>
        /// The work runs inside FakeTask's constructor, so it has finished before the task is
        /// handed back.
        /// </summary>
        ITaskApi<EventArgs> ITaskFactoryApi<EventArgs>.StartNew(Func<EventArgs> methodToCall)
        {
            return new FakeTask(methodToCall);
        }

        ITaskApi ITaskFactoryApi<EventArgs>.StartNew(Action methodToCall)
        {
            return new FakeTask(() => { methodToCall(); return EventArgs.Empty; });
        }

        void IThreadApi.Sleep(int sleepTimeInMilliSeconds)
        {
            _sleeps.Add(sleepTimeInMilliSeconds);
        }

        /// <summary>
        /// Captures either the result or the exception at construction. Wait then replays the
        /// outcome.
        /// </summary>
        private class FakeTask : ITaskApi<EventArgs>, ITaskApi
        {
            private readonly Exception _exception;
            private bool _waited;

            public FakeTask(Func<EventArgs> methodToCall)
            {
                try
                {
                    Result = methodToCall();
                }
                catch (Exception e)
                {
                    _exception = e;
                }
            }

            public EventArgs Result { get; private set; }

            /// <summary>
            /// The first call returns false whatever the timeout, imitating a wait that ran out.
            /// Later calls rethrow the captured exception wrapped like Task.Wait does, or return
            /// true.
            /// </summary>
            public bool Wait(int timeout)
            {
                if (!_waited)
                {
                    _waited = true;
                    return false;
                }
                if (_exception != null)
                {
                    throw new AggregateException(_exception);
                }
                return true;
            }
        }
    }
}
