/*
 * Serializable exception for data made by a newer software version, with constructors for a
 * default message, a custom message, or a wrapped inner exception.
 */
using System;

namespace Jaldevan.Core.Data
{
    [Serializable]
    public sealed class UnexpectedDataVersionException : ApplicationException
    {
        /// <summary>
        /// Chains to the single-message constructor, so callers that give no text still get a
        /// message telling the user to update.
        /// </summary>
        public UnexpectedDataVersionException() : this("Data was created with a newer version of software (try updating this software to resolve).")
        {
        }
        public UnexpectedDataVersionException(string message) : base(message)
        {
        }
        public UnexpectedDataVersionException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
