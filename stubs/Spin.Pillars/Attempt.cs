// Replacement for the Spin.Pillars Attempt types (not served by any registry): success or an error text.
namespace System
{
   public class Attempt
   {
      public static Attempt Successful { get; } = new Attempt(true, null);

      public Attempt(string? error) : this(false, error) { }
      protected Attempt(bool success, string? error)
      {
         Success = success;
         Error = error;
      }

      public bool Success { get; }
      public string? Error { get; }

      public static explicit operator bool(Attempt attempt) => attempt.Success;

      /// <summary>Throws with the error when not successful.</summary>
      public void Assert()
      {
         if (!Success)
            throw new Exception(Error ?? "Attempt failed");
      }

      public override string ToString() => Success ? "Successful" : Error ?? "Failed";
   }

   public class Attempt<T> : Attempt
   {
      public Attempt(T result) : base(true, null) => Result = result;
      public Attempt(string? error) : base(false, error) { }
      public Attempt(bool success) : base(success, success ? null : "Failed") { }

      public T Result { get; } = default!;

      public static implicit operator Attempt<T>(T result) => new Attempt<T>(result);

      /// <summary>Throws with the error when not successful, else returns the result.</summary>
      public new T Assert()
      {
         base.Assert();
         return Result;
      }

      /// <summary>Copies the result out when successful.</summary>
      public bool Succeeded(ref T result)
      {
         if (Success)
            result = Result;
         return Success;
      }
   }

   public static class FluentTry
   {
      public class Outcome
      {
         public Exception? Exception { get; internal set; }
         public bool Succeeded => Exception == null;
      }

      /// <summary>Runs the action, keeping what it threw.</summary>
      public static Outcome Try(Action action)
      {
         var outcome = new Outcome();
         try
         {
            action();
         }
         catch (Exception e)
         {
            outcome.Exception = e;
         }
         return outcome;
      }
   }
}
