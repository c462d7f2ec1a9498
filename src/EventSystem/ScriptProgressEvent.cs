/*
 * Delegate signatures for script notifications: ScriptEvent changes, Command updates, integer time
 * updates and CommandUpdate protocol values.
 */
namespace EcuSimulator.EventSystem
{
    using EventModels;
    using Utilities;
    public delegate void ScriptProgressEvent(ScriptEvent _event);
    public delegate void ScriptVaryingUpdate(Command command);
    public delegate void ScriptProgressUpdateEvent(int time);
    public delegate void ScriptUpdateProtocol(CommandUpdate value);
}
