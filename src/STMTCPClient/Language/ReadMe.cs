/*
 * Declares an empty class with no members in this namespace.
 */
namespace STMTCPClient.Language
{
    class ReadMe
    {        
    }
}
