/*
 * Expands a comma-separated list of numbers and inclusive dash ranges into integers, e.g. "1,3-5"
 * gives 1, 3, 4, 5, dropping repeated values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Janus.Utils
{
    public class StringHelpers
    {
        public static List<int> RangeToList(string text)
        {
            List<int> result = new List<int>();

            // Null or empty text gives an empty list.
            if (!string.IsNullOrEmpty(text))
            {
                // Without a comma the text is read as one number; a lone range such as "3-5"
                // yields an empty list.
                if (text.Contains(","))
                {
                    var pieces = text.Split(',');

                    if (pieces != null)
                    {
                        foreach(var str in pieces)
                        {
                            // ensure that we weren't provided with an empty string.
                            if (!string.IsNullOrEmpty(str))
                            {
                                if (str.Contains("-"))
                                {
                                    var bounds = str.Split('-');
                                    // Splitting on '-' means a negative bound such as "-2-3" gives
                                    // three pieces, so that piece is skipped.
                                    if (bounds.Length == 2 && !string.IsNullOrEmpty(bounds[0]) && !string.IsNullOrEmpty(bounds[1]))
                                    {
                                        var start = int.Parse(bounds[0]);
                                        var end = int.Parse(bounds[1]);
                                        // A reversed range such as "5-3" adds nothing.
                                        if (start <= end)
                                        {
                                            // Bounds are inclusive, so "3-5" takes 5 - 3 + 1 = 3
                                            // values.
                                            var amountToTake = end - start + 1;
                                            var range = Enumerable.Range(start, amountToTake);
                                            result.AddRange(range);
                                        }
                                    }
                                }
                                else
                                {
                                    // The int.Parse call throws on a piece with letters, so the
                                    // whole call fails rather than skipping that piece.
                                    result.Add(int.Parse(str));
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (!text.Contains("-"))
                    {
                        result.Add(int.Parse(text));
                    }
                }
            }

            // remove any duplicates if the list has more than 1 item.
            if (result.Count > 1)
            {
                // Overlapping pieces are merged here, e.g. "1-3,2" gives 1, 2, 3.
                result = result.Distinct().ToList();
            }

            return result;
        }
    }
}
