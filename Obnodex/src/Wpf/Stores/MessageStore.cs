/*
 * Holds the message currently shown to the user and sends it over MessengerService as a request,
 * with the store itself as the payload. A reply under "MainMessageServiceResponse" is stored in
 * Response and releases any waiting dialog or input request. "MessageStoreClosing" is forwarded to
 * the MessageClosing event. Notifications return at once, while dialogs and input requests wait on
 * a thread-pool thread until the reply arrives.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Jaldevan.Core.Extentions;
using Obnodex.Core.Messenger;
using Obnodex.Wpf.Extentions;

namespace Obnodex.Wpf.Stores
{
    public class MessageStore
    {
        #region Public Properties

        public string CurrentMessage { get; set; }

        public string CurrentCaption { get; set; }

        public MessageType CurrentMessageType { get; set; }

        public bool AutoClose { get; set; }

        public int AutoCloseLength { get; set; } = 5000;

        public string CurrentButtonText { get; set; } = "";     

        public object Response { get; private set; }
        #endregion

        #region PrivateMembers

        private Queue _messagerQueue = new Queue();

        /// <summary>
        /// Set before a request is sent and cleared by the response handler on another thread;
        /// volatile so the polling loop sees the change.
        /// </summary>
        private volatile bool _waitingForResponse;

        #endregion
        #region Constructors
        private static readonly MessageStore _instance = new MessageStore();

        public static MessageStore Instance => _instance ?? new MessageStore();

        private MessageStore()
        {
            // Register to MessageStore
            if (!MessengerService.Instance.MessageKeyExists("MainMessageServiceResponse"))
            {
                MessengerService.Instance.Subscribe("MainMessageServiceResponse", OnMainMessageServiceResponse);
            }
            if (!MessengerService.Instance.MessageKeyExists("MessageStoreClosing"))
            {
                MessengerService.Instance.Subscribe("MessageStoreClosing", MessageStoreClosing);
            }
        }
        #endregion

        #region Public Methods
        public void SetCurrentMessage(string message, string caption = "", MessageType messageType = MessageType.Notification, bool autoClose = true,int autoCloselength=5000)
        {
            CurrentMessage = message;
            CurrentCaption = caption;
            CurrentMessageType = messageType;
            AutoClose = autoClose;
            AutoCloseLength = autoCloselength;
            // Returns without waiting for a reply, unlike the dialog and input methods below.
            MessengerService.Instance.NotifyColleagues("MainMessageServiceRequest", this);
        }

        public async Task SetDialogMessage(string message, string caption = "", MessageType messageType = MessageType.Notification)
        {
            await Task.Run(() =>
            {
                // Both waiting methods lock the same object, so concurrent requests queue. A
                // second call waits here until the first reply clears the flag, so only one
                // request's fields are live at a time.
                lock (this)
                {
                    CurrentMessage = message;
                    CurrentCaption = caption;
                    CurrentMessageType = messageType;
                    AutoClose = false;
                    _waitingForResponse = true;
                    MessengerService.Instance.NotifyColleagues("MainMessageServiceRequest", this);
                    while (_waitingForResponse)
                    {
                        // Polls every 5 ms, blocking a thread-pool thread rather than the caller,
                        // which awaits the Task and can read Response after it completes.
                        Task.Delay(5).Wait();
                    }
                }
            });
        }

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
        #endregion

        #region Private methods
        private void OnMainMessageServiceResponse(object response)
        {
            // Response is set before the flag is cleared, so the waiting loop never exits ahead of
            // the reply it returns to.
            Response = response;
            _waitingForResponse = false;
        }

        private void MessageStoreClosing(object response)
        {
            // With no subscribers the null-conditional call does nothing.
            MessageClosing?.Invoke();
        }

        #endregion

        #region Public Events

        public event Action MessageClosing;
        #endregion
    }
}
