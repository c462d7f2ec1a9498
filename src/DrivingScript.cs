/*
 * Holds a named driving script as an ordered, JSON-serializable list of commands.
 */
using EcuSimulator.Utilities;
using static EcuSimulator.Utilities.MessagePrompts;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EcuSimulator
{
  public class DrivingScript
  {
    public string ScriptName = "";
    public List<Command> Commands = new List<Command>();
  }
}
