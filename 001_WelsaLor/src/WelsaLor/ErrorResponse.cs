/*
 * Declares an empty response type tagged with the ERROR message structure name.
 */
namespace WelsaLor
{
    [Meta.MessageStructure("ERROR")]
    public class ErrorResponse : ResponseBase 
    {
    }
}
