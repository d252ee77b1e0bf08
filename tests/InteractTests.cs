/*
 * Checks that Interact.ShowMessage waits on the first interactor's task and cancels the
 * interactors added after it.
 */
using System.Threading.Tasks;
using Xunit;

namespace ObdeLor.Tests
{
    public class InteractTests
    {
        class TestInteractor : Interact.Interactor, Interact.Interactor.IMutex
        {
            public readonly TaskCompletionSource done = new TaskCompletionSource();
            public bool cancelled;

            public override (Task, IMutex) ShowMessage(string message) => (done.Task, this);

            public void Cancel()
            {
                cancelled = true;
                done.SetResult();
            }
        }

        [Fact]
        public void ShowMessageWaitsForTheFirstAndCancelsTheOthers()
        {
            // This test has not added an interactor yet, so the call must return without blocking.
            Interact.ShowMessage("nobody listens");
            var first = new TestInteractor();
            var second = new TestInteractor();
            // The first task is completed beforehand so ShowMessage can finish; the second task
            // only completes through Cancel.
            first.done.SetResult();
            Interact.AddInteractor(first);
            Interact.AddInteractor(second);
            Interact.ShowMessage("hello");
            Assert.False(first.cancelled);
            Assert.True(second.cancelled);
        }
    }
}
