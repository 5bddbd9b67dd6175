/*
 * Builds and checks display names against a list of names already in use. Uniqueness checks ignore
 * case. Three numbering schemes each take the highest number already present and add one: a
 * trailing space-separated number, a zero-padded suffix after a prefix, and a " [n]" suffix that
 * groups names under a shared base. The methods keep no state; the AutoNumber pattern is the one
 * shared piece, used to strip and read the bracket suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PellaRen.Common.Models
{
    public static class NameUtilities
    {
        /// <summary>
        /// Returns false on the first case-insensitive match, so "Track" and "track" collide; an
        /// empty list accepts any name.
        /// </summary>
        public static bool ValidateName(List<string> existingNames, string name)
        {
            foreach (var nm in existingNames)
            {
                if (nm.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
        public static string GetUniqueName(string prefix, List<string> existingNames, bool withSpace = true)
        {
            if (existingNames == null || existingNames.Count == 0)
            {
                return prefix + " 1";
            }
            else
            {
                // Starting at 1 makes the result at least the prefix plus 2. For example, {"Clip
                // 3", "Other"} gives "Clip 4".
                int maxNum = 1;
                foreach (var nm in existingNames)
                {
                    // The last space-separated token of every name is read, whatever its prefix.
                    var nms = nm.Split(' ').ToList();
                    int integVal;
                    // A failed parse leaves integVal at 0, which never beats maxNum.
                    int.TryParse(nms.Last(), out integVal);

                    if (integVal > maxNum)
                    {
                        maxNum = integVal;
                    }
                }
                
                if(withSpace)
                {
                    return prefix + " " + (maxNum + 1);

                }
                else
                {
                    return prefix + (maxNum + 1);
                }
            }

        }
      
        public static string GetNextAutoIncName(string prefix, List<string> existingNames)
        {
            if (existingNames == null || existingNames.Count == 0)
            {
                return prefix + "01";
            }
            else
            {
                int maxNum = 1;
                foreach (var nm in existingNames)
                {
                    // Names without the prefix are skipped. The text after its last occurrence
                    // must be all digits, so "T05x" counts as 0.
                    var idx = nm.LastIndexOf(prefix);
                    if (idx < 0)
                    {
                        continue;
                    }
                    var nms = nm.Substring(idx + prefix.Length);
                    int integVal;
                    int.TryParse(nms, out integVal);

                    if (integVal > maxNum)
                    {
                        maxNum = integVal;
                    }
                }

                // D2 pads to two digits. With prefix "T" and names {"T05", "T12"} the result is
                // "T13", while 100 and above print in full.
                return prefix + (maxNum + 1).ToString("D2");

            }
               
        }

        // Auto naming appends " [n]" to a base name, e.g. "Test [2]".
        static readonly Regex AutoNumber = new Regex(@"\s*\[(\d+)\]$");

        public static string CleanName(string name)
        {
            return name == null ? null : ParseToBase(name.Trim());
        }

        public static string ParseToBase(string name)
        {
            return AutoNumber.Replace(name, "");
        }

        static int GetIncrement(string name)
        {
            int num;
            // A name with no bracket suffix yields an empty group, so the increment is 0.
            int.TryParse(AutoNumber.Match(name).Groups[1].Value, out num);
            return num;
        }

        public static List<string> GetListWithRecordingsFromBase(string baseName, List<string> names)
        {
            // The base comparison is exact and case-sensitive. A bare base name such as "Test"
            // also matches, with increment 0.
            return names.Where(n => ParseToBase(n) == baseName).ToList();
        }

        /// <summary>
        /// The highest-numbered name of the base, i.e. the last recording; null when there is none.
        /// </summary>
        public static string GetOldestFromList(string baseName, List<string> names)
        {
            // OrderBy is stable, so names with equal increments keep list order and the later one
            // is returned.
            return GetListWithRecordingsFromBase(baseName, names).OrderBy(GetIncrement).LastOrDefault();
        }

        public static string GetUniqueIncrement(string name, List<string> names)
        {
            string baseName = ParseToBase(name);
            // For "Test [2]" and names {"Test", "Test [1]", "Test [3]"}, the base is "Test" and
            // the max is 3, giving "Test [4]". With no matches the result is "Test [1]".
            int maxNum = GetListWithRecordingsFromBase(baseName, names).Select(GetIncrement).DefaultIfEmpty(0).Max();
            return baseName + " [" + (maxNum + 1) + "]";
        }

        /// <summary>
        /// Item2 gives the reason when Item1 is false. The previous name is allowed back, also with
        /// another case.
        /// </summary>
        public static Tuple<bool, string> ValidateNameTuple(List<string> existingNames, string name, string previousName)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Tuple.Create(false, "The name cannot be empty.");
            }
            // Skipping the lookup when the name equals previousName lets a rename keep its current
            // name even if the list still holds it.
            if (!name.Equals(previousName, StringComparison.OrdinalIgnoreCase) && !ValidateName(existingNames, name))
            {
                return Tuple.Create(false, name + " is already in use.");
            }
            return Tuple.Create(true, "");
        }
    }
}
