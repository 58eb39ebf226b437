/*
 * Small helpers. SetAllValues fills an array in place and returns that same array, so it can be
 * used inline. The bit helpers test, set or clear one bit of an int, counting from bit 0;
 * BitIsSet(5, 2) is true.
 */
namespace PELVELIX
{
    public static class Extensions
    {
        public static T[] SetAllValues<T>(this T[] array, T value) where T : struct
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
            return array;
        }

        public static bool BitIsSet(this int val, int bit)
        {
            return (val & (1 << bit)) != 0;
        }

        public static int BitSet(this int val, int bit)
        {
            return val | (1 << bit);
        }

        public static int BitClear(this int val, int bit)
        {
            return val & ~(1 << bit);
        }
    }
}
