/*
 * A handler receives a data string along with its context string.
 */
namespace EmisAdapter
{
    public delegate void EmitDataEventHandler(string context, string data);
}
