/*
 * Declares an empty internal class in the MsrLib.Logging namespace; it has no members.
 */
namespace MsrLib.Logging
{
    class NamespaceDoc
    {
    }
}
