/*
 * Declares an empty internal class in this namespace, with no members or behavior.
 */
namespace EASendMail
{
    internal class EncodedWordStub
    {
    }
}
