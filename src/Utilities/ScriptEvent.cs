/*
 * The values passed through ScriptProgressEvent: a move to the next state, or completion.
 */
namespace EcuSimulator.Utilities
{
    public enum ScriptEvent
    {
        NEXT_STATE,
        COMPLETED
    }
}
