/*
 * Contract for writing a T to an XmlWriter and reading one back from an XmlReader, in both
 * synchronous and task-returning forms.
 */
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml;

namespace SolbeLor.Tools.Common.Interfaces
{
    public interface ISerializer<T>
    {
        Task SerializeAsync(XmlWriter writer, T value);
        void Serialize(XmlWriter writer, T value);

        Task<T> DeserializeAsync(XmlReader reader);
        T Deserialize(XmlReader reader);
    }
}
