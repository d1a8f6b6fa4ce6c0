/*
 * TransactionException subtype carrying only a message, so cancellations can be caught separately.
 */
namespace PinpadDemo
{
    internal class TransactionCanceledException : TransactionException
    {
        public TransactionCanceledException(string message) : base(message) {}
    }
}
