using Obnodex.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obnodex.Core.Messenger
{
    /// <summary>
    /// String-keyed publish/subscribe hub shared by all screens. The dictionary is not locked, so
    /// subscribing and notifying from different threads at once is not guarded.
    /// </summary>
    public class MessengerService
    {
        #region singleton

        private static readonly MessengerService _instance = new MessengerService();
        #endregion singleton
        private IDictionary<string, List<Action<object>>> pl_dict = new Dictionary<string, List<Action<object>>>();
        // The source file each callback was subscribed from, so Unsubscribe removes only the
        // caller's own callbacks.
        private IDictionary<Action<object>, string> _subscriberFiles = new Dictionary<Action<object>, string>();

        /// <summary>
        /// Tokens that more than one part of the program sends or subscribes to.
        /// </summary>
        public static class MessengerMessageType
        {
            public const string CopyingWells = "CopyingWells";
            public const string RequestCopiedWells = "RequestCopiedWells";
            public const string ServingCopiedWells = "ServingCopiedWells";
        }

        public static MessengerService Instance
        {
            get
            {
                return _instance;
            }
        }

        // Step 1: Subscribe is called
        public void Subscribe(string token, Action<object> callback, [CallerFilePath] string method = null)
        {
            // One list per token; the same callback added twice is invoked twice.
            if (!pl_dict.ContainsKey(token))
            {
                var list = new List<Action<object>>();
                list.Add(callback);
                pl_dict.Add(token, list);
            }
            else pl_dict[token].Add(callback);
            _subscriberFiles[callback] = method;
        }

        /// <summary>
        /// Removes the callbacks of token that were subscribed from the calling source file.
        /// </summary>
        public void Unsubscribe(string token, [CallerFilePath] string method = null)
        {
            if (pl_dict.ContainsKey(token))
            {
                foreach (var callback in pl_dict[token].Where(c => _subscriberFiles.TryGetValue(c, out var file) && file == method).ToList())
                {
                    Unregister(token, callback);
                }
            }
        }

        public void Unregister(string token, Action<object> callback)
        {
            try
            {
                if (pl_dict.ContainsKey(token))
                {
                    pl_dict[token].Remove(callback);
                }

                // Runs even when the token is absent, and the indexer then throws
                // KeyNotFoundException, which is caught and logged.
                if (pl_dict[token].Count <= 0)
                {
                    pl_dict.Remove(token);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Unregistering token failed. Token: {token}", ex);
            }
        }

        // Step 2: NotifyColleagues is called
        public void NotifyColleagues(string token, object args = null)
        {
            // loop through all methods and call it
            if (pl_dict.ContainsKey(token))
            {
                // The loop runs over a copy, so a callback may subscribe or unregister on the same
                // token while it runs.
                foreach (Action<object> callback in pl_dict[token].ToList())
                {
                    callback.Invoke(args);
                }
            }
        }

        public bool MessageKeyExists(string token)
        {
            return pl_dict.ContainsKey(token);
        }
    }
}
