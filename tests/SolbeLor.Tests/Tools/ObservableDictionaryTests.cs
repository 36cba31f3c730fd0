using System.Collections.Specialized;
using System.Xml;
using SolbeLor.Tools.Common.Collections;
using Xunit;

namespace SolbeLor.Tests.Tools;

public class ObservableDictionaryTests
{
    [Fact]
    public void XmlReadBackReplacesTheValuesOfKeysAlreadyThere()
    {
        var written = new ObservableDictionary<string, double> { { "a", 1.5 }, { "b", -2 } };
        var text = new StringWriter();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
        {
            written.WriteXml(writer);
        }

        var read = new ObservableDictionary<string, double> { { "a", 99 } };
        var changes = new List<NotifyCollectionChangedAction>();
        read.CollectionChanged += (_, e) => changes.Add(e.Action);
        using (var reader = XmlReader.Create(new StringReader(text.ToString()), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
        {
            reader.MoveToContent();
            read.ReadXml(reader);
        }

        Assert.Equal(new Dictionary<string, double> { { "a", 1.5 }, { "b", -2 } }, read.ToDictionary(p => p.Key, p => p.Value));
        Assert.Equal(new[] { NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Add }, changes);
    }
}
