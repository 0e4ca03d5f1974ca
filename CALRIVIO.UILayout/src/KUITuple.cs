/*
 * Keeps an ordered, growable list of nullable primitives that also counts as a KUIVal, so a JSON
 * array can stand where a single value is expected. Every IList member forwards to one private
 * List.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUITuple : KUIVal, System.Collections.Generic.IList<KUIPrimitive?>
    {
        private System.Collections.Generic.List<KUIPrimitive?> List = new System.Collections.Generic.List<KUIPrimitive?>();

        public KUITuple() { }
        /// <summary>
        /// Both constructors copy the input with ToList, so later changes to the source array or
        /// sequence do not reach the tuple.
        /// </summary>
        public KUITuple(System.Collections.Generic.IEnumerable<KUIPrimitive?> list) { List = list.ToList(); }
        public KUITuple(params KUIPrimitive?[] list) { List = list.ToList(); }

        /// <summary>
        /// Accepts only a JArray; any other token throws InvalidCastException. Each element goes
        /// through the serializer's own KUIPrimitive deserialization, and all elements are read at
        /// once because the constructor copies them into a list.
        /// </summary>
        public static KUITuple Parse(Newtonsoft.Json.JsonSerializer serializer, Newtonsoft.Json.Linq.JToken jo) => jo as Newtonsoft.Json.Linq.JArray is { } ja ? new KUITuple(ja.Select(x => x.ToObject<KUIPrimitive?>(serializer))) : throw new System.InvalidCastException();

        /// <summary>
        /// Copies the array through the params constructor.
        /// </summary>
        public static implicit operator KUITuple(KUIPrimitive?[] arr) => new KUITuple(arr);



        /// <summary>
        /// An index out of range throws, as it does for List.
        /// </summary>
        public KUIPrimitive? this[int index] { get => List[index]; set => List[index] = value; }

        public int Count => List.Count;

        public bool IsReadOnly => false;

        public void Add(KUIPrimitive? item) => List.Add(item);

        public void Clear() => List.Clear();

        public bool Contains(KUIPrimitive? item) => List.Contains(item);

        public void CopyTo(KUIPrimitive?[] array, int arrayIndex) => List.CopyTo(array, arrayIndex);
        public System.Collections.Generic.IEnumerator<KUIPrimitive?> GetEnumerator() => List.GetEnumerator();
        public int IndexOf(KUIPrimitive? item) => List.IndexOf(item);
        public void Insert(int index, KUIPrimitive? item) => List.Insert(index, item);
        public bool Remove(KUIPrimitive? item) => List.Remove(item);
        public void RemoveAt(int index) => List.RemoveAt(index);
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => List.GetEnumerator();
    }
}
