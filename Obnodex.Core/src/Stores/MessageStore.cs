using Obnodex.Core.Messenger;
using System;
using System.Collections;
using System.Threading.Tasks;

namespace Obnodex.Core.Stores
{
    /// <summary>
    /// Process-wide holder of the current main-window message and of the last reply to a dialog or
    /// input request.
    /// </summary>
    public class MessageStore
    {
        // Singleton
        private static readonly MessageStore _instance = new MessageStore();
        private volatile bool _waitingForResponse;
        private Queue _messagerQueue = new Queue();

        /// <summary>
        /// The constructor subscribes once per key, so a second construction does not add duplicate
        /// handlers to the messenger. The reply key is always subscribed: another part (such as a
        /// one-shot reply handler) may have subscribed to it first, and the store must still hear
        /// the replies its dialogs wait for.
        /// </summary>
        private MessageStore()
        {
            MessengerService.Instance.Subscribe("MainMessageServiceResponse", OnMainMessageServiceResponse);

            if (!MessengerService.Instance.MessageKeyExists("MessageStoreClosing"))
                MessengerService.Instance.Subscribe("MessageStoreClosing", MessageStoreClosing);
        }

        public event Action MessageClosing;

        public string CurrentMessage { get; set; }
        public string CurrentCaption { get; set; }
        public MessageType CurrentMessageType { get; set; }
        public bool AutoClose { get; set; }
        public int AutoCloseLength { get; set; } = 5000;
        public string CurrentButtonText { get; set; } = "";
        public object Response { get; private set; }

        /// <summary>
        /// The field is set by its static initializer, so this getter returns the single shared
        /// instance.
        /// </summary>
        public static MessageStore Instance => _instance ?? new MessageStore();

        /// <param name="message">Set the message text that will display in main window</param>
        /// <param name="caption">Set the caption (Most common intended on Dialog messages)</param>
        /// <param name="messageType">Set the Message displayed Color in main windows</param>
        /// <param name="autoClose">With Toggle to set the message to be closed. During the close time, User is not allowed to perform any action on main screen</param>
        /// <param name="autoCloselength">Set time in milliseconds to set the toast auto close length. Default is 5000 ms</param>
        public void SetCurrentMessage(string message, string caption = "", MessageType messageType = MessageType.Notification,
            bool autoClose = true, int autoCloselength = 5000)
        {
            // Fire-and-forget toast: the request is sent and the method returns without waiting
            // for a reply.
            CurrentMessage = message;
            CurrentCaption = caption;
            CurrentMessageType = messageType;
            AutoClose = autoClose;
            AutoCloseLength = autoCloselength;

            MessengerService.Instance.NotifyColleagues("MainMessageServiceRequest", this);
        }

        public async Task SetDialogMessage(string message, string caption = "", MessageType messageType = MessageType.Notification)
        {
            // The wait runs on a pool thread so the caller can await it; the busy loop would
            // otherwise block the calling thread.
            await Task.Run(() =>
            {
                // The lock makes concurrent dialog requests queue up, so each one waits for its
                // own reply before the next overwrites the current message.
                lock (this)
                {
                    CurrentMessage = message;
                    CurrentCaption = caption;
                    CurrentMessageType = messageType;
                    AutoClose = false;

                    // The flag is set before the request is sent, so a reply raised synchronously
                    // inside NotifyColleagues clears it and the loop ends at once.
                    _waitingForResponse = true;
                    MessengerService.Instance.NotifyColleagues("MainMessageServiceRequest", this);
                    while (_waitingForResponse)
                    {
                        Task.Delay(5).Wait();
                    }
                }
            });
        }

        /// <summary>
        /// Same wait as SetDialogMessage, but the type is always Input whatever messageType is
        /// passed.
        /// </summary>
        public async Task SetInputRequestMessage(string message, string caption = "", MessageType messageType = MessageType.Input)
        {
            await Task.Run(() =>
            {
                lock (this)
                {
                    CurrentMessage = message;
                    CurrentCaption = caption;
                    CurrentMessageType = MessageType.Input;
                    AutoClose = false;

                    _waitingForResponse = true;
                    MessengerService.Instance.NotifyColleagues("MainMessageServiceRequest", this);
                    while (_waitingForResponse)
                    {
                        Task.Delay(5).Wait();
                    }
                }
            });
        }

        /// <summary>
        /// Stores the reply, then releases the waiting loop, so a waiter resumes with Response
        /// already holding the new value.
        /// </summary>
        private void OnMainMessageServiceResponse(object response)
        {
            Response = response;
            _waitingForResponse = false;
        }

        private void MessageStoreClosing(object response)
        {
            MessageClosing?.Invoke();
        }
    }
}
