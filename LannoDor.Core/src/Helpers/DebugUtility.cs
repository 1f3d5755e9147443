/*
 * Records named timestamps during a run. End adds a final "End" entry and walks each pair of
 * neighbouring entries to get the seconds between them.
 */
using System;
using System.Collections.Generic;

namespace LannoDor.Core.Helpers
{
    public class DebugUtility
    {
        private List<Tuple<string, DateTimeOffset>> Steps = [];

        public void AddStep(string name)
        {
            Steps.Add(new Tuple<string, DateTimeOffset>(name, DateTimeOffset.Now));
        }

        public void End()
        {
            Steps.Add(new Tuple<string, DateTimeOffset>("End", DateTimeOffset.Now));

            for (int i = 0; i < Steps.Count - 1; i++)
            {
                var name = Steps[i].Item1;
                var now = Steps[i].Item2;
                var next = Steps[i + 1].Item2;
                double delta = (next - now).TotalSeconds;
            }

            // Clearing the list lets the same instance time a new run, starting with no entries.
            Steps.Clear();
        }
    }
}
