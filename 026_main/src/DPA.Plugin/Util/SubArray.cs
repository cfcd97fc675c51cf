/*
 * Pairs an array with a logical length. The indexer reads and writes the shared array, so copies
 * of the struct see each other's writes.
 */
namespace DPA.Plugin.Util
{
    public readonly struct SubArray<T>
    {
        private readonly T[] myArray;

        public SubArray(T[] array, int length)
        {
            myArray = array;
            Length = length;
        }

        public T this[int index]
        {
            get => myArray[index];
            set => myArray[index] = value;
        }

        public int Length { get; }
    }
}
