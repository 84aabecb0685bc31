// Replacement for Spin.FlexTest (not served by any registry): only the members the project calls.
namespace Spin.FlexTest
{
   public static class Tests
   {
      /// <summary>True only while a test sets it.</summary>
      public static bool IsRunning { get; set; }
   }
}
