/*
 * Checks Element, a wrapper over a parsed XML tree. Dotted paths walk child names, GetElementList
 * returns same-named or all children, and the value and attribute getters convert text to numbers
 * or booleans. A path that finds nothing yields an empty element whose getters give null. Changes
 * made through SetValue, SetAttribute and Add show in the ToString output. A document with a
 * default namespace is read by plain local names.
 */
using System.Linq;
using Janus.Xml;
using Xunit;

namespace Janus.Tests
{
    public class XmlTests
    {
        /// <summary>
        /// The XML of Element's own example.
        /// </summary>
        private const string Xml = @"
<response>
    <avadoSensorsInfo>
        <sensor>
            <name>current</name>
            <scaledValue>86</scaledValue>
            <unitsOfMeasure>percentage</unitsOfMeasure>
            <image>signal_meter_icon_trans</image>
        </sensor>
        <sensor>
            <name>min</name>
            <scaledValue>94</scaledValue>
            <unitsOfMeasure>percentage</unitsOfMeasure>
            <image/>
        </sensor>
        <sensor>
            <name>max</name>
            <scaledValue>64</scaledValue>
            <unitsOfMeasure>percentage</unitsOfMeasure>
            <image/>
        </sensor>
    </avadoSensorsInfo>
    <other>
        <key>value</key>
        <key2>value2</key2>
    </other>
</response>";

        [Fact]
        public void ParsedXmlIsReadByDottedPathsAndLists()
        {
            Element el = Element.Parse(Xml);

            Assert.Equal("value2", el.GetElement("other.key2").GetValueAsString());
            // With three sensor siblings the path takes the first, so the value is 86, from
            // "current".
            Assert.Equal(86, el.GetElement("avadoSensorsInfo.sensor.scaledValue").GetValueAsInt());
            Assert.Equal((ushort)86, el.GetElement("avadoSensorsInfo.sensor.scaledValue").GetValueAsUInt16());
            Assert.Equal(86L, el.GetElement("avadoSensorsInfo.sensor.scaledValue").GetValueAsLong());
            // Only the first sensor's image has a value.
            Assert.Equal("signal_meter_icon_trans", el.GetElement("avadoSensorsInfo.sensor.image").GetValueAsString());
            // Lists every same-named child in document order.
            Assert.Equal(new[] { "current", "min", "max" },
                el.GetElement("avadoSensorsInfo").GetElementList("sensor").Select(sensor => sensor.GetElement("name").GetValueAsString()));
            // With no name, lists all children of the first sensor.
            Assert.Equal(new[] { "name", "scaledValue", "unitsOfMeasure", "image" },
                el.GetElement("avadoSensorsInfo.sensor").GetElementList().Select(child => child.Name));
        }

        [Fact]
        public void MissingPathGivesAnEmptyElementWithNullValues()
        {
            // No segment after "other" exists, yet an element comes back rather than null, so
            // calls can chain.
            Element missing = Element.Parse(Xml).GetElement("other.nothing.here");

            Assert.True(missing.IsNull());
            Assert.Null(missing.GetValueAsString());
            Assert.Null(missing.GetValueAsInt());
            Assert.Null(missing.GetValueAsBoolean());
            Assert.Null(missing.GetAttribute("id"));
            // Lookups under an empty element stay empty.
            Assert.True(missing.GetElement("deeper").IsNull());
            Assert.Empty(missing.GetElementList("sensor"));
            Assert.Empty(missing.GetElementList());
            // "value" is not a number, so the int getter gives null.
            Assert.Null(Element.Parse(Xml).GetElement("other.key").GetValueAsInt());
        }

        [Fact]
        public void NewValuesAndAttributesShowInTheDocument()
        {
            Element el = Element.Parse(Xml);
            Element newElement = new Element("NewElement");
            newElement.SetValue("NewInt", new Element("value", "3"));
            newElement.SetValue("NewBool", new Element("value", true));
            newElement.SetAttribute("Magic", "Donkey");
            newElement.SetAttribute("Count", "7");
            newElement.SetAttribute("Shown", "False");
            // Setting Shown again replaces it, as the single Shown="True" in the output shows.
            newElement.SetAttribute("Shown", "True");
            el.GetElement("other").Add(newElement);

            // This change comes after Add, yet it shows through el, so Add keeps the same object.
            newElement.SetValue("NewInt", new Element("value", "4"));

            Assert.Equal(4, el.GetElement("other.NewElement.NewInt").GetValueAsInt());
            Assert.True(el.GetElement("other.NewElement.NewBool").GetValueAsBoolean());
            Assert.Equal("Donkey", newElement.GetAttribute("Magic"));
            Assert.Equal(7, newElement.GetAttributeAsInt("Count"));
            Assert.True(newElement.GetAttributeAsBool("Shown"));
            // Attributes print in the order they were first set.
            Assert.Contains("<NewElement Magic=\"Donkey\" Count=\"7\" Shown=\"True\">", el.ToString());
            Assert.Contains("<NewInt>4</NewInt>", el.ToString());
            // SetValue on an existing name replaced NewInt rather than adding a second one.
            Assert.Single(newElement.GetElementList("NewInt"));
        }

        [Fact]
        public void NamespacedDocumentIsReadInItsDefaultNamespace()
        {
            // Every name sits in the default namespace, yet the paths use bare local names.
            Element device = Element.Parse(@"<root xmlns=""urn:schemas-upnp-org:device-1-0""><device><serviceList>
                <service><serviceId>urn:upnp-org:serviceId:AVTransport</serviceId></service>
                <service><serviceId>urn:upnp-org:serviceId:RenderingControl</serviceId></service>
                </serviceList></device></root>").GetElement("device");

            Assert.Equal(new[] { "urn:upnp-org:serviceId:AVTransport", "urn:upnp-org:serviceId:RenderingControl" },
                device.GetElement("serviceList").GetElementList("service").Select(service => service.GetElement("serviceId").GetValueAsString()));
        }
    }
}
