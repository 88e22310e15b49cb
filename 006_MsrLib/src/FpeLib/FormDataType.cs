/*
 * Codes that classify form data: an event firing, a variable get or set, or a form name.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace FpeLib {
  internal enum FormDataType {
    None = 0,
    Unknown = 1,
    FireEvent = 2,
    GetVariable = 3,
    SetVariable = 4,
    FormName = 5,
  }
}
