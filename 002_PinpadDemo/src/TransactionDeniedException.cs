/*
 * TransactionException subtype carrying only a message, so denials can be caught separately.
 */
namespace PinpadDemo
{
    internal class TransactionDeniedException : TransactionException
    {
        public TransactionDeniedException(string message) : base(message) {}
    }
}
