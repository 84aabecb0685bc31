/*
 * Base for a competition event that groups races and carries rules that can inherit from a parent.
 * An event counts as raced once every race has results, and an event with no races counts as raced
 * too.
 */
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.Config;

namespace OBLAVAN.Tempus
{
    public abstract class Event
    {
        public abstract Competition Competition { get; }

        public int Number { get; set; }

        public abstract string Name { get; }

        public bool IsRaced => Races.All(x => x.IsRaced);

        public abstract IEnumerable<Race> Races { get; }

        public abstract InheritedValue<Rules> Rules { get; }

        protected Event()
        {
        }
    }
}
