/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace WelsaLor
{
    class CurrencyCodes
    {
        public CurrencyCodes()
        {

        }
 
    }
}
