/*
 * Registers a console command that switches a developer flag on and off, and keeps that command
 * attached to the first command context the game console's private "states" collection yields.
 * Initialize arms the class for one plugin. Tick and the console hook patches call
 * RefreshRegistration to follow console replacement and context changes, and Shutdown detaches
 * every registration. Reflection reads each context's command dictionary, command list and
 * commandListDirty field, so registration depends on those field names. Listeners of Changed hear
 * only real transitions of the flag, because SetEnabled raises the event only when the value
 * actually changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace MineKnuckle
{
    internal static class DeveloperAccess
    {
        /// <summary>
        /// Used both as the dictionary key for the command and as the prefix of its console output.
        /// </summary>
        internal const string CommandName = "mineknuckle_debug";
        /// <summary>
        /// Plugin passed to Initialize. It is cleared by Shutdown and is also the only sink for
        /// reported errors.
        /// </summary>
        private static MineKnucklePlugin owner;
        /// <summary>
        /// Console instance last reconciled against. Tick compares it with CommandConsole.instance
        /// to notice that the console was replaced.
        /// </summary>
        private static CommandConsole console;
        /// <summary>
        /// True only between Initialize and Shutdown. Execute and RefreshRegistration do nothing
        /// while it is false.
        /// </summary>
        private static bool active;
        /// <summary>
        /// The raw toggle set by the command. Enabled additionally requires that the class is
        /// active and that the plugin reports ModEnabled.
        /// </summary>
        private static bool enabled;
        /// <summary>
        /// Null when the console type has no such private field. RefreshRegistration then throws
        /// MissingFieldException, which its own catch reports.
        /// </summary>
        private static readonly FieldInfo States = typeof(CommandConsole).GetField(
            "states", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// One cached delegate is handed to AddCommand and later passed to Delegate.Remove in
        /// Detach.
        /// </summary>
        private static readonly Action<string[]> Callback = Execute;
        /// <summary>
        /// One entry per command context that received the command, each remembering how to undo
        /// it.
        /// </summary>
        private static readonly List<Registration> registrations = new List<Registration>();

        /// <summary>
        /// Holds the context, the command object and the reflected members, so Detach needs no
        /// further lookups.
        /// </summary>
        private sealed class Registration
        {
            internal object State;
            internal object Command;
            internal IDictionary Commands;
            internal IList List;
            internal FieldInfo CallbackField;
            internal FieldInfo Dirty;

            internal void Detach()
            {
                // If the name now maps to a different command object, that entry belongs to
                // someone else and is left untouched.
                if (!ReferenceEquals(Commands[CommandName], Command)) return;
                Delegate current = CallbackField.GetValue(Command) as Delegate;
                // Removing only this delegate keeps any other callbacks combined onto the same
                // command. When nothing remains, the entry leaves both the dictionary and the
                // list.
                Delegate remaining = Delegate.Remove(current, Callback);
                if (remaining != null) CallbackField.SetValue(Command, remaining);
                else
                {
                    Commands.Remove(CommandName);
                    List.Remove(Command);
                }
                // The dirty field is set after either branch, including when only the callback
                // field was rewritten.
                Dirty.SetValue(State, true);
            }
        }

        /// <summary>
        /// Raised only from SetEnabled, after the toggle has actually flipped.
        /// </summary>
        internal static event Action Changed;

        internal static bool Enabled
        {
            // Reads false after Shutdown or while the plugin reports ModEnabled false, even if the
            // toggle was left on.
            get { return active && enabled && owner != null && owner.ModEnabled; }
        }

        internal static void Initialize(MineKnucklePlugin plugin)
        {
            // Calling again with the same plugin while active does nothing. Any other plugin first
            // tears down the old state, and a null plugin leaves everything shut down.
            if (active && ReferenceEquals(owner, plugin)) return;
            Shutdown();
            if (plugin == null) return;
            owner = plugin;
            active = true;
            // The toggle always starts off. This assignment raises no Changed event, and Shutdown
            // has already sent one if the toggle was on.
            enabled = false;
            RefreshRegistration();
        }

        internal static void Tick()
        {
            if (!active) return;
            // Turns the toggle off, with a Changed event, once the plugin stops reporting
            // ModEnabled.
            if (enabled && (owner == null || !owner.ModEnabled)) SetEnabled(false);
            // While the instance is null, RefreshRegistration returns before updating the stored
            // console, so this runs again every tick.
            if (!ReferenceEquals(console, CommandConsole.instance)) RefreshRegistration();
        }

        internal static void Shutdown()
        {
            // Cleared first, so listeners that SetEnabled notifies already read Enabled as false,
            // and Execute ignores calls during cleanup.
            active = false;
            SetEnabled(false);
            foreach (Registration registration in registrations)
            {
                // Each detach is guarded separately, so one failure is reported and the remaining
                // registrations are still cleaned up.
                try { registration.Detach(); }
                catch (Exception error) { Report("developer command cleanup", error); }
            }
            registrations.Clear();
            console = null;
            owner = null;
        }

        /// <summary>
        /// Drops registrations whose context has left the console, then adds the command to the
        /// first context unless it is already registered there. Errors are reported, never thrown.
        /// </summary>
        internal static void RefreshRegistration()
        {
            if (!active) return;
            try
            {
                CommandConsole currentConsole = CommandConsole.instance;
                if (currentConsole == null) return;
                if (States == null) throw new MissingFieldException(
                    typeof(CommandConsole).FullName, "states");
                // When the field value is not enumerable or holds no contexts, the method returns
                // and leaves both the registrations and the stored console unchanged.
                IEnumerable source = States.GetValue(currentConsole) as IEnumerable;
                if (source == null) return;
                List<object> present = new List<object>();
                // Copied into a list so membership checks and the first-element lookup work on one
                // snapshot.
                foreach (object state in source) present.Add(state);
                if (present.Count == 0) return;

                // Walks backwards so RemoveAt does not skip the entry that follows a removed one.
                for (int i = registrations.Count - 1; i >= 0; i--)
                {
                    if (present.Contains(registrations[i].State)) continue;
                    registrations[i].Detach();
                    registrations.RemoveAt(i);
                }
                console = currentConsole;

                // Only the first context gets the command. Registrations in other contexts that
                // are still present are kept.
                object state0 = present[0];
                foreach (Registration registration in registrations)
                    if (ReferenceEquals(registration.State, state0)) return;

                Type type = state0.GetType();
                // GetField without flags finds only public fields. If a field is absent, GetValue
                // on the null result throws, and the catch below reports it.
                IDictionary commands = type.GetField("commands").GetValue(state0) as IDictionary;
                IList list = type.GetField("commandList").GetValue(state0) as IList;
                FieldInfo dirty = type.GetField("commandListDirty");
                if (commands == null || list == null || dirty == null)
                    throw new InvalidOperationException("Unsupported WK command context.");
                // Refuses to take over a name that is already in the dictionary. A registration of
                // our own in this context was already handled by the early return above.
                if (commands.Contains(CommandName))
                    throw new InvalidOperationException("Console command already owned: " + CommandName);

                // The command is added through the console's API and then read back from this
                // context's dictionary to confirm it landed there.
                CommandConsole.AddCommand(CommandName, Callback, false);
                object command = commands[CommandName];
                if (command == null)
                    throw new InvalidOperationException("WK did not register the developer command.");
                // The callback field is kept so that Detach can later remove this delegate.
                FieldInfo commandCallback = command.GetType().GetField("callback");
                if (commandCallback == null) throw new MissingFieldException(
                    command.GetType().FullName, "callback");
                registrations.Add(new Registration
                {
                    State = state0, Command = command, Commands = commands, List = list,
                    CallbackField = commandCallback, Dirty = dirty,
                });
            }
            catch (Exception error) { Report("developer command registration", error); }
        }

        /// <summary>
        /// No arguments or "status" prints the state, "on" and "off" switch it, and anything else
        /// prints usage. Matching ignores case. For example, "ON" turns it on, while "on now" has
        /// two arguments and prints usage.
        /// </summary>
        private static void Execute(string[] args)
        {
            if (!active) return;
            try
            {
                // && binds tighter than ||, so the status branch matches exactly one argument
                // equal to "status".
                if (args == null || args.Length == 0 || args.Length == 1 &&
                    string.Equals(args[0], "status", StringComparison.OrdinalIgnoreCase))
                {
                    CommandConsole.Log(CommandName + ": " + (Enabled ? "on" : "off"));
                    return;
                }
                if (args.Length == 1 && string.Equals(args[0], "off", StringComparison.OrdinalIgnoreCase))
                {
                    SetEnabled(false);
                    CommandConsole.Log(CommandName + ": off");
                    return;
                }
                if (args.Length == 1 && string.Equals(args[0], "on", StringComparison.OrdinalIgnoreCase))
                {
                    // "on" is refused while the plugin reports it is disabled, and the toggle
                    // stays as it was.
                    if (owner == null || !owner.ModEnabled)
                    {
                        CommandConsole.Log("MineKnuckle is disabled.");
                        return;
                    }
                    SetEnabled(true);
                    CommandConsole.Log(CommandName + ": on");
                    return;
                }
                CommandConsole.Log("Usage: " + CommandName + " on | off | status");
            }
            catch (Exception error) { Report("developer command", error); }
        }

        private static void SetEnabled(bool value)
        {
            // A repeated value returns early, so Changed fires only on real transitions.
            if (enabled == value) return;
            enabled = value;
            Action change = Changed;
            if (change == null) return;
            // Each listener is invoked on its own, so one that throws is reported and the rest
            // still run.
            foreach (Delegate listener in change.GetInvocationList())
            {
                try { ((Action)listener)(); }
                catch (Exception error) { Report("developer access change", error); }
            }
        }

        private static void Report(string context, Exception error)
        {
            // Errors are dropped silently when no owner is set, for example after Shutdown.
            if (owner != null) owner.Error(context, error);
        }
    }
}
