/*
 * Gives each call site its own lazily created value of type T, keyed by the caller's file and
 * line, so two Declare calls on one line share a slot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FundamentalLib.Utilities
{
    public static class Statics<T>
    {
        private class Slot
        {
            public T value;
        }

        private static readonly Dictionary<(string, int), Slot> slots = new Dictionary<(string, int), Slot>();

        // One slot per call site; init runs once, the first time that site asks.
        public static ref T Declare(Func<T> init, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            lock (slots)
            {
                if (!slots.TryGetValue((file, line), out var slot))
                {
                    slot = new Slot { value = init() };
                    slots.Add((file, line), slot);
                }
                // The ref points into a heap Slot that the dictionary keeps, so it stays valid
                // after the lock is released.
                return ref slot.value;
            }
        }
    }
}
