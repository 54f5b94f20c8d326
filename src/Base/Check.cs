/*
 * Every check funnels into IsTrue, so all failures raise the same exception type and differ only
 * in a message built from the compared values.
 */
using System;
using System.Collections.Generic;

namespace Firebase.Cloud.Messaging.Base
{
    /// <summary>
    /// Checks of conditions that must hold. Each method throws an <see cref="InvalidOperationException"/>
    /// when its condition fails.
    /// </summary>
    public static class Check
    {
        public static void Equal<T>(T expected, T actual)
        {
            // Uses the type's default equality, so null equals null, and a type that overrides
            // Equals or implements IEquatable is compared that way.
            IsTrue(EqualityComparer<T>.Default.Equals(expected, actual), $"Expected {expected}, got {actual}.");
        }

        public static void NotEqual(ulong notExpected, ulong actual, string message)
        {
            IsTrue(notExpected != actual, message);
        }

        public static void IsTrue(bool condition, string message = "Check failed.")
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        public static void Greater<T>(T value, T bound) where T : IComparable<T>
        {
            // CompareTo is called on value, so a null reference value throws
            // NullReferenceException instead. Greater(3, 3) fails with "Expected 3 > 3." while
            // GreaterOrEqual(3, 3) passes.
            IsTrue(value.CompareTo(bound) > 0, $"Expected {value} > {bound}.");
        }

        public static void GreaterOrEqual<T>(T value, T bound) where T : IComparable<T>
        {
            IsTrue(value.CompareTo(bound) >= 0, $"Expected {value} >= {bound}.");
        }

        public static void LessOrEqual<T>(T value, T bound) where T : IComparable<T>
        {
            IsTrue(value.CompareTo(bound) <= 0, $"Expected {value} <= {bound}.");
        }
    }
}
