/*
 * Tests for the undo and redo history of RunViewModelBase and for MessageStore's dialogs, both
 * carried over MessengerService. UndoRedoTests records each tuple sent on "UpdateUndoRedoMenu"
 * from its constructor on; the asserts read it as (undo enabled, redo enabled). It pushes states
 * through a RecordingViewModel that logs what it applies, and Dispose resets the shared dispatcher
 * and drops both runs' states so no test sees another's history. MessageStoreTests keeps answering
 * a confirmation dialog until it returns, then checks the message, closing and input-request
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Obnodex.Core;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Messenger;
using Obnodex.Core.Stores;
using Xunit;

namespace Obnodex.Tests
{
    /// <summary>The history and the messenger are shared by the whole program, so these run one at a time.</summary>
    [Collection("Messenger")]
    public class UndoRedoTests : IDisposable
    {
        private readonly RecordingViewModel _view = new RecordingViewModel();
        private Tuple<bool, bool> _menu;

        /// <summary>
        /// Logs each state it is asked to apply. For a run-and-value tuple it returns the same run
        /// with "reverse of " before the value, which the tests expect to be the next redo or undo
        /// state; other states return null.
        /// </summary>
        private class RecordingViewModel : RunViewModelBase
        {
            public readonly List<object> Applied = new List<object>();

            public override object HistoryAction(object state)
            {
                Applied.Add(state);
                return state is Tuple<string, object> t ? Tuple.Create<string, object>(t.Item1, "reverse of " + t.Item2) : null;
            }
        }

        public UndoRedoTests()
        {
            MessengerService.Instance.Subscribe("UpdateUndoRedoMenu", OnMenu);
        }

        public void Dispose()
        {
            RunViewModelBase.HistoryDispatcher = null;
            _view.UndoStackPopClosedRunFile("Run1", false);
            _view.UndoStackPopClosedRunFile("Run2", false);
            MessengerService.Instance.Unregister("UpdateUndoRedoMenu", OnMenu);
        }

        /// <summary>
        /// Keeps only the latest menu tuple, so each assert sees the state after the step just
        /// before it.
        /// </summary>
        private void OnMenu(object state) => _menu = (Tuple<bool, bool>)state;

        private static Tuple<string, object> State(string run, string value) => Tuple.Create<string, object>(run, value);

        [Fact]
        public void UndoAppliesTheLastStateAndRedoAppliesItsReverse()
        {
            _view.UndoStackPush(State("Run1", "a"), true);
            Assert.Equal(Tuple.Create(true, false), _menu);

            // Undo applies the state exactly as pushed, e.g. ("Run1", "a"), and the menu turns to
            // (false, true).
            _view.UndoLastAction(null);
            Assert.Equal(State("Run1", "a"), _view.Applied[0]);
            Assert.Equal(Tuple.Create(false, true), _menu);

            _view.RedoLastAction(null);
            Assert.Equal(State("Run1", "reverse of a"), _view.Applied[1]);
            Assert.Equal(Tuple.Create(true, false), _menu);

            // While paused, the push is not recorded, so the next undo applies the reverse that
            // the redo returned, "reverse of reverse of a", not "replayed".
            _view.UndoRedoHistoryPause = true;
            _view.UndoStackPush(State("Run1", "replayed"), true);
            _view.UndoRedoHistoryPause = false;
            _view.UndoLastAction(null);
            Assert.Equal(State("Run1", "reverse of reverse of a"), _view.Applied[2]);
        }

        [Fact]
        public void UndoAndRedoStartedInARunViewGoThroughTheDispatcher()
        {
            // With a dispatcher set, undo and redo apply their states on it, and the view that
            // pushed them applies nothing.
            var dispatcher = new RecordingViewModel();
            RunViewModelBase.HistoryDispatcher = dispatcher;

            _view.UndoStackPush(State("Run1", "a"), true);
            _view.UndoLastAction(null);
            _view.RedoLastAction(null);

            Assert.Empty(_view.Applied);
            Assert.Equal(new object[] { State("Run1", "a"), State("Run1", "reverse of a") }, dispatcher.Applied);
        }

        [Fact]
        public void SnapshotsKeepTheRedoHistoryAndViewChangesClearIt()
        {
            _view.UndoStackPush(State("Run1", "a"), true);
            _view.UndoLastAction(null);

            // Pushing a run state after an undo keeps redo on, giving (true, true), whereas the
            // string-array view change below turns redo off.
            _view.UndoStackPush(State("Run1", "b"), true);
            Assert.Equal(Tuple.Create(true, true), _menu);

            _view.UndoStackPush(new[] { "ViewOption", "Expand", "" });
            Assert.Equal(Tuple.Create(true, false), _menu);
        }

        [Fact]
        public void ClosingARunDropsItsStates()
        {
            // States of both runs and both array and tuple kinds are mixed, so the asserts show
            // which entries each close removes.
            _view.UndoStackPush(State("Run2", "kept"), true);
            _view.UndoStackPush(new[] { "ViewOption", "Expand", "" });
            _view.UndoStackPush(new[] { "Run2", "Results" });
            _view.UndoStackPush(new[] { "Run1", "Results", "OPENED" });
            _view.UndoStackPush(State("Run1", "dropped"), true);
            _view.UndoStackPush(Tuple.Create("Run1", "dropped too"), true);

            // Another run holds the menu: only the states naming the closed run go.
            _view.UndoStackPopClosedRunFile("Run1", true);
            // The top two entries named Run1 are gone, so undo reaches the Run2 "Results" array.
            _view.UndoLastAction(null);
            Assert.Equal(new[] { "Run2", "Results" }, _view.Applied[0]);

            // After this close, the next undo reaches "kept", so the view-option entry no longer
            // stands above it, and the menu shows redo off.
            _view.UndoStackPopClosedRunFile("Run1", false);
            Assert.Equal(Tuple.Create(true, false), _menu);
            _view.UndoLastAction(null);
            Assert.Equal(State("Run2", "kept"), _view.Applied[1]);
        }
    }

    [Collection("Messenger")]
    public class MessageStoreTests
    {
        /// <summary>
        /// Keeps ShowDialog a frame of its own on the stack instead of letting it be inlined into
        /// the test.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Task ShowDialog() => MessageStore.Instance.SetDialogMessage("Run1", "Unsaved Changes!", MessageType.Confirmation);

        [Fact]
        public async Task DialogReturnsWithTheReplyEvenWhenAnotherSubscriberCameFirst()
        {
            object oneShotReply = null;
            MessageStore request = null;
            // Subscribed before the store exists, as MainWindowViewModel.Closing does, under the file
            // of its call site; it removes itself while the reply is being handed out.
            MessengerService.Instance.Subscribe("MainMessageServiceResponse", reply =>
            {
                oneShotReply = reply;
                MessengerService.Instance.Unsubscribe("MainMessageServiceResponse");
            }, LoggerExtensions.ThisCallSite(null, 0).file);
            MessengerService.Instance.Subscribe("MainMessageServiceRequest", store => request = (MessageStore)store);

            // The reply may be sent before the store starts waiting, so true is sent again every
            // 20 ms until the dialog finishes or five seconds pass.
            var dialog = ShowDialog();
            var clock = Stopwatch.StartNew();
            while (!dialog.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                MessengerService.Instance.NotifyColleagues("MainMessageServiceResponse", true);
                await Task.WhenAny(dialog, Task.Delay(20));
            }

            Assert.True(dialog.IsCompletedSuccessfully);
            Assert.Equal(true, MessageStore.Instance.Response);
            Assert.Equal(true, oneShotReply);
            // The one-shot subscriber removed itself on the first reply, so this false reply
            // leaves oneShotReply at true.
            MessengerService.Instance.NotifyColleagues("MainMessageServiceResponse", false);
            Assert.Equal(true, oneShotReply);
            Assert.Equal(MessageType.Confirmation, request.CurrentMessageType);

            // The store captured from the request shows the new text, and the final false argument
            // leaves AutoClose off.
            MessageStore.Instance.SetCurrentMessage("Run saved", "Save", MessageType.Warning, false);
            Assert.Equal("Run saved", request.CurrentMessage);
            Assert.False(request.AutoClose);

            var closed = false;
            MessageStore.Instance.MessageClosing += () => closed = true;
            // A "MessageStoreClosing" message raises the store's MessageClosing event.
            MessengerService.Instance.NotifyColleagues("MessageStoreClosing");
            Assert.True(closed);

            // A reply given while the request is still being sent ends the wait with that reply.
            Action<object> answerAtOnce = store => MessengerService.Instance.NotifyColleagues("MainMessageServiceResponse", "Run2");
            MessengerService.Instance.Subscribe("MainMessageServiceRequest", answerAtOnce);
            var input = MessageStore.Instance.SetInputRequestMessage("New run name?");
            Assert.Same(input, await Task.WhenAny(input, Task.Delay(TimeSpan.FromSeconds(5))));
            // Unregistering this handler stops later requests from being answered at once with
            // "Run2".
            MessengerService.Instance.Unregister("MainMessageServiceRequest", answerAtOnce);
            Assert.Equal("Run2", MessageStore.Instance.Response);
        }
    }
}
