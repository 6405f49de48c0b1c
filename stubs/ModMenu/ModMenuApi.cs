// Stand-in for the game's mod menu (MCM), which can't be had here: the action API that the plug-in finds by name at run
// time, and Press, with which the host presses a registered action as a player would.
using System;
using System.Collections.Generic;

namespace Renrozo.ModMenu;

public sealed class ActionOptions { public string Section { get; set; } }

public static class ModMenuApi
{
    static readonly Dictionary<string, Action> actions = new Dictionary<string, Action>();
    /// <summary>Adds a button; disposing the result removes it.</summary>
    public static IDisposable RegisterAction(string modGuid, string id, string name, Action callback, string description, ActionOptions options)
    {
        actions[modGuid + "/" + id] = callback;
        return new Registration(modGuid + "/" + id);
    }
    public static void Press(string modGuid, string id) => actions[modGuid + "/" + id]();
    sealed class Registration : IDisposable
    {
        readonly string key;
        public Registration(string key) => this.key = key;
        public void Dispose() => actions.Remove(key);
    }
}
