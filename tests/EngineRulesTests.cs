/*
 * Pins down rules of the engine's smaller parts. It covers the range HeartbeatManager accepts for
 * a client heartbeat interval and the reset it signals when that interval shortens. It also covers
 * BackoffPolicy's delays, the default check-in interval, and how SequencedTaskRunner orders posted
 * items.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Engine;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    public class EngineRulesTests
    {
        [Fact]
        public void HeartbeatManagerTakesOnlyValidClientIntervals()
        {
            var manager = new HeartbeatManager(new SequencedTaskRunner(), new DebugLogger());
            // 29999 and 900001 lie just outside the accepted range, so neither call leaves an
            // interval set; 30000 is the lowest value taken.
            manager.SetClientHeartbeatIntervalMs(29999);
            manager.SetClientHeartbeatIntervalMs(900001);
            Assert.False(manager.HasClientHeartbeatInterval());

            manager.SetClientHeartbeatIntervalMs(30000);
            Assert.Equal(30000, manager.GetClientHeartbeatIntervalMs());
            // Zero clears an interval that was set rather than being rejected.
            manager.SetClientHeartbeatIntervalMs(0);
            Assert.False(manager.HasClientHeartbeatInterval());
        }

        [Fact]
        public void HeartbeatManagerResetsOnShorterClientInterval()
        {
            var resets = new List<ConnectionResetReason>();
            var manager = new HeartbeatManager(new SequencedTaskRunner(), new DebugLogger());
            // Start supplies the reset callback that the shorter interval below must reach.
            manager.Start(() => { }, resets.Add);

            // Setting 900000 ms when no client interval was set causes no reset. The later 60000
            // ms is shorter than the interval in force, so it resets exactly once.
            manager.SetClientHeartbeatIntervalMs(900000);
            Assert.Empty(resets);
            manager.SetClientHeartbeatIntervalMs(60000);
            Assert.Equal(ConnectionResetReason.NEW_HEARTBEAT_INTERVAL, Assert.Single(resets));
            manager.Dispose();
        }

        [Fact]
        public void BackoffPolicyDelays()
        {
            var policy = new BackoffPolicy(500, 10000);
            Assert.Equal(TimeSpan.FromMilliseconds(500), policy.RetryDelay(1));
            double third = policy.RetryDelay(3).TotalMilliseconds;
            // The third delay is checked within a 700 ms window rather than against one exact
            // value.
            Assert.InRange(third, 7000, 7700);
            // By the 20th attempt the delay is held at the 10000 ms maximum given to the
            // constructor.
            Assert.Equal(TimeSpan.FromMilliseconds(10000), policy.RetryDelay(20));
            Assert.Equal(TimeSpan.FromSeconds(20), new BackoffPolicy().RetryDelay(1));
        }

        [Fact]
        public void DefaultCheckinIntervalIsTwoDays()
        {
            Assert.Equal(TimeSpan.FromDays(2), new GServicesSettings().GetCheckinInterval());
        }

        [Fact]
        public async Task SequencedTaskRunnerKeepsOrderAndDoesNotWaitForAnAwaitingItem()
        {
            var runner = new SequencedTaskRunner();
            var order = new List<int>();
            var gate = new TaskCompletionSource<bool>();
            // The first item suspends on the gate, and the runner goes on to items 2 and 3
            // meanwhile. Its continuation then resumes with the runner as
            // SynchronizationContext.Current and adds 4 last.
            Task longItem = runner.Post(async () =>
            {
                order.Add(1);
                await gate.Task;
                Assert.Same(runner, SynchronizationContext.Current);
                order.Add(4);
            });
            runner.Post(() => order.Add(2));
            await runner.Post(() =>
            {
                order.Add(3);
                return Task.CompletedTask;
            });

            Assert.False(longItem.IsCompleted);
            gate.SetResult(true);
            await longItem;
            Assert.Equal(new[] { 1, 2, 3, 4 }, order);

            // An exception thrown inside a posted item surfaces through the task that Post
            // returns.
            await Assert.ThrowsAsync<TimeoutException>(() => runner.Post(() => throw new TimeoutException()));
        }
    }
}
