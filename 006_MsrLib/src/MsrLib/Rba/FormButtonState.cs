/*
 * Names the three display states a form button can take.
 */
namespace MsrLib.Rba
{
    public enum FormButtonState
    {
        Up,
        Down,
        Disabled
    }
}
