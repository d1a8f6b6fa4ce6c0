/*
 * Numbers the four classes a TLV tag can belong to.
 */
namespace Sybedor.Api.Tlv
{
    public enum TagClass
    {
        UNIVERSAL = 0,
        APPLICATION = 1,
        CONTEXT_SPECIFIC = 2,
        PRIVATE = 3
    }
}
