/*
 * File parse types; Txt, value 1, is the only member.
 */
namespace Entities
{
    public enum EFileParseType
    {
        Txt = 1,
    }
}
