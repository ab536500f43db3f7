/*
 * Turns a failed check into a plain Exception carrying the given message: IsFalse throws when its
 * condition is true, and IsNotNull when the value is null.
 */
using System;

namespace Zalvalin.Basics
{
    public static class Ensure
    {
        public static void IsFalse(bool condition, string message)
        {
            if (condition) throw new Exception(message);
        }

        public static void IsNotNull(object value, string message)
        {
            if (value == null) throw new Exception(message);
        }
    }
}
