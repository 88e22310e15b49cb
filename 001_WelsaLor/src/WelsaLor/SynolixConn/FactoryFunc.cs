/*
 * Declares a parameterless delegate that creates and returns a T.
 */
namespace WelsaLor.SynolixConn
{
    internal delegate T FactoryFunc<T>();
}
