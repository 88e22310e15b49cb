using OperaServiceLibrary.NordaRex;

namespace OperaServiceLibrary.NordaRex
{
}
