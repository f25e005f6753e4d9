using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Octopus.Common
{
    public static class SimpleCSVFileParser
    {
        /// <summary>
        /// Reads one T from each data row of a CSV text.
        /// </summary>
        /// <param name="headerRow">The line that holds the headers.</param>
        /// <param name="startRow">How many lines after the header line the data rows begin.</param>
        /// <param name="endRow">How many lines at the end are left off.</param>
        /// <param name="endColumn">The last column read; -1 reads every column.</param>
        /// <param name="maxNumRows">The most rows read; -1 sets no limit.</param>
        /// <param name="headerMap">Header text to the name of the member of T that takes the column.</param>
        public static T[] ToObject<T>(string text, int headerRow, int startRow, int endRow, int endColumn, int maxNumRows, Dictionary<string, string> headerMap) where T : new()
        {
            string[] lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

            string[] headers = lines[headerRow].Split(',');

            if (endColumn >= 0 && headers.Length > endColumn + 1)
            {
                Array.Resize(ref headers, endColumn + 1);
            }

            var results = new List<T>();

            for (int row = headerRow + 1 + startRow; row < lines.Length - endRow && (maxNumRows < 0 || results.Count < maxNumRows); row++)
            {
                string[] cells = lines[row].Split(',');

                T item = new T();

                for (int column = 0; column < headers.Length && column < cells.Length; column++)
                {
                    string memberName;

                    if (!headerMap.TryGetValue(headers[column].Trim(), out memberName) || cells[column].Trim().Length == 0)
                    {
                        continue;
                    }

                    var property = typeof(T).GetProperty(memberName);

                    property.SetValue(item, Convert.ChangeType(cells[column].Trim(), property.PropertyType, CultureInfo.InvariantCulture));
                }

                results.Add(item);
            }

            return results.ToArray();
        }
    }
}
