using System;
using System.Collections.Generic;

namespace MELMETIX.Delphi
{
    /// <summary>
    /// A switch over types: Switch runs the action of the case for exactly that type, else the
    /// default action, if any.
    /// </summary>
    public class TypeSwitchVoid
    {
        private readonly Dictionary<Type, Action> cases = new Dictionary<Type, Action>();
        private Action defaultAction;

        public TypeSwitchVoid Case(Type type, Action action)
        {
            cases[type] = action;
            return this;
        }

        public TypeSwitchVoid Default(Action action)
        {
            defaultAction = action;
            return this;
        }

        public void Switch(Type type)
        {
            if (cases.TryGetValue(type, out var action))
            {
                action();
            }
            else
            {
                defaultAction?.Invoke();
            }
        }
    }
}
