/*
 * Writes each message to the console and to every registered interactor, then blocks until the
 * first interactor task completes and cancels and waits for the others. Interactors live in one
 * static list shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObdeLor
{
    public abstract class Interact
    {
        public  abstract class Interactor
        {
            public interface IMutex
            {
                void Cancel();
            }
            public abstract (Task, IMutex) ShowMessage(String message);
        }
        public static void AddInteractor(Interactor i)
        {
            interact_Lists.Add(i);
        }
        static List<Interactor> interact_Lists = new List<Interactor>();
        public static void ShowMessage(String message) {
            Console.WriteLine("*>" + message);
            var c = interact_Lists.Select(p => p.ShowMessage(message)).ToArray();
            if (c.Length == 0) return;
            // Blocks the caller until one task finishes; any entry holding that same task is
            // skipped below.
            var ftsk = Task.WhenAny(c.Select(p => p.Item1)).Result;
            foreach (var (s, i) in c.Where(pp => pp.Item1 != ftsk))
            {
                i.Cancel();
                s.Wait();
            }
        }
    }
}
