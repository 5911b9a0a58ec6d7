using Obnodex.Core.Logging;
using System;
using System.Collections.Generic;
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
        public void NotifyColleagues(string token, object args)
        {
            // loop through all methods and call it
            if (pl_dict.ContainsKey(token))
            {
                // A callback that subscribes or unregisters on the same token during this loop
                // changes the list and ends the enumeration with an exception.
                foreach (Action<object> callback in pl_dict[token])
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
