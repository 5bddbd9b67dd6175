using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.Common.Models
{
    public static class NameUtilities
    {
        public static bool ValidateName(List<string> existingNames, string name)
        {
            foreach (var nm in existingNames)
            {
                // The comparison is ordinal and ignores case, so "Probe" clashes with "PROBE".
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
                // Starts at 1, so a non-empty list with no numbered names still yields suffix 2.
                // For example, "Run 3" and "Run 7" give "Run 8".
                int maxNum = 1;
                foreach (var nm in existingNames)
                {
                    var nms = nm.Split(' ').ToList();
                    int integVal;
                    // Only the text after the last space is read. If it does not parse, TryParse
                    // leaves 0, which never beats maxNum.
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
                    // The number is taken as everything after the last occurrence of prefix.
                    var nms = nm.Substring(nm.LastIndexOf(prefix) + prefix.Length);
                    int integVal;
                    int.TryParse(nms, out integVal);

                    if (integVal > maxNum)
                    {
                        maxNum = integVal;
                    }
                }

                // D2 pads to at least two digits, so a max of 8 gives "09" and 99 gives "100".
                return prefix + (maxNum + 1).ToString("D2");

            }
               
        }
    }
}
