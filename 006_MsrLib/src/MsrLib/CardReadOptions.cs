/*
 * Holds a prompt, a form name and display lines for a card read as plain get/set properties;
 * nothing is validated and the array is kept by reference.
 */
namespace MsrLib
{
   public class CardReadOptions
   {

      private string _message;
      public string Prompt
      {
         get { return _message; }
         set { _message = value; }
      }
      private string _formName;
      public string FormName
      {
         get { return _formName; }
         set { _formName = value; }
      }
      private string[] _displayLines;

      public string[] DisplayLines
      {
         get { return _displayLines; }
         set { _displayLines = value; }
      }
   }


}
