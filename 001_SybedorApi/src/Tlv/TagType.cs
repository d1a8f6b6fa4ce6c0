/*
 * Marks whether a TLV tag is primitive or constructed, as 0 or 1.
 */
namespace Sybedor.Api.Tlv
{
    public enum TagType
    {
        PRIMITIVE = 0,
        CONSTRUCTED = 1
    }
}
