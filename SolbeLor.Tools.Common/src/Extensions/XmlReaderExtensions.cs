using System.Xml;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Tools.Common.Extensions
{
    public static class XmlReaderExtensions
    {
        /// <summary>
        /// Fills the target with the items of the dictionary the reader stands on (see
        /// <see cref="DictionaryHelper"/>); an item whose key is already in the target replaces its value.
        /// </summary>
        public static IDictionary<TKey, TValue>? Deserialize<TKey, TValue>(this XmlReader reader, IDictionary<TKey, TValue> target,
            Func<XmlReader, TValue>? readValue = null, Func<XmlReader, TKey>? readKey = null, string? rootNode = null)
        {
            return DictionaryHelper.Deserialize(reader, target, readValue, readKey, rootNode, true, true);
        }
    }
}
