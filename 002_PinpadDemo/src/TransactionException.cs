/*
 * Message-only base class that lets callers catch the aborted, canceled and denied cases together.
 */
namespace PinpadDemo
{
    using System;

    internal class TransactionException : Exception
    {
        public TransactionException(string message) : base(message) {}
    }
}
