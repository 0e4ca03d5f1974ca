using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// One chart point, such as a file offset and its entropy.
    /// </summary>
    [DataContract]
    public class KUIPoint
    {
        [DataMember(Name = "x")]
        public double X;

        [DataMember(Name = "y")]
        public double Y;
    }
}
