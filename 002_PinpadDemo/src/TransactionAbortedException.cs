/*
 * TransactionException subtype carrying only a message, so aborts can be caught separately.
 */
namespace PinpadDemo
{
    internal class TransactionAbortedException : TransactionException
    {
        public TransactionAbortedException(string message) : base(message) {}
    }
}
