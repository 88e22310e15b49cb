/*
 * Looks up a variable by its ArgvBuilder.VarType kind and name, and returns it as an untyped
 * object.
 */
namespace ObviRia
{
    internal interface IArgvBuilderVariableProvider
    {
        object GetVariable(ArgvBuilder.VarType varType, string name);
    }
}
