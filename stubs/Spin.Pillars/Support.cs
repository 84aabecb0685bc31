// Replacement for the Spin.Pillars logging and clock (not served by any registry): the members the project calls.
using System;

namespace Spin.Pillars.Logging
{
   public class LogScope
   {
      public LogScope(string name) => Name = name;

      public string Name { get; }
   }

   public static class Log
   {
      public static LogScope DefaultScope { get; } = new LogScope("Default");
   }
}

namespace Spin.Pillars.Time
{
   public class SystemClock
   {
      /// <summary>Now.</summary>
      public DateTime Time => DateTime.Now;
   }
}
