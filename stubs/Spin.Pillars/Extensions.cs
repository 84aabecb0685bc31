// Replacement for the Spin.Pillars extensions (not served by any registry): the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spin.Pillars.Extensions
{
   public static class ObjectExtensions
   {
      /// <summary>Runs the function on the item, then disposes it.</summary>
      public static TResult DisposeAfter<T, TResult>(this T item, Func<T, TResult> func) where T : IDisposable
      {
         using (item)
            return func(item);
      }

      /// <summary>The start, then each next item until null.</summary>
      public static IEnumerable<T> Traverse<T>(this T? start, Func<T, T?> next) where T : class
      {
         for (var item = start; item != null; item = next(item))
            yield return item;
      }

      public static T As<T>(this object item) => (T)item;
   }

   public static class EnumerableEx
   {
      public static IEnumerable<T> Single<T>(T item)
      {
         yield return item;
      }

      /// <summary>Joins the items, with lastSeparator before the last one: "A, B and C".</summary>
      public static string Join<T>(this IEnumerable<T> items, string separator, string? lastSeparator = null)
      {
         var list = items.Select(x => x?.ToString()).ToList();
         if (lastSeparator == null || list.Count < 2)
            return string.Join(separator, list);
         return string.Join(separator, list.Take(list.Count - 1)) + lastSeparator + list[list.Count - 1];
      }

      public static string Join<T>(this IEnumerable<T> items, char separator) => items.Join(separator.ToString());

      public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action)
      {
         var i = 0;
         foreach (var item in items.ToList())
            action(item, i++);
      }

      public static int IndexOf<T>(this IEnumerable<T> items, T item)
      {
         var i = 0;
         foreach (var x in items)
         {
            if (EqualityComparer<T>.Default.Equals(x, item))
               return i;
            i++;
         }
         return -1;
      }

      public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> items, Random random)
         => items.Select(x => (Item: x, Key: random.Next())).OrderBy(x => x.Key).Select(x => x.Item).ToList();

      public static Queue<T> ToQueue<T>(this IEnumerable<T> items) => new Queue<T>(items);

      /// <summary>Takes count items off the front of the queue.</summary>
      public static IEnumerable<T> Dequeue<T>(this Queue<T> queue, int count)
      {
         var items = new List<T>();
         for (var i = 0; i < count; i++)
            items.Add(queue.Dequeue());
         return items;
      }
   }

   public static class ListExtensions
   {
      public static void Sort<T, TKey>(this List<T> list, Func<T, TKey> keySelector)
      {
         var sorted = list.OrderBy(keySelector).ToList();
         list.Clear();
         list.AddRange(sorted);
      }

      public static int Remove<T>(this List<T> list, Predicate<T> predicate) => list.RemoveAll(predicate);

      public static void Remove<T>(this List<T> list, IEnumerable<T> items)
      {
         foreach (var item in items.ToList())
            list.Remove(item);
      }
   }

   public static class NullableExtensions
   {
      /// <summary>Compares nullable values; null comes before any value.</summary>
      public static int CompareTo<T>(this T? value, T? other) where T : struct => Nullable.Compare(value, other);
   }

   public static class EnumEx
   {
      public static T Parse<T>(string value) where T : struct => (T)Enum.Parse(typeof(T), value, true);
   }
}
