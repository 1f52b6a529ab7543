using System;
using System.Reflection;
using UnityEngine;

namespace Versus.Misc
{
    public class ReflectionHelper
    {
        /// <summary>
        /// Copy the values of all fields from one component to another.
        /// </summary>
        /// <param name="original">Component to copy values from.</param>
        /// <param name="destination">Game object to add the copy to.</param>
        /// <returns>The component added to the destination.</returns>
        public static Behaviour CopyComponent(
            Behaviour original, Type originalType, Type overridingType, GameObject destination, bool toggleEnabled = true)
        {
            Behaviour? copy = null;
            try
            {
                copy = destination.AddComponent(overridingType) as Behaviour;
            }
            catch (Exception)
            {
            }

            // Turning the copy off and on around the field copy makes OnEnable run again once the
            // fields hold the copied values.
            if (toggleEnabled)
            {
                copy.enabled = false;
            }

            // Walks from originalType up to, but not including, MonoBehaviour, so base-class
            // fields are copied too. originalType must derive from MonoBehaviour or the walk runs
            // past object to null.
            for (Type? type = originalType; type != typeof(MonoBehaviour); type = type.BaseType)
            {
                CopyForType(type, original, copy);
            }

            if (toggleEnabled)
            {
                copy.enabled = true;
            }

            return copy;
        }

        private static void CopyForType(Type type, Component source, Component destination)
        {
            // Private fields of base types are not returned for a derived type, which is why the
            // caller visits each type in turn. Reference fields end up shared by both components.
            FieldInfo[]? fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField | BindingFlags.SetField);
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                field.SetValue(destination, field.GetValue(source));
            }
        }
    }
}
