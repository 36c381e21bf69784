/*
 * Checks the rules SchedulerActionData.Execute keeps, using a counting action and times given
 * explicitly instead of the clock. Each test builds its own action through NewActionData, calls
 * Execute with offsets from one fixed instant and reads the run count.
 */
namespace BelneVel.WNS_Scheduler.Tests
{
	using System;
	using System.Threading;
	using BelneVel.WNS_SchedulerRemoting;
	using Xunit;

	/// <summary>
	/// Die Regeln von SchedulerActionData.Execute
	/// </summary>
	public class SchedulerActionDataTests
	{
		/// <summary>
		/// Kleine Aktion des Tests: zaehlt ihre Ausfuehrungen
		/// </summary>
		public class CountingAction : ISchedulerActionInterface
		{
			/// <summary>
			/// Volatile because ExecuteAction raises it on another thread in
			/// RunningActionIsNotStartedAgain while WaitFor reads it on the test thread.
			/// </summary>
			public volatile int Runs;
			public bool Throws;
			/// <summary>
			/// When set, the run blocks after counting until the test calls Set, so the action
			/// stays running.
			/// </summary>
			public ManualResetEvent Release;

			public SchedulerActionConfigurationData ConfigurationData { get; set; }

			public void ExecuteAction()
			{
				// Counted before blocking or throwing, so a blocked or failing run still counts as
				// one.
				Runs++;
				if(Release != null)
					Release.WaitOne();
				if(Throws)
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// One fixed instant keeps the offsets exact: with a 10 second interval, now plus 5 s lies
		/// inside it and now plus 11 s after it.
		/// </summary>
		private static readonly DateTime now = DateTime.Now;

		private static SchedulerActionData NewActionData(CountingAction action, bool enabled, TimeSpan repeatInterval)
		{
			SchedulerActionConfigurationData data = new SchedulerActionConfigurationData();
			data.IsActionEnabled = enabled;
			data.RepeatInterval = repeatInterval;
			return new SchedulerActionData(typeof(CountingAction), action, data);
		}

		[Fact]
		public void DisabledActionDoesNotRun()
		{
			CountingAction action = new CountingAction();
			NewActionData(action, false, TimeSpan.Zero).Execute(now);
			Assert.Equal(0, action.Runs);
		}

		[Fact]
		public void ZeroIntervalRunsOnceOnly()
		{
			CountingAction action = new CountingAction();
			SchedulerActionData actionData = NewActionData(action, true, TimeSpan.Zero);
			actionData.Execute(now);
			actionData.Execute(now.AddHours(1));
			Assert.Equal(1, action.Runs);
		}

		[Fact]
		public void CyclicActionRunsAgainOnlyOnceTheIntervalHasPassed()
		{
			CountingAction action = new CountingAction();
			SchedulerActionData actionData = NewActionData(action, true, TimeSpan.FromSeconds(10));
			actionData.Execute(now);
			actionData.Execute(now.AddSeconds(5));
			Assert.Equal(1, action.Runs);
			actionData.Execute(now.AddSeconds(11));
			Assert.Equal(2, action.Runs);
		}

		[Fact]
		public void RunningActionIsNotStartedAgain()
		{
			CountingAction action = new CountingAction();
			action.Release = new ManualResetEvent(false);
			SchedulerActionData actionData = NewActionData(action, true, TimeSpan.FromSeconds(1));
			Thread first = new Thread(() => actionData.Execute(now));
			first.Start();
			// The second call must not come before the first run has started, or the test would
			// prove nothing.
			Assert.True(ServiceRun.WaitFor(() => action.Runs == 1, 10));
			actionData.Execute(now.AddHours(1));
			action.Release.Set();
			first.Join();
			Assert.Equal(1, action.Runs);
		}

		[Fact]
		public void ThrowingActionIsRunAgainNextTime()
		{
			CountingAction action = new CountingAction();
			action.Throws = true;
			SchedulerActionData actionData = NewActionData(action, true, TimeSpan.Zero);
			actionData.Execute(now);
			// Unlike ZeroIntervalRunsOnceOnly, this gives two runs, because a run that threw does
			// not count as done.
			actionData.Execute(now.AddSeconds(1));
			Assert.Equal(2, action.Runs);
		}
	}
}
