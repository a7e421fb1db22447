/*
 * Stores rows of doubles as text, one row per line with values separated by spaces. The "R" format
 * with the invariant culture makes Read return exactly the values written.
 */
using System.Globalization;

namespace DAO
{
    public static class ModelFileDAO
    {
        public static void Write(string file, IEnumerable<double[]> rows)
        {
            File.WriteAllLines(file, rows.Select(row => string.Join(" ", row.Select(value => value.ToString("R", CultureInfo.InvariantCulture)))));
        }

        public static double[][] Read(string file)
        {
            return File.ReadAllLines(file).Select(line => line.Split(' ').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }
    }
}
