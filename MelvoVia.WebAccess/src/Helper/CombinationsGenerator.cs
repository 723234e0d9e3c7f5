/*
 * Builds combinations from a list of value series. One mode is the full cross product, taking one
 * value from each series. The other is an index-aligned zip that pads shorter series with their
 * last value. GenerateCombinations picks the mode through IsIndependentCollection, and Display
 * prints any result to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoVia.WebAccess.Helper
{
  public class CombinationsGenerator
  {
    public static List<List<T>> GenerateCombinations<T> (List<List<T>> collectionOfSeries)
    {
      if (!collectionOfSeries.Any ())
        return new List<List<T>> ();

      // The cross product is used only when the series lengths take at least three distinct
      // values. For example, counts 1,2,3 give the cross product, while counts 2,2,3 give linked
      // rows.
      if (IsIndependentCollection (collectionOfSeries))
      {
        return GenerateIndependentCombinations (collectionOfSeries);
      }

      return GenerateLinkedCombinations (collectionOfSeries);
    }

    /// <summary>
    /// Row i takes each series' i-th value, or its last value if the series is shorter, and leaves
    /// out empty series. For example, [a,b] and [x] give [a,x] and [b,x].
    /// </summary>
    private static List<List<T>> GenerateLinkedCombinations<T> (List<List<T>> collectionOfSeries)
    {
      var maxLength = collectionOfSeries.Max (cl => cl.Count);
      var linkedCombinationsCollection = new List<List<T>> ();

      for (var i = 0; i < maxLength; i++)
      {
        var combination = new List<T> ();
        linkedCombinationsCollection.Add (combination);

        foreach (var list in collectionOfSeries)
        {
          if (list.Count == 0)
            continue;
          combination.Add (list.Count > i ? list[i] : list.Last ());
        }
      }

      return linkedCombinationsCollection;
    }

    private static List<List<T>> GenerateIndependentCombinations<T> (List<List<T>> collectionOfSeries)
    {
      // Starts with one single-element list for each value of the first series.
      var combinations= collectionOfSeries.Take (1).FirstOrDefault ().Select (i => new List<T> { i }).ToList ();

      foreach (var series in collectionOfSeries.Skip (1))
      {
        // A join whose keys are always true pairs every partial combination with every value, so
        // sizes multiply: 2 values times 3 values give 6 combinations.
        combinations = combinations.Join (series,
          combination => true,
          i => true,
          (combination, i) => new List<T> (combination)
        { i }
          ).ToList ();
      }

      return combinations;
    }

    public static bool IsIndependentCollection<T> (List<List<T>> collectionOfSeries)
    {
      var counts = new List<int> ();
      foreach (var list in collectionOfSeries)
      {
        counts.Add (list.Count);
      }

      return counts.Exists (
        c => c != counts.Max () && c != counts.Min ()
      );
    }

    public static void Display<T> (List<List<T>> generatedCombinations)
    {
      var index = 0;
      foreach (var combination in generatedCombinations)
      {
        Console.Write ("{0}\t:", ++index);
        foreach (var i in combination)
          Console.Write ("{0,3}", i);
        Console.WriteLine ();
      }
    }
  }
}
